using Xunit;
using ZentaTec.Server.Services;
using ZentaTec.Shared.Models;
using ZentaTec.Shared.Protocol;

namespace ZentaTec.Tests;

/// <summary>
/// P1 and P2: connecting, the refusals on connect, and disconnecting.
/// </summary>
public class ConnectionTests
{
    [Fact]
    public async Task ConnectGivesSessionServerInfoDefaultGroupAndChannel()
    {
        await using var server = await TestServer.StartAsync();
        await using var alice = await server.ConnectAsync("alice");

        var response = alice.Connect;
        Assert.True(response.Success);
        Assert.False(string.IsNullOrEmpty(response.UserId));
        Assert.False(string.IsNullOrEmpty(response.SessionToken));
        Assert.Equal("ZentaTec Server", response.ServerInfo!.Name);
        Assert.Equal((Permission)532031, response.EffectivePermissions);
        Assert.Equal(ServerDataService.MemberGroupId, Assert.Single(response.AssignedGroups!).Id);
        var lobby = Assert.Single(response.ServerInfo.Channels);
        Assert.Equal("default", lobby.Id);
        Assert.Contains(lobby.Users, u => u.Id == response.UserId);

        await using var bob = await server.ConnectAsync("bob");
        var seen = await alice.NextAsync<UserUpdateNotification>(n => n.UpdateType == UserUpdateType.Connected && n.User.Username == "bob");
        Assert.Equal("default", seen.User.CurrentChannelId);
    }
}
