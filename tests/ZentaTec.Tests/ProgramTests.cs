/*
 * Starts the built server DLL as a child process through 'dotnet', with a server.yaml in its
 * working folder and XDG_CONFIG_HOME pointed at a temporary config folder. It then checks the
 * configured ports, the HTTP status page, the status command and a clean exit. Standard output is
 * collected into a shared StringBuilder that WaitForAsync polls, so any check on console text
 * depends on the asynchronous reader having caught up.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json;
using Xunit;
using ZentaTec.Server.Services;

namespace ZentaTec.Tests;

/// <summary>
/// The built server as a user starts it: server.yaml (D3), the HTTP status page (H1), and the
/// prompt's exit command (C9), with the data folder and working folder in a temporary folder.
/// </summary>
public class ProgramTests
{
    [Fact]
    public async Task ServerYamlPortsTakeEffectAndExitEndsTheProcess()
    {
        var root = Directory.CreateTempSubdirectory("zentatec-").FullName;
        Directory.CreateDirectory(Path.Combine(root, "config"));
        // Loading a missing server.yaml writes a file of defaults, port 9987 among them. That file
        // is then overwritten with free ports and a client limit of 5.
        var defaults = ServerConfig.Load(Path.Combine(root, "server.yaml"));
        Assert.Contains("port: 9987", File.ReadAllText(Path.Combine(root, "server.yaml")));
        defaults.Port = TestServer.FreeTcpPort();
        defaults.VoicePort = TestServer.FreeUdpPort();
        defaults.MaxClients = 5;
        defaults.Save(Path.Combine(root, "server.yaml"));

        var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "ZentaTec.Server.dll"))
        {
            WorkingDirectory = root,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        // Only the child process gets this variable, so the test's own environment stays as it is.
        start.Environment["XDG_CONFIG_HOME"] = Path.Combine(root, "config");
        using var process = Process.Start(start)!;
        var output = new System.Text.StringBuilder();
        process.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        process.BeginOutputReadLine();
        // Standard error is read only to drain its pipe; its text is not kept.
        process.BeginErrorReadLine();
        try
        {
            // The 'Type 'help'' line appears once the prompt is ready, which is when the HTTP port
            // is expected to answer.
            await WaitForAsync(() => output.ToString().Contains("Type 'help'"));
            using var http = new HttpClient();
            var status = await http.GetFromJsonAsync<JsonElement>($"http://127.0.0.1:{defaults.Port}/");
            Assert.Equal("ZentaTec Server", status.GetProperty("ServerName").GetString());
            Assert.True(File.Exists(Path.Combine(root, "config", "ZentaTecServer", "ServerData.yaml")));

            await process.StandardInput.WriteLineAsync("status");
            await process.StandardInput.WriteLineAsync("exit");
            await process.StandardInput.FlushAsync();
            Assert.True(process.WaitForExit(15000));
            // The parameterless WaitForExit also waits until the redirected output has been fully
            // read, so 'Clients: 0/5' and the shutdown line are in the buffer before the asserts.
            process.WaitForExit();
            Assert.Equal(0, process.ExitCode);
            Assert.Contains("Clients: 0/5", output.ToString());
            Assert.Contains("Shutting down server...", output.ToString());
        }
        finally
        {
            // Kills the whole process tree if an assertion failed before the process exited.
            if (!process.HasExited) process.Kill(true);
            Directory.Delete(root, true);
        }
    }

    /// <summary>
    /// Polls the condition every 100 ms and throws TimeoutException once timeoutMs has passed (30 s
    /// by default).
    /// </summary>
    private static async Task WaitForAsync(Func<bool> condition, int timeoutMs = 30000)
    {
        var sw = Stopwatch.StartNew();
        while (!condition())
        {
            if (sw.ElapsedMilliseconds > timeoutMs) throw new TimeoutException();
            await Task.Delay(100);
        }
    }
}
