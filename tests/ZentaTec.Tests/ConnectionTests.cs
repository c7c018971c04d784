/*
 * Checks the connect handshake, the refusals it can give, and the handling of disconnect, ping and
 * an oversized message. Most clients come from server.ConnectAsync, which keeps the
 * ConnectResponse in Connect; the flood check uses a bare ClientWebSocket.
 */
using System.Net.WebSockets;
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
    /// <summary>
    /// A new user gets a user id, a session token and the server info. It is placed in the Member
    /// group alone, with that group's effective permissions, inside the single lobby channel.
    /// </summary>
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
        // AdminTests expects this same value once moderator is removed again.
        Assert.Equal((Permission)532031, response.EffectivePermissions);
        Assert.Equal(ServerDataService.MemberGroupId, Assert.Single(response.AssignedGroups!).Id);
        var lobby = Assert.Single(response.ServerInfo.Channels);
        Assert.Equal("default", lobby.Id);
        Assert.Contains(lobby.Users, u => u.Id == response.UserId);

        await using var bob = await server.ConnectAsync("bob");
        var seen = await alice.NextAsync<UserUpdateNotification>(n => n.UpdateType == UserUpdateType.Connected && n.User.Username == "bob");
        Assert.Equal("default", seen.User.CurrentChannelId);
    }

    [Fact]
    public async Task ConnectIsRefusedForEmptyNicknameWrongPasswordAndFullServer()
    {
        // MaxClients 2 minus ReservedSlots 1 leaves one ordinary slot. The refused nameless and
        // intruder clients take none, "first" takes the slot, and "second" is turned away as full.
        await using var server = await TestServer.StartAsync(c => { c.Password = "secret"; c.MaxClients = 2; c.ReservedSlots = 1; });
        // A nickname of a single space counts as empty.
        await using var nameless = await server.ConnectAsync(" ", password: "secret");
        Assert.Equal((false, ErrorCodes.InvalidNickname), (nameless.Connect.Success, nameless.Connect.ErrorCode));
        await using var intruder = await server.ConnectAsync("intruder", password: "guess");
        Assert.Equal(ErrorCodes.InvalidPassword, intruder.Connect.ErrorCode);
        await using var first = await server.ConnectAsync("first", password: "secret");
        Assert.True(first.Connect.Success);
        await using var second = await server.ConnectAsync("second", password: "secret");
        Assert.Equal(ErrorCodes.ServerFull, second.Connect.ErrorCode);
    }

    [Fact]
    public async Task DisconnectAndPingAreHandled()
    {
        await using var server = await TestServer.StartAsync();
        await using var alice = await server.ConnectAsync("alice");
        await using var bob = await server.ConnectAsync("bob");

        await bob.SendAsync(new DisconnectRequest());
        var gone = await alice.NextAsync<UserUpdateNotification>(n => n.UpdateType == UserUpdateType.Disconnected);
        Assert.Equal(bob.UserId, gone.User.Id);

        // Pong echoes the client's own time unchanged.
        await alice.SendAsync(new PingPacket { ClientTime = 42 });
        Assert.Equal(42, (await alice.NextAsync<PongPacket>()).ClientTime);
        using var flooder = new ClientWebSocket();
        await flooder.ConnectAsync(new Uri($"ws://127.0.0.1:{server.Config.Port}/"), CancellationToken.None);
        // Up to 40 chunks of 64 KiB, 2,560 KiB in all, are sent as one unfinished text message;
        // the server must close with MessageTooBig within five seconds.
        var chunk = Enumerable.Repeat((byte)' ', 64 * 1024).ToArray();
        for (var i = 0; i < 40; i++) await flooder.SendAsync(chunk, WebSocketMessageType.Text, false, CancellationToken.None);
        using var wait = new CancellationTokenSource(5000);
        Assert.Equal(WebSocketMessageType.Close, (await flooder.ReceiveAsync(new byte[16], wait.Token)).MessageType);
        Assert.Equal(WebSocketCloseStatus.MessageTooBig, flooder.CloseStatus);

        // The server's own ping comes every 10 seconds.
        Assert.True((await alice.NextAsync<PingPacket>(timeoutMs: 12000)).ClientTime > 0);
    }
}
