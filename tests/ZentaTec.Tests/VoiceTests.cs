/*
 * Exercises the UDP voice path and the TCP relay against a real server. Each VoiceClient pairs a
 * control TestClient with its own loopback UDP socket and registers by sending an init datagram
 * carrying the session token from the connect response. It must get a one-byte acknowledgement
 * back. The tests then send voice packets and check who receives them, waiting after each control
 * change (deafen, mute, talk power) for its notification so the server has applied it first. A
 * null result from a short-timeout receive is how the tests assert that nothing was relayed.
 */
using System.Net;
using System.Net.Sockets;
using Xunit;
using ZentaTec.Shared.Protocol;

namespace ZentaTec.Tests;

/// <summary>
/// V1 to V3 and P20: UDP voice registration and relay, talk power, and the TCP relay.
/// </summary>
public class VoiceTests
{
    /// <summary>
    /// Disposing a VoiceClient closes only its UDP socket, so the tests dispose each Control
    /// connection themselves.
    /// </summary>
    private sealed class VoiceClient : IDisposable
    {
        public UdpClient Udp { get; } = new(new IPEndPoint(IPAddress.Loopback, 0));
        public TestClient Control { get; init; } = null!;
        /// <summary>
        /// The control protocol's user ID is a GUID string, parsed here for the binary packet
        /// header.
        /// </summary>
        public Guid Id => Guid.Parse(Control.UserId);

        public void Dispose() => Udp.Dispose();

        public Task SendAsync(TestServer server, byte[] data) =>
            Udp.SendAsync(data, data.Length, new IPEndPoint(IPAddress.Loopback, server.Config.VoicePort));

        public Task SendVoiceAsync(TestServer server, ushort sequence) =>
            SendAsync(server, VoicePacket.CreateVoice(Id, sequence, new byte[] { 1, 2, 3 }).Serialize());

        /// <summary>Receives the next voice packet, skipping the repeated one-byte InitAcks.</summary>
        public async Task<VoicePacket?> ReceiveVoiceAsync(int timeoutMs = 700)
        {
            using var cts = new CancellationTokenSource(timeoutMs);
            try
            {
                while (true)
                {
                    var result = await Udp.ReceiveAsync(cts.Token);
                    // One-byte datagrams are acknowledgements and are skipped; anything longer is
                    // decoded as a voice packet.
                    if (result.Buffer.Length > 1) return VoicePacket.Deserialize(result.Buffer);
                }
            }
            catch (OperationCanceledException) { return null; }
        }

        /// <summary>
        /// Returns any datagram as raw bytes, or null once the timeout passes.
        /// </summary>
        public async Task<byte[]?> ReceiveRawAsync(int timeoutMs = 700)
        {
            using var cts = new CancellationTokenSource(timeoutMs);
            try { return (await Udp.ReceiveAsync(cts.Token)).Buffer; }
            catch (OperationCanceledException) { return null; }
        }
    }

    /// <summary>
    /// The datagram is a single leading byte followed by a VoiceInitPacket that carries only the
    /// session token.
    /// </summary>
    private static byte[] Init(string token) =>
        new byte[] { 5 }.Concat(new VoiceInitPacket { SessionToken = token }.Serialize()).ToArray();

    private static async Task<VoiceClient> JoinVoiceAsync(TestServer server, string name)
    {
        var client = new VoiceClient { Control = await server.ConnectAsync(name) };
        await client.SendAsync(server, Init(client.Control.Connect.SessionToken!));
        // Registration counts as done only when exactly the one-byte reply arrives within 3
        // seconds.
        Assert.Equal(new byte[] { 6 }, await client.ReceiveRawAsync(3000));
        return client;
    }

    [Fact]
    public async Task UdpInitRegistersAndVoiceIsRelayedToTheChannel()
    {
        await using var server = await TestServer.StartAsync();
        using var alice = await JoinVoiceAsync(server, "alice");
        using var bob = await JoinVoiceAsync(server, "bob");
        using var carol = await JoinVoiceAsync(server, "carol");
        using var stranger = new VoiceClient();
        // A bad token gets no reply at all.
        await stranger.SendAsync(server, Init("not-a-token"));
        Assert.Null(await stranger.ReceiveRawAsync());
        // A packet naming alice's ID but sent from an unregistered endpoint is not relayed.
        await stranger.SendAsync(server, VoicePacket.CreateVoice(alice.Id, 1, new byte[] { 9 }).Serialize());
        Assert.Null(await bob.ReceiveVoiceAsync(300));

        await alice.SendVoiceAsync(server, 1);
        var heard = await bob.ReceiveVoiceAsync();
        Assert.Equal((alice.Id, (ushort)1), (heard!.UserId, heard.SequenceNumber));
        Assert.Equal(new byte[] { 1, 2, 3 }, heard.AudioData);
        Assert.NotNull(await carol.ReceiveVoiceAsync());
        // Voice reaches every other user in the channel but is not echoed back to the sender.
        Assert.Null(await alice.ReceiveVoiceAsync(300));

        await carol.Control.SendAsync(new DeafenRequest { IsDeafened = true });
        await alice.Control.NextAsync<UserUpdateNotification>(n => n.UpdateType == UserUpdateType.DeafenChanged);
        await alice.SendVoiceAsync(server, 2);
        Assert.NotNull(await bob.ReceiveVoiceAsync());
        // A deafened listener stops receiving while the others still do.
        Assert.Null(await carol.ReceiveVoiceAsync(300));

        await alice.Control.SendAsync(new MuteRequest { IsMuted = true });
        await alice.Control.NextAsync<UserUpdateNotification>(n => n.UpdateType == UserUpdateType.MuteChanged);
        await alice.SendVoiceAsync(server, 3);
        // A muted speaker's packets are not relayed.
        Assert.Null(await bob.ReceiveVoiceAsync(300));
        foreach (var c in new[] { alice, bob, carol }) await c.Control.DisposeAsync();
    }

    [Fact]
    public async Task TalkPowerGatesVoiceInAModeratedChannel()
    {
        await using var server = await TestServer.StartAsync();
        await using var admin = await server.ConnectAdminAsync();
        using var alice = await JoinVoiceAsync(server, "alice");
        using var bob = await JoinVoiceAsync(server, "bob");
        // NeededTalkPower 1 in a moderated channel keeps ordinary members silent until they are
        // granted talk power.
        await admin.SendAsync(new CreateChannelRequest { Name = "Stage", IsModerated = true, NeededTalkPower = 1 });
        var stage = (await admin.NextAsync<CreateChannelResponse>()).Channel!;
        foreach (var c in new[] { alice, bob })
        {
            await c.Control.SendAsync(new JoinChannelRequest { ChannelId = stage.Id });
            // Waiting for each JoinChannelResponse ensures both users are in the channel before
            // any voice is sent.
            await c.Control.NextAsync<JoinChannelResponse>();
        }

        await alice.SendVoiceAsync(server, 1);
        // Without talk power, alice's voice does not reach bob.
        Assert.Null(await bob.ReceiveVoiceAsync(300));

        await bob.Control.SendAsync(new GrantTalkPowerRequest { UserId = alice.Control.UserId });
        // Granting and revoking need rights that bob lacks. The admin's grant is announced with
        // IsTalkPowerGranted set.
        Assert.Equal("permission_denied", (await bob.Control.NextAsync<ErrorResponse>()).ErrorCode);
        await admin.SendAsync(new GrantTalkPowerRequest { UserId = alice.Control.UserId });
        var granted = await bob.Control.NextAsync<UserUpdateNotification>(n => n.UpdateType == UserUpdateType.TalkPowerChanged);
        Assert.True(granted.User.IsTalkPowerGranted);
        await alice.SendVoiceAsync(server, 2);
        Assert.NotNull(await bob.ReceiveVoiceAsync());

        await bob.Control.SendAsync(new RevokeTalkPowerRequest { UserId = alice.Control.UserId });
        Assert.Equal("permission_denied", (await bob.Control.NextAsync<ErrorResponse>()).ErrorCode);
        await admin.SendAsync(new RevokeTalkPowerRequest { UserId = alice.Control.UserId });
        await bob.Control.NextAsync<UserUpdateNotification>(n => n.UpdateType == UserUpdateType.TalkPowerChanged);
        await alice.SendVoiceAsync(server, 3);
        Assert.Null(await bob.ReceiveVoiceAsync(300));
        foreach (var c in new[] { alice, bob }) await c.Control.DisposeAsync();
    }

    [Fact]
    public async Task TcpRelayCarriesVoiceBetweenRelayAndUdpClients()
    {
        await using var server = await TestServer.StartAsync();
        await using var alice = await server.ConnectAsync("alice");
        await using var carol = await server.ConnectAsync("carol");
        using var bob = await JoinVoiceAsync(server, "bob");

        // A wrong session token refuses the fallback, while the right one switches the client to
        // the TCP relay.
        await alice.SendAsync(new VoiceTcpFallbackRequest { SessionToken = "wrong" });
        Assert.False((await alice.NextAsync<VoiceTcpFallbackResponse>()).Success);
        foreach (var c in new[] { alice, carol })
        {
            await c.SendAsync(new VoiceTcpFallbackRequest { SessionToken = c.Connect.SessionToken! });
            Assert.True((await c.NextAsync<VoiceTcpFallbackResponse>()).UsingTcpRelay);
        }

        // Voice from a relay client reaches bob, a UDP client, as a binary packet, and reaches
        // carol, a relay client, as a VoiceTcpPacket.
        await alice.SendAsync(new VoiceTcpPacket { UserId = alice.UserId, AudioData = new byte[] { 7, 8 }, SequenceNumber = 4, IsSpeaking = true });
        var overUdp = await bob.ReceiveVoiceAsync();
        Assert.Equal((Guid.Parse(alice.UserId), (ushort)4), (overUdp!.UserId, overUdp.SequenceNumber));
        Assert.Equal(new byte[] { 7, 8 }, overUdp.AudioData);
        Assert.Equal(new byte[] { 7, 8 }, (await carol.NextAsync<VoiceTcpPacket>()).AudioData);
        // The packet's UserId claims to be carol, but both receivers see alice's ID, because the
        // server names the sender by its connection.
        await alice.SendAsync(new VoiceTcpPacket { UserId = carol.UserId, AudioData = new byte[] { 5 }, SequenceNumber = 5 });
        Assert.Equal(Guid.Parse(alice.UserId), (await bob.ReceiveVoiceAsync())!.UserId);
        Assert.Equal(alice.UserId, (await carol.NextAsync<VoiceTcpPacket>()).UserId);

        // Bob's UDP packet, sent without isSpeaking, reaches alice over TCP with IsSpeaking true.
        await bob.SendVoiceAsync(server, 9);
        var overTcp = await alice.NextAsync<VoiceTcpPacket>();
        Assert.Equal((bob.Control.UserId, (ushort)9, true), (overTcp.UserId, overTcp.SequenceNumber, overTcp.IsSpeaking));
        Assert.Equal(new byte[] { 1, 2, 3 }, overTcp.AudioData);
        await bob.Control.DisposeAsync();
    }
}
