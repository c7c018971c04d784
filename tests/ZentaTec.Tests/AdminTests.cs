/*
 * Drives the admin features through real protocol clients against a fresh TestServer per test.
 * Users come from ConnectAsync, admins from ConnectAdminAsync, and one-time keys from
 * GeneratePermissionKey. Each test sends a request and reads the matching reply, or another user's
 * broadcast, with NextAsync. It then checks what the server kept through server.Data or the files
 * in its data directory. Several requests are sent without reading any reply; their effect is
 * checked later through a listing or a broadcast state.
 */
using Xunit;
using ZentaTec.Server.Services;
using ZentaTec.Shared.Models;
using ZentaTec.Shared.Protocol;

namespace ZentaTec.Tests;

/// <summary>
/// P14 to P19, P21 and P22: admin keys, server settings, server and channel groups, icons and
/// group assignment.
/// </summary>
public class AdminTests
{
    /// <summary>
    /// A made-up token is refused. The first real key gives alice ServerAdmin_Full and the
    /// server-admin group, and marks her as founding admin. A second key also makes bob a server
    /// admin, but the founding mark stays with alice only. Users are looked up in server.Data by
    /// the ids "alice-id" and "bob-id" that the test connections carry.
    /// </summary>
    [Fact]
    public async Task TokenUseMakesServerAdminAndTheFirstIsFoundingAdmin()
    {
        await using var server = await TestServer.StartAsync();
        await using var alice = await server.ConnectAsync("alice");
        await using var bob = await server.ConnectAsync("bob");

        // The token has a plausible shape but was never issued, so only its lookup can fail it.
        await bob.SendAsync(new TokenUseRequest { Token = "AAAA-BBBB-CCCC-DDDD" });
        Assert.False((await bob.NextAsync<TokenUseResponse>()).Success);

        await alice.SendAsync(new TokenUseRequest { Token = server.Server.GeneratePermissionKey() });
        var granted = await alice.NextAsync<TokenUseResponse>();
        Assert.Equal(Permission.ServerAdmin_Full, granted.NewPermissions);
        Assert.Contains(granted.AssignedGroups!, g => g.Id == ServerDataService.ServerAdminGroupId);
        // bob is not the target here; he waits for the broadcast of alice's group change, which
        // must already carry IsFoundingAdmin.
        await bob.NextAsync<UserUpdateNotification>(n => n.UpdateType == UserUpdateType.GroupChanged && n.User.IsFoundingAdmin);

        // Every call to GeneratePermissionKey makes a new key, so bob's token is not the one alice
        // used.
        await bob.SendAsync(new TokenUseRequest { Token = server.Server.GeneratePermissionKey() });
        Assert.True((await bob.NextAsync<TokenUseResponse>()).Success);
        Assert.True(server.Data.GetUser("alice-id")!.IsFoundingAdmin);
        Assert.False(server.Data.GetUser("bob-id")!.IsFoundingAdmin);
        Assert.Contains(ServerDataService.ServerAdminGroupId, server.Data.GetUser("bob-id")!.ServerGroupIds);
    }

    /// <summary>
    /// bob cannot give himself moderator. When the admin does it, bob's effective permissions are
    /// recomputed to include KickUser and the stored list becomes member then moderator. Removing
    /// moderator brings the permissions back down to those of a plain member.
    /// </summary>
    [Fact]
    public async Task ServerGroupAssignNeedsPermissionAndRecomputesAndSaves()
    {
        await using var server = await TestServer.StartAsync();
        await using var admin = await server.ConnectAdminAsync();
        await using var bob = await server.ConnectAsync("bob");

        await bob.SendAsync(new ServerGroupAssignRequest { UserId = bob.UserId, GroupId = "moderator", IsAssign = true });
        Assert.Equal("permission_denied", (await bob.NextAsync<ErrorResponse>()).ErrorCode);

        await admin.SendAsync(new ServerGroupAssignRequest { UserId = bob.UserId, GroupId = "moderator", IsAssign = true });
        var update = await bob.NextAsync<UserUpdateNotification>(n => n.UpdateType == UserUpdateType.GroupChanged);
        Assert.True(update.User.EffectivePermissions.HasPermission(Permission.KickUser));
        // The new group is appended after the member group bob got on connect, and the order is
        // part of the check.
        Assert.Equal(new[] { "member", "moderator" }, server.Data.GetUser("bob-id")!.ServerGroupIds);

        await admin.SendAsync(new ServerGroupAssignRequest { UserId = bob.UserId, GroupId = "moderator", IsAssign = false });
        update = await bob.NextAsync<UserUpdateNotification>(n => n.UpdateType == UserUpdateType.GroupChanged);
        // The same value is expected for a fresh member in ConnectionTests, so removal must not
        // leave any moderator bit behind.
        Assert.Equal((Permission)532031, update.User.EffectivePermissions);
        Assert.Equal(new[] { "member" }, server.Data.GetUser("bob-id")!.ServerGroupIds);
    }

    /// <summary>
    /// bob is refused both ways: reading settings gives Success false, while writing gives an
    /// ErrorResponse. The admin's rename reaches bob as a ServerStateUpdate and is written to
    /// ServerData.yaml.
    /// </summary>
    [Fact]
    public async Task ServerSettingsNeedPermissionAreSavedAndSentToAll()
    {
        await using var server = await TestServer.StartAsync();
        await using var admin = await server.ConnectAdminAsync();
        await using var bob = await server.ConnectAsync("bob");

        await bob.SendAsync(new ServerSettingsRequest());
        Assert.False((await bob.NextAsync<ServerSettingsResponse>()).Success);
        await bob.SendAsync(new UpdateServerSettingsRequest { Name = "Mine" });
        Assert.Equal("permission_denied", (await bob.NextAsync<ErrorResponse>()).ErrorCode);

        await admin.SendAsync(new ServerSettingsRequest());
        Assert.Equal("ZentaTec Server", (await admin.NextAsync<ServerSettingsResponse>()).Settings!.Name);
        await admin.SendAsync(new UpdateServerSettingsRequest { Name = "Renamed", WelcomeMessage = "Hello", MaxClients = 10 });
        var state = await bob.NextAsync<ServerStateUpdate>();
        Assert.Equal(("Renamed", "Hello", 10), (state.Server.Name, state.Server.WelcomeMessage, state.Server.MaxClients));
        // The file is read right after bob's update arrives, so the test needs the save to be
        // finished by then.
        Assert.Contains("name: Renamed", File.ReadAllText(Path.Combine(server.DataDirectory, "ServerData.yaml")));

        // A group holding only ViewServerLog shows that settings need a different right: bob, now
        // a member of it, is still refused.
        await admin.SendAsync(new CreateServerGroupRequest { Name = "Log readers", Permissions = (ulong)Permission.ViewServerLog });
        var readers = (await admin.NextAsync<CreateServerGroupResponse>()).Group!;
        await admin.SendAsync(new ServerGroupAssignRequest { UserId = bob.UserId, GroupId = readers.Id, IsAssign = true });
        await bob.NextAsync<UserUpdateNotification>(n => n.UpdateType == UserUpdateType.GroupChanged);
        await bob.SendAsync(new UpdateServerSettingsRequest { Name = "Mine" });
        Assert.Equal("permission_denied", (await bob.NextAsync<ErrorResponse>()).ErrorCode);
    }

    /// <summary>
    /// Non-admins get Success false on create and update. Edit sends back no reply that is read, so
    /// its rename is checked through the later broadcast. Only one group may be default at a time.
    /// Making a group default through Update, Edit or Create clears the old default.
    /// </summary>
    [Fact]
    public async Task ServerGroupsAreCreatedEditedUpdatedDeletedAndListed()
    {
        await using var server = await TestServer.StartAsync();
        await using var admin = await server.ConnectAdminAsync();
        await using var bob = await server.ConnectAsync("bob");

        await bob.SendAsync(new CreateServerGroupRequest { Name = "Mine" });
        Assert.False((await bob.NextAsync<CreateServerGroupResponse>()).Success);
        await bob.SendAsync(new UpdateServerGroupRequest { GroupId = "member", Permissions = ulong.MaxValue });
        Assert.False((await bob.NextAsync<UpdateServerGroupResponse>()).Success);

        await admin.SendAsync(new CreateServerGroupRequest { Name = "Helpers", Permissions = (ulong)(Permission.Connect | Permission.KickUser), Color = "#00ff00" });
        var helpers = (await admin.NextAsync<CreateServerGroupResponse>()).Group!;
        await admin.SendAsync(new EditServerGroupRequest { GroupId = helpers.Id, Name = "Helpers2" });
        // An unknown group id gives the exact error text checked on the next line.
        await admin.SendAsync(new UpdateServerGroupRequest { GroupId = "nope" });
        Assert.Equal("Server group not found", (await admin.NextAsync<UpdateServerGroupResponse>()).ErrorMessage);
        await admin.SendAsync(new UpdateServerGroupRequest { GroupId = helpers.Id, IsDefault = true });
        Assert.True((await admin.NextAsync<UpdateServerGroupResponse>()).Group!.IsDefault);
        // Assert.Single with a predicate checks that bob's view has exactly one default group and
        // that it carries the name from the earlier edit.
        Assert.Equal("Helpers2", Assert.Single((await bob.NextAsync<ServerStateUpdate>()).Server.ServerGroups, g => g.IsDefault).Name);

        // A user who connects now is placed in the default group alone and gets exactly its
        // permissions; the block closes that connection again.
        await using (var newcomer = await server.ConnectAsync("newcomer"))
        {
            Assert.Equal("Helpers2", Assert.Single(newcomer.Connect.AssignedGroups!).Name);
            Assert.Equal(Permission.Connect | Permission.KickUser, newcomer.Connect.EffectivePermissions);
        }
        Assert.Single(server.Data.GetAllServerGroups(), g => g.IsDefault);

        // Lists all server groups and returns the name of the single default one, failing if there
        // are none or several.
        async Task<string> DefaultGroupName()
        {
            await admin.SendAsync(new ServerGroupListRequest());
            return Assert.Single((await admin.NextAsync<ServerGroupListResponse>()).Groups, g => g.IsDefault).Name;
        }
        // Edit can also move the default; the listing that follows shows the result.
        await admin.SendAsync(new EditServerGroupRequest { GroupId = "guest", IsDefault = true });
        Assert.Equal("Guest", await DefaultGroupName());
        await admin.SendAsync(new CreateServerGroupRequest { Name = "Newbies", IsDefault = true });
        await admin.NextAsync<CreateServerGroupResponse>();
        Assert.Equal("Newbies", await DefaultGroupName());
        Assert.Equal("Newbies", server.Data.GetDefaultServerGroup()!.Name);

        // Deleting server-admin must be refused and deleting Helpers must succeed. The listing
        // shows what remains: the four built-in groups in their order, then the newest group.
        await admin.SendAsync(new DeleteServerGroupRequest { GroupId = ServerDataService.ServerAdminGroupId });
        await admin.SendAsync(new DeleteServerGroupRequest { GroupId = helpers.Id });
        await admin.SendAsync(new ServerGroupListRequest());
        var names = (await admin.NextAsync<ServerGroupListResponse>()).Groups.Select(g => g.Name);
        Assert.Equal(new[] { "Server Admin", "Moderator", "Member", "Guest", "Newbies" }, names);
    }

    /// <summary>
    /// bob gets an ErrorResponse for create but a failed PermissionGroupsResponse for the listing.
    /// Create, update and delete of a channel group each answer with the whole
    /// ChannelGroupListResponse, not with a single group.
    /// </summary>
    [Fact]
    public async Task ChannelAndPermissionGroupsNeedPermissionAndAreListed()
    {
        await using var server = await TestServer.StartAsync();
        await using var admin = await server.ConnectAdminAsync();
        await using var bob = await server.ConnectAsync("bob");

        await bob.SendAsync(new CreateChannelGroupRequest { Name = "Mine" });
        Assert.Equal("permission_denied", (await bob.NextAsync<ErrorResponse>()).ErrorCode);
        await bob.SendAsync(new PermissionGroupsRequest());
        Assert.False((await bob.NextAsync<PermissionGroupsResponse>()).Success);

        await admin.SendAsync(new CreateChannelGroupRequest { Name = "Speakers", Permissions = (ulong)Permission.Talk, ChannelId = "default" });
        var created = (await admin.NextAsync<ChannelGroupListResponse>()).Groups;
        var speakers = Assert.Single(created, g => g.Name == "Speakers");
        // Two channel groups exist before this one, and the new group is expected at SortId 2.
        Assert.Equal((Permission.Talk, "default", 2), (speakers.Permissions, speakers.ChannelId, speakers.SortId));

        await admin.SendAsync(new UpdateChannelGroupRequest { GroupId = speakers.Id, Name = "Talkers" });
        Assert.Contains((await admin.NextAsync<ChannelGroupListResponse>()).Groups, g => g.Name == "Talkers");

        await admin.SendAsync(new PermissionGroupsRequest());
        var all = await admin.NextAsync<PermissionGroupsResponse>();
        // Four server groups (Server Admin, Moderator, Member, Guest) and three channel groups,
        // counting Speakers, now named Talkers.
        Assert.Equal((4, 3), (all.ServerGroups.Count, all.ChannelGroups.Count));

        await admin.SendAsync(new DeleteChannelGroupRequest { GroupId = speakers.Id });
        Assert.Equal(new[] { "Channel Admin", "Channel Moderator" }, (await admin.NextAsync<ChannelGroupListResponse>()).Groups.Select(g => g.Name));
    }

    /// <summary>
    /// bob may not upload. Missing data, more than 1024 * 1024 bytes, or an .exe extension is
    /// refused. A group id shaped like a path fails only when saving. A valid upload is stored as
    /// the group id plus .png under Icons. Its bytes come back in the state update and in the group
    /// listing.
    /// </summary>
    [Fact]
    public async Task GroupIconUploadChecksSizeAndNameAndIsStored()
    {
        await using var server = await TestServer.StartAsync();
        await using var admin = await server.ConnectAdminAsync();
        await using var bob = await server.ConnectAsync("bob");
        // Four bytes, inside the accepted range of 1 byte to 1 MB.
        var icon = new byte[] { 0x89, 0x50, 0x4E, 0x47 };

        async Task<UploadGroupIconResponse> Upload(TestClient client, UploadGroupIconRequest request)
        {
            await client.SendAsync(request);
            return await client.NextAsync<UploadGroupIconResponse>();
        }

        Assert.False((await Upload(bob, new UploadGroupIconRequest { GroupId = "member", IconData = icon })).Success);
        // Leaving IconData unset fails the lower bound.
        Assert.Equal("Icon must be between 1 byte and 1MB", (await Upload(admin, new UploadGroupIconRequest { GroupId = "member" })).ErrorMessage);
        // One byte past 1024 * 1024 is refused with the same message.
        Assert.Equal("Icon must be between 1 byte and 1MB", (await Upload(admin, new UploadGroupIconRequest { GroupId = "member", IconData = new byte[1024 * 1024 + 1] })).ErrorMessage);
        Assert.StartsWith("Invalid icon format", (await Upload(admin, new UploadGroupIconRequest { GroupId = "member", IconData = icon, Extension = ".exe" })).ErrorMessage);
        // The path-like group id passes the size and format checks and fails only at saving.
        Assert.Equal("Failed to save icon", (await Upload(admin, new UploadGroupIconRequest { GroupId = "../member", IconData = icon })).ErrorMessage);

        // Without an Extension the file gets .png.
        Assert.Equal("member.png", (await Upload(admin, new UploadGroupIconRequest { GroupId = "member", IconData = icon })).IconFileName);
        Assert.Equal(icon, File.ReadAllBytes(Path.Combine(server.DataDirectory, "Icons", "member.png")));
        var state = await bob.NextAsync<ServerStateUpdate>();
        Assert.Equal(icon, state.Server.ServerGroups.Single(g => g.Id == "member").IconData);

        // Channel groups are picked with IsChannelGroup, and an upper-case .GIF is accepted.
        Assert.True((await Upload(admin, new UploadGroupIconRequest { GroupId = "channel-admin", IsChannelGroup = true, IconData = icon, Extension = ".GIF" })).Success);
        await admin.SendAsync(new PermissionGroupsRequest());
        var groups = await admin.NextAsync<PermissionGroupsResponse>();
        Assert.Equal(icon, groups.ChannelGroups.Single(g => g.Id == "channel-admin").IconData);
    }

    /// <summary>
    /// Requests that set neither flag work on a server group and assign it. The refusals come in
    /// turn: no permission, a user who is not online, an unknown server group, an unknown channel
    /// group, and taking Server Admin from the founder. The founder is the admin connected first.
    /// </summary>
    [Fact]
    public async Task AssignUserGroupHandlesServerAndChannelGroupsAndKeepsTheFounder()
    {
        await using var server = await TestServer.StartAsync();
        await using var founder = await server.ConnectAdminAsync("founder");
        await using var admin = await server.ConnectAdminAsync();
        await using var bob = await server.ConnectAsync("bob");

        async Task<AssignUserGroupResponse> Assign(TestClient client, AssignUserGroupRequest request)
        {
            await client.SendAsync(request);
            return await client.NextAsync<AssignUserGroupResponse>();
        }

        Assert.False((await Assign(bob, new AssignUserGroupRequest { TargetUserId = bob.UserId, GroupId = "moderator" })).Success);
        // The target must be online, not just known to the server.
        Assert.Equal("User not found or not online", (await Assign(admin, new AssignUserGroupRequest { TargetUserId = "ghost", GroupId = "moderator" })).ErrorMessage);
        Assert.Equal("Server group not found", (await Assign(admin, new AssignUserGroupRequest { TargetUserId = bob.UserId, GroupId = "nope" })).ErrorMessage);
        Assert.Equal("Channel group not found", (await Assign(admin, new AssignUserGroupRequest { TargetUserId = bob.UserId, GroupId = "nope", IsServerGroup = false })).ErrorMessage);
        Assert.Equal("Cannot remove Server Admin from the founding administrator",
            (await Assign(admin, new AssignUserGroupRequest { TargetUserId = founder.UserId, GroupId = "server-admin", IsAssign = false })).ErrorMessage);

        var assigned = await Assign(admin, new AssignUserGroupRequest { TargetUserId = bob.UserId, GroupId = "moderator" });
        // The reply carries the user's whole server group list after the change.
        Assert.Equal(new[] { "member", "moderator" }, assigned.UpdatedServerGroupIds);
        var update = await bob.NextAsync<UserUpdateNotification>(n => n.UpdateType == UserUpdateType.GroupChanged);
        Assert.True(update.User.EffectivePermissions.HasPermission(Permission.MuteUser));
        var removed = await Assign(admin, new AssignUserGroupRequest { TargetUserId = bob.UserId, GroupId = "moderator", IsAssign = false });
        Assert.Equal(new[] { "member" }, removed.UpdatedServerGroupIds);

        // Channel groups are stored per channel in ChannelGroupIds, keyed by channel id.
        var channel = await Assign(admin, new AssignUserGroupRequest { TargetUserId = bob.UserId, GroupId = "channel-admin", ChannelId = "default", IsServerGroup = false });
        Assert.Equal(new[] { "channel-admin" }, channel.UpdatedChannelGroupIds);
        Assert.Equal(new[] { "channel-admin" }, server.Data.GetUser("bob-id")!.ChannelGroupIds["default"]);
        channel = await Assign(admin, new AssignUserGroupRequest { TargetUserId = bob.UserId, GroupId = "channel-admin", ChannelId = "default", IsServerGroup = false, IsAssign = false });
        // After removal the channel's entry stays as an empty list; indexing it would throw if it
        // had been dropped.
        Assert.Empty(channel.UpdatedChannelGroupIds);
        Assert.Empty(server.Data.GetUser("bob-id")!.ChannelGroupIds["default"]);
    }
}
