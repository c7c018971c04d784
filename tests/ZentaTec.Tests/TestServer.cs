/*
 * Gives each test a real VoipServer on free loopback ports, with its data under a temporary root,
 * plus TestClient WebSocket connections that queue every decoded message for later waits. The
 * server is built by hand from the same services the host uses. XDG_CONFIG_HOME is set
 * process-wide so the data service writes under Root/config/ZentaTecServer, which is why parallel
 * test runs are switched off for the assembly. RestartAsync rebuilds the services on that folder
 * to test reloading. Clients send with SendAsync and read with NextAsync or TryNextAsync, which
 * consume one queue in arrival order.
 */
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Threading.Channels;
using Microsoft.Extensions.Logging.Abstractions;
using ZentaTec.Server.Services;
using Xunit;
using ZentaTec.Shared.Protocol;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace ZentaTec.Tests;

/// <summary>
/// A real VoipServer on loopback ports of its own, built from its services as the host builds it,
/// with the data folder in a temporary folder (the application-data folder follows XDG_CONFIG_HOME).
/// </summary>
public sealed class TestServer : IAsyncDisposable
{
    public string Root { get; }
    public ServerConfig Config { get; }
    public ServerDataService Data { get; private set; } = null!;
    public VoipServer Server { get; private set; } = null!;
    /// <summary>
    /// This is where the data service puts its files once XDG_CONFIG_HOME points at Root/config.
    /// </summary>
    public string DataDirectory => Path.Combine(Root, "config", "ZentaTecServer");

    private TestServer(string root, ServerConfig config)
    {
        Root = root;
        Config = config;
    }

    /// <summary>
    /// A root may be passed in so files can be placed in it before the first start. The configure
    /// callback runs after the free ports are chosen and before the server is built.
    /// </summary>
    public static async Task<TestServer> StartAsync(Action<ServerConfig>? configure = null, string? root = null)
    {
        root ??= Directory.CreateTempSubdirectory("zentatec-").FullName;
        var config = new ServerConfig { Port = FreeTcpPort(), VoicePort = FreeUdpPort() };
        configure?.Invoke(config);
        var server = new TestServer(root, config);
        await server.StartServerAsync();
        return server;
    }

    private async Task StartServerAsync()
    {
        Directory.CreateDirectory(Path.Combine(Root, "config"));
        // The variable is set before the services are built and started, and again on every
        // restart, because another TestServer may have changed it since.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
        // A new ServerDataService on every start means a restart reads back whatever was saved in
        // the data folder.
        Data = new ServerDataService(NullLogger<ServerDataService>.Instance);
        Server = new VoipServer(NullLogger<VoipServer>.Instance, Config, Data,
            new PermissionService(), new ChannelService(), new UserService());
        await Server.StartAsync(Config.Port, CancellationToken.None);
    }

    /// <summary>Stops the server and starts a new one on the same data folder and ports.</summary>
    public async Task RestartAsync()
    {
        // Config is reused, so the restarted server listens on the same ports.
        await Server.StopAsync();
        await StartServerAsync();
    }

    public async Task<TestClient> ConnectAsync(string nickname, string? uniqueId = null, string? password = null)
    {
        var client = await TestClient.OpenAsync(Config.Port);
        // The unique ID defaults to the nickname plus '-id', so reconnecting with the same
        // nickname counts as the same user for bans and stored rights.
        await client.SendAsync(new ConnectRequest { Nickname = nickname, UniqueId = uniqueId ?? nickname + "-id", Password = password });
        // The ConnectResponse is stored even when it reports failure, and callers check Success or
        // ErrorCode.
        client.Connect = await client.NextAsync<ConnectResponse>();
        return client;
    }

    /// <summary>Connects a client and redeems a sudogen key, making it a Server Admin.</summary>
    public async Task<TestClient> ConnectAdminAsync(string nickname = "admin")
    {
        var admin = await ConnectAsync(nickname);
        // The key comes straight from the server object and is redeemed over the protocol, the
        // same way a user would redeem it.
        await admin.SendAsync(new TokenUseRequest { Token = Server.GeneratePermissionKey() });
        Assert.True((await admin.NextAsync<TokenUseResponse>()).Success);
        return admin;
    }

    public static int FreeTcpPort()
    {
        // Port 0 lets the operating system pick a free port, which is read back and then released
        // for the server to bind.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public static int FreeUdpPort()
    {
        // The socket is disposed on return, leaving the port free for the voice listener.
        using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)udp.Client.LocalEndPoint!).Port;
    }

    public async ValueTask DisposeAsync()
    {
        await Server.StopAsync();
        // An IOException while deleting the temporary folder is ignored, so cleanup does not fail
        // the test.
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}

/// <summary>
/// A WebSocket client of the control protocol that queues every message it receives.
/// </summary>
public sealed class TestClient : IAsyncDisposable
{
    private readonly ClientWebSocket _socket = new();
    /// <summary>
    /// The inbox is unbounded, so the read loop never waits for the test to consume messages.
    /// </summary>
    private readonly Channel<VoipMessage> _inbox = Channel.CreateUnbounded<VoipMessage>();
    public ConnectResponse Connect { get; set; } = null!;
    public string UserId => Connect.UserId!;
    public bool Closed { get; private set; }

    public static async Task<TestClient> OpenAsync(int port)
    {
        var client = new TestClient();
        await client._socket.ConnectAsync(new Uri($"ws://127.0.0.1:{port}/"), CancellationToken.None);
        // The read loop runs in the background for the life of the socket.
        _ = Task.Run(client.ReadLoop);
        return client;
    }

    private async Task ReadLoop()
    {
        var buffer = new byte[1 << 16];
        var text = new StringBuilder();
        try
        {
            while (_socket.State == WebSocketState.Open)
            {
                var result = await _socket.ReceiveAsync(buffer, CancellationToken.None);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    // A close from the server is answered so that the closing handshake completes.
                    await _socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
                    break;
                }
                text.Append(Encoding.UTF8.GetString(buffer, 0, result.Count));
                // Frames are appended until EndOfMessage, so a message split across frames is
                // decoded whole. Messages that Deserialize cannot read are dropped.
                if (!result.EndOfMessage) continue;
                var message = VoipMessage.Deserialize(text.ToString());
                text.Clear();
                if (message != null) _inbox.Writer.TryWrite(message);
            }
        }
        catch (Exception) { }
        // However the loop ends, Closed is set and the inbox is completed, so pending reads end at
        // once instead of waiting out their timeout.
        Closed = true;
        _inbox.Writer.TryComplete();
    }

    public Task SendAsync(VoipMessage message) =>
        _socket.SendAsync(Encoding.UTF8.GetBytes(message.Serialize()), WebSocketMessageType.Text, true, CancellationToken.None);

    /// <summary>Skips other messages until one of type T (matching the filter) arrives.</summary>
    public async Task<T> NextAsync<T>(Func<T, bool>? filter = null, int timeoutMs = 5000) where T : VoipMessage
    {
        // Unlike TryNextAsync, a missing message here raises a TimeoutException, with a longer
        // default of 5 seconds.
        return await TryNextAsync(filter, timeoutMs) ?? throw new TimeoutException($"No {typeof(T).Name} received");
    }

    public async Task<T?> TryNextAsync<T>(Func<T, bool>? filter = null, int timeoutMs = 500) where T : VoipMessage
    {
        // The timeout covers the whole wait, not each message.
        using var cts = new CancellationTokenSource(timeoutMs);
        try
        {
            while (true)
            {
                var message = await _inbox.Reader.ReadAsync(cts.Token);
                // Messages of other types, or ones that fail the filter, are discarded rather than
                // kept, so a later wait cannot see them.
                if (message is T match && (filter == null || filter(match)))
                    return match;
            }
        }
        catch (OperationCanceledException) { return null; }
        catch (ChannelClosedException) { return null; }
    }

    /// <summary>Waits until the server has closed the connection.</summary>
    public async Task<bool> WaitClosedAsync(int timeoutMs = 5000)
    {
        // The filter never matches, so this drains the queue until the inbox completes on close or
        // the time runs out.
        await TryNextAsync<VoipMessage>(_ => false, timeoutMs);
        return Closed;
    }

    public async ValueTask DisposeAsync()
    {
        // Errors while closing, such as on a socket the server has already closed, are ignored.
        try { await _socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None); }
        catch (Exception) { }
        _socket.Dispose();
    }
}
