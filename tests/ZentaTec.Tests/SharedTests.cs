/*
 * Tests the shared library without a server. It covers JSON message round trips with the $type
 * discriminator, binary voice and voice-init packets, and the jitter buffer's ordering and
 * dropping rules. It also covers the Permission flag helpers and the display helpers on channels,
 * users, servers and bans.
 */
using Xunit;
using ZentaTec.Server.Services;
using ZentaTec.Shared.Models;
using ZentaTec.Shared.Protocol;

namespace ZentaTec.Tests;

/// <summary>
/// L1 to L5: the shared library's public calls.
/// </summary>
public class SharedTests
{
    [Fact]
    public void MessagesRoundTripByTypeAndBadJsonGivesNull()
    {
        var json = new BanUserRequestExtended { UserId = "u1", Days = 2, Reason = "spam" }.Serialize();
        // Serialize writes the $type discriminator first, and Deserialize picks the concrete class
        // from it.
        Assert.StartsWith("{\"$type\":\"ban_user_extended\"", json);
        var back = Assert.IsType<BanUserRequestExtended>(VoipMessage.Deserialize(json));
        Assert.Equal(("u1", 2, "spam"), (back.UserId, back.Days, back.Reason));

        Assert.IsType<JoinChannelRequest>(VoipMessage.Deserialize("{\"$type\":\"join_channel\",\"ChannelId\":\"c\"}"));
        // Deserialize returns null rather than throwing for truncated JSON, an unknown $type, a
        // missing $type and the literal null.
        Assert.Null(VoipMessage.Deserialize("{\"$type\":\"join_channel\""));
        Assert.Null(VoipMessage.Deserialize("{\"$type\":\"no_such_message\"}"));
        Assert.Null(VoipMessage.Deserialize("{\"ChannelId\":\"c\"}"));
        Assert.Null(VoipMessage.Deserialize("null"));
    }

    [Fact]
    public void VoicePacketsEncodeAndDecodeAndShortDataGivesNull()
    {
        var id = Guid.NewGuid();
        // Created with isSpeaking false, the packet carries VoicePacketFlags.None.
        var packet = VoicePacket.Deserialize(VoicePacket.CreateVoice(id, 0xABCD, new byte[] { 9, 8 }, isSpeaking: false).Serialize())!;
        Assert.Equal((VoicePacketType.Voice, id, (ushort)0xABCD, VoicePacketFlags.None), (packet.PacketType, packet.UserId, packet.SequenceNumber, packet.Flags));
        Assert.Equal(new byte[] { 9, 8 }, packet.AudioData);
        var keepAlive = VoicePacket.Deserialize(VoicePacket.CreateKeepAlive(id).Serialize())!;
        Assert.Equal((VoicePacketType.KeepAlive, 0), (keepAlive.PacketType, keepAlive.AudioData.Length));
        // Data one byte shorter than HeaderSize is refused with null.
        Assert.Null(VoicePacket.Deserialize(new byte[VoicePacket.HeaderSize - 1]));
        var target = Guid.NewGuid();
        var whisper = VoicePacket.Deserialize(VoicePacket.CreateWhisper(id, 7, new byte[] { 4, 5 }, new[] { target }).Serialize())!;
        Assert.Equal((VoicePacketType.Whisper, target), (whisper.PacketType, Assert.Single(whisper.WhisperTargets!)));
        Assert.Equal(new byte[] { 4, 5 }, whisper.AudioData);

        // The non-ASCII token checks that multibyte characters survive the binary encoding.
        var init = new VoiceInitPacket { UserId = id, SessionToken = "tökén", PreferredCodec = 2, SampleRate = 16000, Channels = 2 };
        var data = init.Serialize();
        var decoded = VoiceInitPacket.Deserialize(data)!;
        Assert.Equal((id, "tökén", 2, 16000, 2), (decoded.UserId, decoded.SessionToken, decoded.PreferredCodec, decoded.SampleRate, decoded.Channels));
        // Data cut short gives null, whether it is cut early or by only its last byte.
        Assert.Null(VoiceInitPacket.Deserialize(data[..29]));
        Assert.Null(VoiceInitPacket.Deserialize(data[..^1]));
    }

    private static VoicePacket Seq(ushort sequence) => new() { SequenceNumber = sequence };

    [Fact]
    public void JitterBufferBuffersReordersDropsLatePacketsAndWraps()
    {
        // The buffer has ten slots, and playback waits until three packets are held before handing
        // out the first.
        var buffer = new JitterBuffer(bufferSize: 10, minDelay: 3);
        buffer.AddPacket(Seq(2));
        buffer.AddPacket(Seq(1));
        // Two packets are below the minimum delay of three, so nothing is returned yet. Once 3 is
        // added, the packets come out sorted as 1, 2, 3.
        Assert.Null(buffer.GetNextPacket());
        buffer.AddPacket(Seq(3));
        Assert.Equal(new ushort[] { 1, 2, 3 }, new[] { buffer.GetNextPacket()!, buffer.GetNextPacket()!, buffer.GetNextPacket()! }.Select(p => p.SequenceNumber));
        Assert.Null(buffer.GetNextPacket());

        // Once playback has run, 5 and 6 come out without waiting for three packets again.
        buffer.AddPacket(Seq(6));
        buffer.AddPacket(Seq(5));
        Assert.Equal(5, buffer.GetNextPacket()!.SequenceNumber);
        Assert.Equal(6, buffer.GetNextPacket()!.SequenceNumber);
        // Packet 4 is older than the last one played (6), so it is dropped and the count stays 0.
        buffer.AddPacket(Seq(4));
        Assert.Equal(0, buffer.Count);
        // Packet 9 is played even though 7 and 8 never came, and the late 8 is then dropped.
        buffer.AddPacket(Seq(9));
        Assert.Equal(9, buffer.GetNextPacket()!.SequenceNumber);
        buffer.AddPacket(Seq(8));
        Assert.Equal(0, buffer.Count);

        var small = new JitterBuffer(bufferSize: 2, minDelay: 1);
        small.AddPacket(Seq(1));
        small.AddPacket(Seq(2));
        // With two slots, adding 3 evicts the oldest packet, 1, leaving 2 and 3.
        small.AddPacket(Seq(3));
        Assert.Equal(2, small.Count);
        Assert.Equal(2, small.GetNextPacket()!.SequenceNumber);

        small.Reset();
        small.AddPacket(Seq(65535));
        Assert.Equal(65535, small.GetNextPacket()!.SequenceNumber);
        // Sequence numbers wrap at 65535. After 65535 has played, 0 counts as newer and is kept,
        // while 65534 counts as older and is dropped.
        small.AddPacket(Seq(0));
        small.AddPacket(Seq(65534));
        Assert.Equal(1, small.Count);
        Assert.Equal(0, small.GetNextPacket()!.SequenceNumber);
    }

    [Fact]
    public void PermissionExtensionsCombineAndName()
    {
        // HasPermission needs every bit of its argument, so None always passes.
        Assert.True(Permission.Member.HasPermission(Permission.Talk | Permission.SendMessages));
        Assert.False(Permission.Member.HasPermission(Permission.Talk | Permission.KickUser));
        Assert.True(Permission.Guest.HasPermission(Permission.None));
        // HasAnyPermission needs at least one shared bit, so None never passes.
        Assert.True(Permission.Guest.HasAnyPermission(Permission.Talk | Permission.KickUser));
        Assert.False(Permission.Guest.HasAnyPermission(Permission.None));
        var changed = Permission.Guest.AddPermission(Permission.KickUser).RemovePermission(Permission.Talk);
        Assert.Equal(Permission.Guest & ~Permission.Talk | Permission.KickUser, changed);
        // GetIndividualPermissions splits Guest into single flags in this order. GetDisplayName
        // joins the names of a combination with commas.
        Assert.Equal(new[] { Permission.Connect, Permission.ViewChannel, Permission.JoinChannel, Permission.LeaveChannel, Permission.Talk, Permission.SendMessages },
            Permission.Guest.GetIndividualPermissions());
        Assert.Equal(("View Channels", "Join Channels", "Connect, Talk"),
            (Permission.ViewChannel.GetDisplayName(), Permission.JoinChannel.GetDisplayName(), (Permission.Connect | Permission.Talk).GetDisplayName()));
    }

    [Fact]
    public void DisplayHelpersDescribeChannelsUsersServersAndBans()
    {
        var spacer = new Channel { Name = "gap", Type = ChannelType.Spacer };
        // A spacer of the default spacer type shows a line. With SpacerType.Empty it shows its
        // name and no icon.
        Assert.Equal("───────────────", spacer.GetDisplayName());
        spacer.SpacerType = SpacerType.Empty;
        Assert.Equal(("gap", ""), (spacer.GetDisplayName(), spacer.GetIcon()));

        var voice = new Channel { Name = "v", Type = ChannelType.Voice };
        Assert.Equal("🔊", voice.GetIcon());
        voice.IsModerated = true;
        Assert.Equal("🔒", voice.GetIcon());
        Assert.Equal(("💬", "📁"), (new Channel { Type = ChannelType.Text }.GetIcon(), new Channel { Type = ChannelType.Category }.GetIcon()));
        // Each added condition overrides the icon before it: password 🔐 over moderated 🔒, and
        // later full 🚫 over both.
        voice.IsPasswordProtected = true;
        Assert.Equal("🔐", voice.GetIcon());
        voice.Users.Add(new User());
        // While MaxUsers is unset, one user does not make the channel full; with MaxUsers at 1 it
        // is full.
        Assert.False(voice.IsFull);
        voice.MaxUsers = 1;
        Assert.True(voice.IsFull);
        Assert.Equal("🚫", voice.GetIcon());

        // Initials take the first letters of the first two words ('  ann   lee ' gives AL) or the
        // first two letters of a single word ('bob' gives BO). One letter is kept as is, and an
        // empty name gives '??'.
        Assert.Equal(new[] { "AL", "BO", "X", "??" },
            new[] { "  ann   lee ", "bob", "x", "" }.Select(n => new User { Username = n }.GetInitials()));

        var server = new ZentaTec.Shared.Models.Server();
        var a = new Channel { Id = "a", SubChannels = { new Channel { Id = "a1", SubChannels = { new Channel { Id = "a11" } } } } };
        server.Channels.AddRange(new[] { a, new Channel { Id = "b" } });
        Assert.Equal("a11", server.GetChannelById("a11")!.Id);
        Assert.Null(server.GetChannelById("zz"));
        // Lookup and listing reach every depth. Listing gives a parent, then its children, then
        // the next sibling.
        Assert.Equal(new[] { "a", "a1", "a11", "b" }, server.GetAllChannels().Select(c => c.Id));

        // A ban with no ExpiresAt reads Permanent, one with a past expiry reads Expired, and one
        // with a future expiry starts with 'Expires: '.
        Assert.Equal("Permanent", new BanInfo().DurationDisplay);
        Assert.Equal("Expired", new BanInfo { ExpiresAt = DateTime.UtcNow.AddMinutes(-1) }.DurationDisplay);
        Assert.StartsWith("Expires: ", new BanInfo { ExpiresAt = DateTime.UtcNow.AddMinutes(1) }.DurationDisplay);

        // A year counts as 365 days, so 1 year, 10 days and 3 seconds make 375 days and 3 seconds.
        Assert.Equal(TimeSpan.FromDays(375) + TimeSpan.FromSeconds(3), new BanDuration { Years = 1, Days = 10, Seconds = 3 }.ToTimeSpan());
        var span = TimeSpan.FromDays(400) + TimeSpan.FromHours(2) + TimeSpan.FromMinutes(3);
        var duration = BanDuration.FromTimeSpan(span);
        // FromTimeSpan leaves Years at 0 and keeps all 400 days in Days, so the round trip is
        // exact.
        Assert.Equal((0, 400, 2, 3), (duration.Years, duration.Days, duration.Hours, duration.Minutes));
        Assert.Equal(span, duration.ToTimeSpan());
    }
}
