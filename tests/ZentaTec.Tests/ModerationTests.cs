/*
 * Drives a real server through TestServer with one admin, who has redeemed a key, and ordinary
 * clients. It checks that moderation requests succeed for the admin, are refused for everyone
 * else, and are announced to the other clients. Each step sends a request, then waits on one
 * client's queue for the matching reply or for a UserUpdateNotification filtered by update type.
 * Messages skipped by a wait are discarded, so each wait must name the message that proves the
 * previous step took effect before the next step is sent.
 */
using Xunit;
using ZentaTec.Shared.Models;
using ZentaTec.Shared.Protocol;

namespace ZentaTec.Tests;

/// <summary>
/// P7 to P11 and P13: mute, deafen, voice state and status, moving, kicking, banning and poking.
/// </summary>
public class ModerationTests
{
    [Fact]
    public async Task MuteDeafenSpeakingAndStatusAreAnnounced()
    {
        await using var server = await TestServer.StartAsync();
        await using var admin = await server.ConnectAdminAsync();
        await using var bob = await server.ConnectAsync("bob");
        await using var carol = await server.ConnectAsync("carol");

        await bob.SendAsync(new MuteRequest { IsMuted = true });
        // Carol checks bob's self-mute rather than bob, which shows the change is broadcast to the
        // other users.
        var muted = await carol.NextAsync<UserUpdateNotification>(n => n.UpdateType == UserUpdateType.MuteChanged);
        Assert.True(muted.User.IsMuted);

        // Setting TargetUserId turns a self-mute into muting someone else, and an ordinary user is
        // refused that.
        await bob.SendAsync(new MuteRequest { IsMuted = true, TargetUserId = carol.UserId });
        Assert.Equal("permission_denied", (await bob.NextAsync<ErrorResponse>()).ErrorCode);
        await admin.SendAsync(new MuteRequest { IsMuted = true, TargetUserId = carol.UserId });
        var serverMuted = await bob.NextAsync<UserUpdateNotification>(n => n.UpdateType == UserUpdateType.MuteChanged && n.User.Id == carol.UserId);
        // An admin's mute of another user is reported as IsServerMuted, separate from the user's
        // own IsMuted.
        Assert.True(serverMuted.User.IsServerMuted);

        await carol.SendAsync(new DeafenRequest { IsDeafened = true });
        var deafened = await bob.NextAsync<UserUpdateNotification>(n => n.UpdateType == UserUpdateType.DeafenChanged);
        // Deafening also reports the user as muted.
        Assert.True(deafened.User.IsDeafened && deafened.User.IsMuted);

        await bob.SendAsync(new VoiceStateUpdate { IsSpeaking = true });
        var speaking = await carol.NextAsync<UserUpdateNotification>(n => n.UpdateType == UserUpdateType.Speaking);
        Assert.True(speaking.User.IsSpeaking);

        await bob.SendAsync(new SetStatusRequest { Status = UserStatus.Away, StatusMessage = "brb" });
        var status = await carol.NextAsync<UserUpdateNotification>(n => n.UpdateType == UserUpdateType.StatusChanged);
        Assert.Equal((UserStatus.Away, "brb"), (status.User.Status, status.User.StatusMessage));
    }

    [Fact]
    public async Task MoveKickAndPokeReachTheirTarget()
    {
        await using var server = await TestServer.StartAsync();
        await using var admin = await server.ConnectAdminAsync();
        await using var bob = await server.ConnectAsync("bob");
        await using var carol = await server.ConnectAsync("carol");
        await admin.SendAsync(new CreateChannelRequest { Name = "Side" });
        var side = (await admin.NextAsync<CreateChannelResponse>()).Channel!;

        await bob.SendAsync(new MoveUserRequest { UserId = carol.UserId, TargetChannelId = side.Id });
        // A failed move comes back as a MoveUserResponse with an ErrorMessage rather than as an
        // ErrorResponse, and the non-admin's message only has to contain 'permission'.
        Assert.Contains("permission", (await bob.NextAsync<MoveUserResponse>()).ErrorMessage);
        await admin.SendAsync(new MoveUserRequest { UserId = "ghost", TargetChannelId = side.Id });
        Assert.Equal("User not found", (await admin.NextAsync<MoveUserResponse>()).ErrorMessage);
        await admin.SendAsync(new MoveUserRequest { UserId = carol.UserId, TargetChannelId = "nowhere" });
        Assert.Equal("Channel not found", (await admin.NextAsync<MoveUserResponse>()).ErrorMessage);
        await admin.SendAsync(new MoveUserRequest { UserId = carol.UserId, TargetChannelId = side.Id });
        Assert.True((await admin.NextAsync<MoveUserResponse>()).Success);
        var moved = await carol.NextAsync<UserUpdateNotification>(n => n.UpdateType == UserUpdateType.MovedChannel);
        // The notification names the target channel and the invoker, which here is the admin
        // client's nickname.
        Assert.Equal((side.Id, "admin"), (moved.NewChannelId, moved.InvokerName));

        // Poking needs no admin rights: bob, an ordinary user, reaches carol.
        await bob.SendAsync(new PokeRequest { TargetUserId = carol.UserId, Message = "hey" });
        var poke = await carol.NextAsync<PokeNotification>();
        Assert.Equal(("bob", "hey"), (poke.SenderName, poke.Message));

        await bob.SendAsync(new KickUserRequest { UserId = carol.UserId });
        Assert.Equal("permission_denied", (await bob.NextAsync<ErrorResponse>()).ErrorCode);
        await admin.SendAsync(new KickUserRequest { UserId = carol.UserId, Reason = "rude" });
        // The kicked client first receives a DisconnectRequest with the reason, then its socket is
        // closed. Only after that is the Kicked notification checked at bob.
        var disconnect = await carol.NextAsync<DisconnectRequest>();
        Assert.True(disconnect.IsKicked);
        Assert.Equal("rude", disconnect.Reason);
        Assert.True(await carol.WaitClosedAsync());
        var kicked = await bob.NextAsync<UserUpdateNotification>(n => n.UpdateType == UserUpdateType.Kicked);
        Assert.Equal((carol.UserId, "rude"), (kicked.User.Id, kicked.Reason));
    }

    [Fact]
    public async Task BanRefusesReconnectUntilUnbannedOrExpired()
    {
        await using var server = await TestServer.StartAsync();
        await using var admin = await server.ConnectAdminAsync();
        await using var carol = await server.ConnectAsync("carol");
        // Bob has no await using because he is disposed by hand after the ban, before the
        // reconnect attempts.
        var bob = await server.ConnectAsync("bob");

        // A non-admin may read the ban list, and it starts empty on a fresh server.
        await carol.SendAsync(new BanListRequest());
        Assert.Empty((await carol.NextAsync<BanListResponse>()).Bans);
        await carol.SendAsync(new BanUserRequest { UserId = bob.UserId });
        Assert.Equal("permission_denied", (await carol.NextAsync<ErrorResponse>()).ErrorCode);

        await admin.SendAsync(new BanUserRequest { UserId = bob.UserId, Reason = "spam" });
        Assert.True((await bob.NextAsync<DisconnectRequest>()).IsBanned);
        await carol.NextAsync<UserUpdateNotification>(n => n.UpdateType == UserUpdateType.Banned && n.User.Id == bob.UserId);
        await bob.DisposeAsync();
        // ConnectAsync derives the unique ID from the nickname, so a new 'bob' connection carries
        // bob's identity and meets the ban; the refusal arrives in the connect response.
        await using (var refused = await server.ConnectAsync("bob"))
        {
            Assert.Equal((false, "banned"), (refused.Connect.Success, refused.Connect.ErrorCode));
        }

        await admin.SendAsync(new BanListRequest());
        // A ban given without a duration is listed as Permanent.
        var ban = Assert.Single((await admin.NextAsync<BanListResponse>()).Bans);
        Assert.Equal(("bob", "spam", "Permanent"), (ban.Username, ban.Reason, ban.DurationDisplay));
        // A refused unban comes back as an UnbanResponse with Success false, not as an
        // ErrorResponse; a second unban of the same ID reports 'Ban not found'.
        await carol.SendAsync(new UnbanRequest { BanId = ban.Id });
        Assert.False((await carol.NextAsync<UnbanResponse>()).Success);
        await admin.SendAsync(new UnbanRequest { BanId = ban.Id });
        Assert.True((await admin.NextAsync<UnbanResponse>()).Success);
        await admin.SendAsync(new UnbanRequest { BanId = ban.Id });
        Assert.Equal("Ban not found", (await admin.NextAsync<UnbanResponse>()).ErrorMessage);
        await using (var back = await server.ConnectAsync("bob"))
        {
            Assert.True(back.Connect.Success);
        }

        // This is a timed ban of 2 seconds. The reconnect right after it is refused, and after the
        // 2.5-second wait carol connects again.
        await admin.SendAsync(new BanUserRequestExtended { UserId = carol.UserId, Seconds = 2 });
        // Waiting for carol's DisconnectRequest makes sure the ban is in force before the early
        // reconnect.
        await carol.NextAsync<DisconnectRequest>();
        await using (var early = await server.ConnectAsync("carol"))
        {
            Assert.False(early.Connect.Success);
        }
        await Task.Delay(2500);
        await using var later = await server.ConnectAsync("carol");
        Assert.True(later.Connect.Success);
    }
}
