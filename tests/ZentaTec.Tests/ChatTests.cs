/*
 * Checks chat routing and chat history end to end. One client sends a ChatMessagePacket and the
 * others look for it; TryNextAsync returning null shows that a client got nothing. History is read
 * with ChatHistoryRequest. In the second test it is read again after a restart, from the encrypted
 * ServerChatData.VVOIP file.
 */
using Xunit;
using ZentaTec.Shared.Models;
using ZentaTec.Shared.Protocol;

namespace ZentaTec.Tests;

/// <summary>
/// P5, P6 and D2: chat to a channel and in private, and the kept, encrypted chat history.
/// </summary>
public class ChatTests
{
    /// <summary>
    /// The server fills in the sender's name and id, ignoring the forged name. A channel message
    /// goes to the sender's current channel even if the packet names another. Only a user inside a
    /// channel may read its history. A private message reaches only its target and comes back to
    /// its sender.
    /// </summary>
    [Fact]
    public async Task ChatGoesToTheChannelOrPrivatelyAndNeedsSendMessages()
    {
        await using var server = await TestServer.StartAsync();
        await using var admin = await server.ConnectAdminAsync();
        await using var alice = await server.ConnectAsync("alice");
        await using var bob = await server.ConnectAsync("bob");
        await using var dave = await server.ConnectAsync("dave");
        // dave moves to a password channel so that he is apart from the others in default.
        await dave.SendAsync(new CreateChannelRequest { Name = "Elsewhere", Password = "pw" });
        var elsewhere = (await dave.NextAsync<CreateChannelResponse>()).Channel!;
        await dave.SendAsync(new JoinChannelRequest { ChannelId = elsewhere.Id, Password = "pw" });
        await dave.NextAsync<JoinChannelResponse>();

        await alice.SendAsync(new ChatMessagePacket { Content = "hi all", Type = MessageType.Channel, SenderName = "forged" });
        var received = await bob.NextAsync<ChatMessagePacket>();
        Assert.Equal(("hi all", "alice", alice.UserId), (received.Content, received.SenderName, received.SenderId));
        Assert.Null(await dave.TryNextAsync<ChatMessagePacket>());
        // The packet names dave's channel, yet the message arrives tagged "default", alice's own
        // channel.
        await alice.SendAsync(new ChatMessagePacket { Content = "misaddressed", Type = MessageType.Channel, ChannelId = elsewhere.Id });
        Assert.Equal("default", (await bob.NextAsync<ChatMessagePacket>(m => m.Content == "misaddressed")).ChannelId);
        await dave.SendAsync(new ChatHistoryRequest { ChannelId = elsewhere.Id });
        Assert.Empty((await dave.NextAsync<ChatHistoryResponse>()).Messages);
        await bob.SendAsync(new ChatHistoryRequest { ChannelId = elsewhere.Id });
        Assert.Equal("permission_denied", (await bob.NextAsync<ErrorResponse>()).ErrorCode);

        await alice.SendAsync(new ChatMessagePacket { Content = "psst", Type = MessageType.Private, TargetUserId = dave.UserId });
        Assert.Equal("psst", (await dave.NextAsync<ChatMessagePacket>()).Content);
        // The sender gets its own private message back as well.
        Assert.Equal("psst", (await alice.NextAsync<ChatMessagePacket>(m => m.Content == "psst")).Content);
        Assert.Null(await bob.TryNextAsync<ChatMessagePacket>());

        // Without any group, bob has no SendMessages.
        await admin.SendAsync(new ServerGroupAssignRequest { UserId = bob.UserId, GroupId = "member", IsAssign = false });
        await bob.NextAsync<UserUpdateNotification>(n => n.UpdateType == UserUpdateType.GroupChanged);
        await bob.SendAsync(new ChatMessagePacket { Content = "let me", Type = MessageType.Channel });
        Assert.Equal("permission_denied", (await bob.NextAsync<ErrorResponse>()).ErrorCode);
    }

    /// <summary>
    /// Twelve messages are sent, each awaited before the next, so their order is fixed. Limit 3
    /// returns the newest three, oldest first. Before set to the first of those, with Limit 2,
    /// returns the two just earlier. An unknown channel gives an empty list.
    /// </summary>
    [Fact]
    public async Task HistoryIsLimitedFilteredInOrderAndSavedEncrypted()
    {
        await using var server = await TestServer.StartAsync();
        await using (var alice = await server.ConnectAsync("alice"))
        {
            for (var i = 1; i <= 12; i++)
            {
                await alice.SendAsync(new ChatMessagePacket { Content = $"m{i}", Type = MessageType.Channel });
                await alice.NextAsync<ChatMessagePacket>(m => m.Content == $"m{i}");
            }

            await alice.SendAsync(new ChatHistoryRequest { ChannelId = "default", Limit = 3 });
            var newest = await alice.NextAsync<ChatHistoryResponse>();
            Assert.Equal(new[] { "m10", "m11", "m12" }, newest.Messages.Select(m => m.Content));

            await alice.SendAsync(new ChatHistoryRequest { ChannelId = "default", Before = newest.Messages[0].Timestamp, Limit = 2 });
            Assert.Equal(new[] { "m8", "m9" }, (await alice.NextAsync<ChatHistoryResponse>()).Messages.Select(m => m.Content));

            await alice.SendAsync(new ChatHistoryRequest { ChannelId = "nowhere" });
            Assert.Empty((await alice.NextAsync<ChatHistoryResponse>()).Messages);
        }

        // The file on disk must not hold message text as plain UTF-8.
        var file = File.ReadAllBytes(Path.Combine(server.DataDirectory, "ServerChatData.VVOIP"));
        Assert.DoesNotContain("m10", System.Text.Encoding.UTF8.GetString(file));

        // Saved at the tenth message of the channel, loaded at the next start.
        await server.RestartAsync();
        await using var bob = await server.ConnectAsync("bob");
        await bob.SendAsync(new ChatHistoryRequest { ChannelId = "default" });
        var reloaded = await bob.NextAsync<ChatHistoryResponse>();
        // m11 and m12 came after the save and are lost with the restart.
        Assert.Equal(Enumerable.Range(1, 10).Select(i => $"m{i}"), reloaded.Messages.Select(m => m.Content));
        Assert.Equal("alice", reloaded.Messages[0].SenderName);
    }
}
