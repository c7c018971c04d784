/*
 * Runs the server's console command service against a live test server, feeding it scripted lines
 * in place of standard input and collecting what it prints. RunConsoleAsync swaps Console.In and
 * Console.Out, starts the service and waits for its loop to end. It restores both streams even on
 * failure. The tests then search the captured text and check the effects on connected clients.
 */
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;
using ZentaTec.Server;
using ZentaTec.Shared.Protocol;

namespace ZentaTec.Tests;

/// <summary>
/// C1 to C8: the operator prompt, driven with its input and output redirected.
/// </summary>
public class ConsoleTests
{
    /// <summary>
    /// Runs the command loop over the given lines; it must end by itself at the end of input.
    /// </summary>
    private static async Task<string> RunConsoleAsync(TestServer server, params string[] lines)
    {
        // Console streams are process-wide, so the old ones are kept and put back in finally.
        var (oldIn, oldOut) = (Console.In, Console.Out);
        var output = new StringWriter();
        Console.SetIn(new StringReader(string.Join("\n", lines)));
        // The synchronized wrapper keeps writes from more than one thread from mixing inside a
        // single call.
        Console.SetOut(TextWriter.Synchronized(output));
        try
        {
            var service = new ConsoleCommandService(server.Server, NullLogger<ConsoleCommandService>.Instance);
            await service.StartAsync(CancellationToken.None);
            // ExecuteTask is the running loop; the 20-second limit turns a loop that does not stop
            // at end of input into a failure.
            await service.ExecuteTask!.WaitAsync(TimeSpan.FromSeconds(20));
        }
        finally
        {
            Console.SetIn(oldIn);
            Console.SetOut(oldOut);
        }
        return output.ToString();
    }

    [Fact]
    public async Task EmptyServerSaysThereAreNoKeysOrClients()
    {
        await using var server = await TestServer.StartAsync();
        // The empty line must not end the loop, since clients is still answered after it.
        var output = await RunConsoleAsync(server, "listkeys", "", "clients");
        Assert.Contains("No active permission keys.", output);
        Assert.Contains("No clients connected.", output);

        // End of input ended the loop, and the server still answers.
        await using var late = await server.ConnectAsync("late");
        Assert.True(late.Connect.Success);
    }

    /// <summary>
    /// One key exists before the run and sudogen adds a second, so listkeys shows 2. Revoking the
    /// old key leaves 1 for status, and kicking bob leaves 1 of 32 clients. REVOKEKEY without an
    /// argument prints usage, so commands match in any case.
    /// </summary>
    [Fact]
    public async Task CommandsManageKeysClientsAndStatus()
    {
        await using var server = await TestServer.StartAsync();
        await using var bob = await server.ConnectAsync("bob");
        await using var carol = await server.ConnectAsync("carol");
        var oldKey = server.Server.GeneratePermissionKey();

        var output = await RunConsoleAsync(server, "help", "sudogen", "listkeys", $"revokekey {oldKey}",
            "revokekey NOPE-NOPE", "REVOKEKEY", "users", "kick bob too loud", "kick nobody",
            "broadcast hello  all", "status", "dance");

        Assert.Contains("Available commands:", output);
        Assert.Contains("Active permission keys (2):", output);
        Assert.Contains($"Key '{oldKey}' has been revoked.", output);
        Assert.Contains("Key 'NOPE-NOPE' not found.", output);
        Assert.Contains("Usage: revokekey <key>", output);
        Assert.Contains("Connected clients (2):", output);
        Assert.Contains($"bob (ID: {bob.UserId}, IP: 127.0.0.1)", output);
        Assert.Contains("User 'bob' has been kicked.", output);
        Assert.Contains("User 'nobody' not found.", output);
        Assert.Contains("Message broadcast to all users.", output);
        Assert.Contains("Name: ZentaTec Server", output);
        Assert.Contains("Clients: 1/32", output);
        Assert.Contains("Active Keys: 1", output);
        Assert.Contains("Unknown command: dance. Type 'help' for available commands.", output);

        var kicked = await bob.NextAsync<ErrorResponse>();
        Assert.Equal("kicked", kicked.ErrorCode);
        Assert.Contains("too loud", kicked.ErrorMessage);
        // The kicked client gets an ErrorResponse with the reason, and its socket is closed
        // afterwards.
        Assert.True(await bob.WaitClosedAsync());

        var broadcast = await carol.NextAsync<ChatMessagePacket>();
        Assert.True(broadcast.IsSystem);
        // The two spaces in the command come out as one, so the words are split and joined again.
        Assert.Equal("hello all", broadcast.Content);

        // The printed key is one-time: it makes carol a Server Admin once.
        var key = Regex.Match(output, @"Key: (\S+)").Groups[1].Value;
        await carol.SendAsync(new TokenUseRequest { Token = key });
        Assert.True((await carol.NextAsync<TokenUseResponse>()).Success);
        await carol.SendAsync(new TokenUseRequest { Token = key });
        Assert.False((await carol.NextAsync<TokenUseResponse>()).Success);
    }
}
