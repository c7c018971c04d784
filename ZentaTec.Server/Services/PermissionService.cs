/*
 * Works with Permission flag values combined through bitwise OR, AND and NOT, and keeps no state.
 * HasPermission answers yes or no for one required permission, using the user's
 * EffectivePermissions and the first matching channel override. CalculateEffectivePermissions
 * builds a user's flag set from their server groups and then applies every matching override of a
 * channel in list order.
 */
using ZentaTec.Shared.Models;

namespace ZentaTec.Server.Services;

public class PermissionService
{
    /// <summary>
    /// Because a permission missing from EffectivePermissions is refused before any override is
    /// read, an override here can only take a permission away.
    /// </summary>
    public bool HasPermission(User user, Permission required, Channel? channel = null)
    {
        // Admin bypass - check for Permission.Admin flag
        if (user.EffectivePermissions.HasPermission(Permission.Admin))
            return true;
        
        // Check user's effective permissions
        if (!user.EffectivePermissions.HasPermission(required))
            return false;
        
        // Check channel overrides if applicable
        if (channel != null)
        {
            // Overrides are read in list order, and the first rule naming the required flag in
            // Deny or Allow decides. A user rule does not outrank an earlier group rule.
            foreach (var overrideRule in channel.PermissionOverrides)
            {
                if (overrideRule.TargetType == TargetType.User && overrideRule.TargetId == user.Id)
                {
                    if (overrideRule.Deny.HasPermission(required)) return false;
                    if (overrideRule.Allow.HasPermission(required)) return true;
                }
                else if (overrideRule.TargetType == TargetType.ServerGroup && user.ServerGroupIds.Contains(overrideRule.TargetId))
                {
                    if (overrideRule.Deny.HasPermission(required)) return false;
                    if (overrideRule.Allow.HasPermission(required)) return true;
                }
            }
        }
        return true;
    }
    
    public Permission CalculateEffectivePermissions(User user, List<ServerGroup> serverGroups, Channel? channel = null)
    {
        Permission perms = Permission.None;
        
        // Apply server group permissions
        foreach (var groupId in user.ServerGroupIds)
        {
            // Group ids with no matching group are skipped. If several groups share an id, only
            // the first one found counts.
            var group = serverGroups.FirstOrDefault(g => g.Id == groupId);
            if (group != null)
                perms |= group.Permissions;
        }
        
        // Apply channel overrides
        if (channel != null)
        {
            foreach (var overrideRule in channel.PermissionOverrides)
            {
                bool matches = false;
                if (overrideRule.TargetType == TargetType.User && overrideRule.TargetId == user.Id)
                {
                    matches = true;
                }
                else if (overrideRule.TargetType == TargetType.ServerGroup && user.ServerGroupIds.Contains(overrideRule.TargetId))
                {
                    matches = true;
                }
                
                // Within one rule Deny wins because it is applied after Allow, but a later
                // matching rule can allow again. If groups give A|B and a rule allows C and denies
                // B, the result is A|C.
                if (matches)
                {
                    perms |= overrideRule.Allow;
                    perms &= ~overrideRule.Deny;
                }
            }
        }
        return perms;
    }
}
