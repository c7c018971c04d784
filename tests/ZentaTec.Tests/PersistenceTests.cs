/*
 * Checks the server's YAML persistence. A fresh data folder gets default files and groups, and
 * users' rights, bans, groups and settings changed over the protocol come back after TestServer
 * restarts the server on the same folder. Files that cannot be parsed give way to defaults.
 */
using Xunit;
using ZentaTec.Shared.Models;
using ZentaTec.Shared.Protocol;

namespace ZentaTec.Tests;

/// <summary>
/// D1: ServerData.yaml and PermissionGroups.yaml, their defaults and what reloads after a restart.
/// </summary>
public class PersistenceTests
{
    [Fact]
    public async Task UsersBansGroupsAndSettingsReloadAfterARestart()
    {
        await using var server = await TestServer.StartAsync();
        Assert.True(File.Exists(Path.Combine(server.DataDirectory, "ServerData.yaml")));
        // A fresh data folder holds four default server groups and two channel groups.
        Assert.Equal(4, server.Data.GetAllServerGroups().Count);
        Assert.Equal(2, server.Data.GetAllChannelGroups().Count);

        // Both clients are disposed before the restart. Each change waits for its reply or
        // broadcast first, so the server has applied it.
        await using (var admin = await server.ConnectAdminAsync())
        await using (var bob = await server.ConnectAsync("bob"))
        {
            await admin.SendAsync(new CreateServerGroupRequest { Name = "Helpers", Permissions = 1 });
            await admin.NextAsync<CreateServerGroupResponse>();
            await admin.SendAsync(new UpdateServerSettingsRequest { Name = "Kept" });
            await admin.NextAsync<ServerStateUpdate>();
            await admin.SendAsync(new BanUserRequest { UserId = bob.UserId, Reason = "spam" });
            await admin.NextAsync<UserUpdateNotification>(n => n.UpdateType == UserUpdateType.Banned);
        }

        await server.RestartAsync();
        // Reconnecting as 'admin' reuses the unique ID 'admin-id', so the full admin rights from
        // the earlier key redemption must have been reloaded.
        await using var again = await server.ConnectAsync("admin");
        Assert.Equal(Permission.ServerAdmin_Full, again.Connect.EffectivePermissions);
        Assert.Equal("Kept", again.Connect.ServerInfo!.Name);
        Assert.Contains(again.Connect.ServerInfo.ServerGroups, g => g.Name == "Helpers");
        await using var bobAgain = await server.ConnectAsync("bob");
        Assert.Equal(ErrorCodes.Banned, bobAgain.Connect.ErrorCode);
        Assert.Contains("permanently banned: spam", bobAgain.Connect.ErrorMessage);
    }

    [Fact]
    public async Task DamagedFilesAreReplacedByDefaults()
    {
        // The damaged files are written in the folder layout that TestServer.DataDirectory
        // expects. Root is passed in so the server starts on them.
        var root = Directory.CreateTempSubdirectory("zentatec-").FullName;
        var dataDirectory = Path.Combine(root, "config", "ZentaTecServer");
        Directory.CreateDirectory(dataDirectory);
        File.WriteAllText(Path.Combine(dataDirectory, "ServerData.yaml"), "users: [unclosed");
        File.WriteAllText(Path.Combine(dataDirectory, "PermissionGroups.yaml"), "serverGroups: {{{");

        await using var server = await TestServer.StartAsync(root: root);
        await using var alice = await server.ConnectAsync("alice");
        // With the damaged ServerData.yaml the server starts with a single Lobby channel and the
        // four default server groups, and PermissionGroups.yaml is rewritten in readable form.
        Assert.Equal("Lobby", Assert.Single(alice.Connect.ServerInfo!.Channels).Name);
        Assert.Equal(4, alice.Connect.ServerInfo.ServerGroups.Count);
        Assert.Contains("serverGroups:", File.ReadAllText(Path.Combine(dataDirectory, "PermissionGroups.yaml")));
    }
}
