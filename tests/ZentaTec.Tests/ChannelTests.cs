/*
 * Tests joining and managing channels through connected test clients. It checks direct replies,
 * the notifications other users get and, in the second test, what is loaded again after a server
 * restart. Channel ids come from each CreateChannelResponse, and "default" is the lobby every
 * client starts in.
 */
using Xunit;
using ZentaTec.Shared.Models;
using ZentaTec.Shared.Protocol;

namespace ZentaTec.Tests;

/// <summary>
/// P3, P4 and P12: joining and leaving channels, and creating, editing and deleting them.
/// </summary>
public class ChannelTests
{
    /// <summary>
    /// The reply for a channel created with a password and MaxUsers 1 hides the password. Naming
    /// that channel as DefaultChannel on connect still places carol in default. A wrong password
    /// and a full channel fail in JoinChannelResponse, while an unknown id fails as an
    /// ErrorResponse.
    /// </summary>
    [Fact]
    public async Task JoinChecksPasswordCapacityAndExistenceAndLeaveIsAnnounced()
    {
        await using var server = await TestServer.StartAsync();
        await using var alice = await server.ConnectAsync("alice");
        await using var bob = await server.ConnectAsync("bob");

        await alice.SendAsync(new CreateChannelRequest { Name = "Secret", Password = "pw", MaxUsers = 1 });
        var secret = (await alice.NextAsync<CreateChannelResponse>()).Channel!;
        Assert.True(secret.IsPasswordProtected);
        Assert.Null(secret.Password);
        // carol connects with a raw ConnectRequest so that she can set DefaultChannel.
        await using var carol = await TestClient.OpenAsync(server.Config.Port);
        await carol.SendAsync(new ConnectRequest { Nickname = "carol", UniqueId = "carol-id", DefaultChannel = secret.Id });
        Assert.Equal("default", (await carol.NextAsync<ConnectResponse>()).ServerInfo!.ConnectedUsers.Single(u => u.Username == "carol").CurrentChannelId);

        await alice.SendAsync(new JoinChannelRequest { ChannelId = secret.Id, Password = "wrong" });
        Assert.Equal("Invalid channel password", (await alice.NextAsync<JoinChannelResponse>()).ErrorMessage);

        await alice.SendAsync(new JoinChannelRequest { ChannelId = secret.Id, Password = "pw" });
        var joined = await alice.NextAsync<JoinChannelResponse>();
        Assert.True(joined.Success);
        Assert.Contains(joined.UsersInChannel!, u => u.Id == alice.UserId);
        var seen = await bob.NextAsync<UserUpdateNotification>(n => n.UpdateType == UserUpdateType.JoinedChannel && n.User.Id == alice.UserId);
        Assert.Equal(("default", secret.Id), (seen.PreviousChannelId, seen.NewChannelId));

        // alice already fills the one-user channel, so even the right password fails.
        await bob.SendAsync(new JoinChannelRequest { ChannelId = secret.Id, Password = "pw" });
        Assert.Equal("Channel is full", (await bob.NextAsync<JoinChannelResponse>()).ErrorMessage);

        await bob.SendAsync(new JoinChannelRequest { ChannelId = "nowhere" });
        var missing = await bob.NextAsync<ErrorResponse>();
        Assert.Equal(ErrorCodes.ChannelNotFound, missing.ErrorCode);

        await alice.SendAsync(new LeaveChannelRequest { ChannelId = secret.Id });
        var left = await bob.NextAsync<UserUpdateNotification>(n => n.UpdateType == UserUpdateType.LeftChannel);
        // After leaving, the user is in no channel rather than back in default.
        Assert.Null(left.User.CurrentChannelId);
    }

    /// <summary>
    /// Builds a parent channel with two sub-channels and edits the parent. bob may not delete, the
    /// default channel cannot be deleted, and an occupied channel needs Force. A forced delete
    /// moves its users to default. After a restart the tree, the edits and the sub-channel's
    /// password are all loaded again.
    /// </summary>
    [Fact]
    public async Task ChannelsAreEditedDeletedAndSurviveARestart()
    {
        await using var server = await TestServer.StartAsync();
        // These connections close at the end of the block, before the restart.
        await using (var admin = await server.ConnectAdminAsync())
        await using (var bob = await server.ConnectAsync("bob"))
        {
            await admin.SendAsync(new CreateChannelRequest { Name = "Games" });
            var games = (await admin.NextAsync<CreateChannelResponse>()).Channel!;
            await admin.SendAsync(new CreateChannelRequest { Name = "Vault", ParentId = games.Id, Password = "key" });
            var vault = (await admin.NextAsync<CreateChannelResponse>()).Channel!;
            await admin.SendAsync(new CreateChannelRequest { Name = "Room", ParentId = games.Id });
            var room = (await admin.NextAsync<CreateChannelResponse>()).Channel!;
            Assert.Equal(games.Id, vault.ParentId);

            await admin.SendAsync(new EditChannelRequest { ChannelId = games.Id, Topic = "tonight", Codec = ChannelCodec.OpusMusic, CodecQuality = 9 });
            var edited = await bob.NextAsync<ChannelUpdateNotification>(n => n.UpdateType == ChannelUpdateType.Modified);
            Assert.Equal("tonight", edited.Channel.Topic);

            await bob.SendAsync(new DeleteChannelRequest { ChannelId = games.Id });
            Assert.Equal("permission_denied", (await bob.NextAsync<ErrorResponse>()).ErrorCode);
            await admin.SendAsync(new DeleteChannelRequest { ChannelId = "default" });
            Assert.Equal("cannot_delete_default", (await admin.NextAsync<ErrorResponse>()).ErrorCode);

            await bob.SendAsync(new JoinChannelRequest { ChannelId = room.Id });
            Assert.True((await bob.NextAsync<JoinChannelResponse>()).Success);
            await admin.SendAsync(new DeleteChannelRequest { ChannelId = room.Id });
            // bob is inside Room, so a plain delete is refused.
            Assert.Equal("channel_not_empty", (await admin.NextAsync<ErrorResponse>()).ErrorCode);
            await admin.SendAsync(new DeleteChannelRequest { ChannelId = room.Id, Force = true });
            await admin.NextAsync<ChannelUpdateNotification>(n => n.UpdateType == ChannelUpdateType.Deleted && n.Channel.Id == room.Id);

            // A fresh connection's snapshot shows where bob ended up after the forced delete.
            await using var carol = await server.ConnectAsync("carol");
            var lobby = carol.Connect.ServerInfo!.GetChannelById("default")!;
            Assert.Contains(lobby.Users, u => u.Id == bob.Connect.UserId && u.CurrentChannelId == "default");
        }

        await server.RestartAsync();
        await using var dave = await server.ConnectAsync("dave");
        var reloaded = dave.Connect.ServerInfo!.Channels.Single(c => c.Name == "Games");
        Assert.Equal(("tonight", ChannelCodec.OpusMusic, 9), (reloaded.Topic, reloaded.Codec, reloaded.CodecQuality));
        var reloadedVault = Assert.Single(reloaded.SubChannels);
        Assert.Equal("Vault", reloadedVault.Name);
        // The password survives the restart, so joining with it works.
        await dave.SendAsync(new JoinChannelRequest { ChannelId = reloadedVault.Id, Password = "key" });
        Assert.True((await dave.NextAsync<JoinChannelResponse>()).Success);
    }
}
