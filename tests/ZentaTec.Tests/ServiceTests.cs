/*
 * Unit tests of PermissionService, ChannelService and UserService, built directly without a server
 * and run on small hand-made users, groups and channel trees.
 */
using Xunit;
using ZentaTec.Server.Services;
using ZentaTec.Shared.Models;

namespace ZentaTec.Tests;

/// <summary>
/// S1 to S3: the server's permission, channel and user services.
/// </summary>
public class ServiceTests
{
    [Fact]
    public void PermissionServiceAppliesAdminBypassAndChannelOverrides()
    {
        var service = new PermissionService();
        var member = new User { Id = "u", ServerGroupIds = { "g" }, EffectivePermissions = Permission.Member };
        var channel = new Channel();
        // User 'u' is allowed KickUser and denied Whisper, and group 'g' denies Talk and allows
        // Whisper. The third override targets another user and must not apply.
        channel.PermissionOverrides.Add(new ChannelPermissionOverride { TargetType = TargetType.User, TargetId = "u", Allow = Permission.KickUser, Deny = Permission.Whisper });
        channel.PermissionOverrides.Add(new ChannelPermissionOverride { TargetType = TargetType.ServerGroup, TargetId = "g", Deny = Permission.Talk, Allow = Permission.Whisper });
        channel.PermissionOverrides.Add(new ChannelPermissionOverride { TargetType = TargetType.User, TargetId = "other", Deny = Permission.SendMessages });

        Assert.True(service.HasPermission(member, Permission.Talk));
        // In the channel, HasPermission is expected to be false in three cases: KickUser despite
        // the user's Allow, Whisper where the user's Deny beats the group's Allow, and Talk
        // because of the group's Deny.
        Assert.False(service.HasPermission(member, Permission.KickUser, channel));
        Assert.False(service.HasPermission(member, Permission.Whisper, channel));
        Assert.False(service.HasPermission(member, Permission.Talk, channel));
        Assert.True(service.HasPermission(member, Permission.SendMessages, channel));
        var admin = new User { Id = "u", ServerGroupIds = { "g" }, EffectivePermissions = Permission.Admin };
        // EffectivePermissions of Admin passes every check, even the Talk that the group's
        // override denies.
        Assert.True(service.HasPermission(admin, Permission.Talk, channel));

        var groups = new List<ServerGroup>
        {
            new() { Id = "g", Permissions = Permission.Guest },
            new() { Id = "h", Permissions = Permission.MuteUser }
        };
        // The unknown group ID is ignored, so the result is the union of the Guest and MuteUser
        // sets.
        member.ServerGroupIds = new List<string> { "g", "h", "unknown" };
        Assert.Equal(Permission.Guest | Permission.MuteUser, service.CalculateEffectivePermissions(member, groups));
        // With the channel, CalculateEffectivePermissions is expected to add both Allows (KickUser
        // and Whisper) and remove Talk, so the user's Whisper Deny does not show in this result.
        Assert.Equal((Permission.Guest | Permission.MuteUser | Permission.KickUser | Permission.Whisper) & ~Permission.Talk,
            service.CalculateEffectivePermissions(member, groups, channel));
    }

    [Fact]
    public void ChannelServiceFindsFlattensRemovesAndSorts()
    {
        var service = new ChannelService();
        var tree = new List<Channel>
        {
            new() { Id = "a", Position = 2, SubChannels = { new Channel { Id = "a1" } } },
            new() { Id = "b", Position = 1, SubChannels = { new Channel { Id = "b2", Position = 5 }, new Channel { Id = "b1", Position = 0 } } }
        };
        Assert.Equal("b1", service.FindChannel(tree, "b1")!.Id);
        Assert.Null(service.FindChannel(tree, "zz"));
        // Sorting goes by Position at every level: b (1) comes before a (2), and b1 (0) before b2
        // (5). GetAllChannels then lists each parent before its children.
        service.SortChannels(tree);
        Assert.Equal(new[] { "b", "b1", "b2", "a", "a1" }, service.GetAllChannels(tree).Select(c => c.Id));
        // RemoveChannel finds nested channels and returns false when the ID is absent.
        Assert.True(service.RemoveChannel(tree, "b1"));
        Assert.False(service.RemoveChannel(tree, "zz"));
        Assert.Equal(new[] { "b", "b2", "a", "a1" }, service.GetAllChannels(tree).Select(c => c.Id));
    }

    [Fact]
    public void UserServiceValidatesAndSanitizesNicknames()
    {
        var service = new UserService();
        Assert.True(service.ValidateNickname("bob"));
        // Rejected names are two characters, 31 characters, one holding a slash and a space, and
        // one of only whitespace; 'bob', at three characters, passes.
        Assert.All(new[] { "ab", new string('x', 31), "a/b c", "   " }, n => Assert.False(service.ValidateNickname(n)));
        // Sanitizing trims the spaces and strips the brackets and the pipe.
        Assert.Equal("bob", service.SanitizeNickname(" [bob|] "));
    }
}
