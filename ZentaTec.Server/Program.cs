/*
 * Builds a generic host that registers the server configuration, the helper services and one
 * VoipServer as singletons, then runs two hosted services that share that same VoipServer
 * instance. ServerHostedService starts the server on the configured port when the host starts and
 * stops it on shutdown. ConsoleCommandService reads operator commands from standard input and
 * turns each one into a call on the running server, such as listing clients, kicking a user or
 * managing admin keys. The host runs until it is shut down or an exit command ends the process.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using ZentaTec.Server.Services;

namespace ZentaTec.Server;

class Program
{
    static async Task Main(string[] args)
    {
        Console.WriteLine(@"
 __      __                __      ______  _____ _____  
 \ \    / /                \ \    / / __ \|_   _|  __ \ 
  \ \  / /   _ _ __ _____  _\ \  / / |  | | | | | |__) |
   \ \/ / | | | '__/ _ \ \/ /\ \/ /| |  | | | | |  ___/ 
    \  /| |_| | | |  __/>  <  \  / | |__| |_| |_| |     
     \/  \__, |_|  \___/_/\_\  \/   \____/|_____|_|     
          __/ |                                         
         |___/     Server v1.0.0                       
");

        // CreateDefaultBuilder receives the command-line args, so they are available to the host's
        // configuration. Build() runs the ConfigureServices and ConfigureLogging callbacks before
        // RunAsync starts anything.
        var host = Host.CreateDefaultBuilder(args)
            .ConfigureServices((context, services) =>
            {
                // Load() runs once, while the service collection is being built, and that single
                // instance is handed to every consumer. Changes to the config source after startup
                // are not picked up.
                services.AddSingleton(ServerConfig.Load());
                services.AddSingleton<ServerDataService>();
                services.AddSingleton<PermissionService>();
                services.AddSingleton<ChannelService>();
                services.AddSingleton<UserService>();
                // As a singleton, the VoipServer that ServerHostedService starts is the same
                // object that ConsoleCommandService queries and commands.
                services.AddSingleton<VoipServer>();
                // Hosted services start in registration order, so the server's start is requested
                // before the console loop begins.
                services.AddHostedService<ServerHostedService>();
                services.AddHostedService<ConsoleCommandService>();
            })
            .ConfigureLogging(logging =>
            {
                logging.AddConsole();
                // Debug and Trace messages are filtered out, and Information and above are shown.
                logging.SetMinimumLevel(LogLevel.Information);
            })
            .Build();

        // Returns only after the host has shut down, for example after Ctrl+C, with each hosted
        // service's StopAsync called on the way out.
        await host.RunAsync();
    }
}

/// <summary>
/// Ties the VoipServer's lifetime to the host's: StartAsync opens it on the configured port and
/// StopAsync closes it.
/// </summary>
public class ServerHostedService : IHostedService
{
    private readonly VoipServer _server;
    private readonly ServerConfig _config;
    private readonly ILogger<ServerHostedService> _logger;

    public ServerHostedService(VoipServer server, ServerConfig config, ILogger<ServerHostedService> logger)
    {
        _server = server;
        _config = config;
        _logger = logger;
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation("Starting ZentaTec Server on port {Port}...", _config.Port);
        // The host's startup token is passed through, so a startup that is aborted can cancel the
        // server's start.
        await _server.StartAsync(_config.Port, cancellationToken);
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation("Stopping ZentaTec Server...");
        // The shutdown token is not forwarded, so the time this stop takes is decided by
        // VoipServer.StopAsync alone.
        await _server.StopAsync();
    }
}

/// <summary>
/// Interactive operator console. It runs for the host's lifetime, reading one command per line and
/// dispatching it to the shared VoipServer.
/// </summary>
public class ConsoleCommandService : BackgroundService
{
    private readonly VoipServer _server;
    private readonly ILogger<ConsoleCommandService> _logger;

    public ConsoleCommandService(VoipServer server, ILogger<ConsoleCommandService> logger)
    {
        _server = server;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // The one-second wait lets startup log lines print before the prompt appears. It sits
        // outside the try, so a shutdown during this second ends ExecuteAsync with an
        // OperationCanceledException instead of reaching the loop's catch.
        await Task.Delay(1000, stoppingToken);
        
        Console.WriteLine();
        Console.WriteLine("Type 'help' for available commands.");
        Console.WriteLine();

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                Console.Write("> ");
                // ReadLine runs on a pool thread so the blocking read does not hold the host. The
                // token only stops the read from starting, and a read already waiting is not
                // interrupted.
                var input = await Task.Run(() => Console.ReadLine(), stoppingToken);
                
                // ReadLine returns null at end of input, which ends the command loop; the server
                // keeps running. Blank lines just reprompt.
                if (input == null)
                    break;
                if (string.IsNullOrWhiteSpace(input))
                    continue;

                // Runs of spaces collapse, so "kick  bob  spam now" gives
                // ["kick","bob","spam","now"]. parts[0] always exists because blank input was
                // skipped above.
                var parts = input.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                // Only the command word is lowercased, so "HELP" works while usernames and
                // messages keep their case.
                var command = parts[0].ToLower();
                var args = parts.Length > 1 ? parts[1..] : Array.Empty<string>();

                switch (command)
                {
                    case "help":
                        PrintHelp();
                        break;
                    case "sudogen":
                        GenerateSudoKey();
                        break;
                    case "listkeys":
                        ListKeys();
                        break;
                    case "revokekey":
                        if (args.Length > 0)
                            RevokeKey(args[0]);
                        else
                            Console.WriteLine("Usage: revokekey <key>");
                        break;
                    case "clients":
                    case "users":
                        ListClients();
                        break;
                    case "kick":
                        if (args.Length > 0)
                            await KickUser(args[0], args.Length > 1 ? string.Join(" ", args[1..]) : null);
                        else
                            Console.WriteLine("Usage: kick <username> [reason]");
                        break;
                    case "broadcast":
                        if (args.Length > 0)
                            await Broadcast(string.Join(" ", args));
                        else
                            Console.WriteLine("Usage: broadcast <message>");
                        break;
                    case "status":
                        ShowStatus();
                        break;
                    case "exit":
                    case "quit":
                    case "stop":
                        Console.WriteLine("Shutting down server...");
                        // Ends the process at once with exit code 0. The break below is never
                        // reached.
                        Environment.Exit(0);
                        break;
                    default:
                        Console.WriteLine($"Unknown command: {command}. Type 'help' for available commands.");
                        break;
                }
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error processing command");
            }
        }
    }

    private void PrintHelp()
    {
        Console.WriteLine();
        Console.WriteLine("Available commands:");
        Console.WriteLine("  sudogen              - Generate a one-time admin permission key");
        Console.WriteLine("  listkeys             - List all active permission keys");
        Console.WriteLine("  revokekey <key>      - Revoke a permission key");
        Console.WriteLine("  clients/users        - List connected clients");
        Console.WriteLine("  kick <user> [reason] - Kick a user from the server");
        Console.WriteLine("  broadcast <message>  - Send a message to all users");
        Console.WriteLine("  status               - Show server status");
        Console.WriteLine("  exit/quit/stop       - Stop the server");
        Console.WriteLine();
    }

    private void GenerateSudoKey()
    {
        // The key comes from the server and goes into its active key list, which listkeys and
        // revokekey read.
        var key = _server.GeneratePermissionKey();
        Console.WriteLine();
        Console.WriteLine("╔══════════════════════════════════════════════════════════════╗");
        Console.WriteLine("║           ADMIN PERMISSION KEY GENERATED                     ║");
        Console.WriteLine("╠══════════════════════════════════════════════════════════════╣");
        // The key is left-aligned and padded to 54 characters so the right border lines up, for
        // example a 32-character key gets 22 trailing spaces.
        Console.WriteLine($"║  Key: {key,-54} ║");
        Console.WriteLine("╠══════════════════════════════════════════════════════════════╣");
        Console.WriteLine("║  This key grants FULL ADMIN permissions.                     ║");
        Console.WriteLine("║  It can only be used ONCE.                                   ║");
        Console.WriteLine("║  Share it securely with the intended user.                   ║");
        Console.WriteLine("╚══════════════════════════════════════════════════════════════╝");
        Console.WriteLine();
    }

    private void ListKeys()
    {
        var keys = _server.GetActivePermissionKeys();
        Console.WriteLine();
        if (keys.Count == 0)
        {
            Console.WriteLine("No active permission keys.");
        }
        else
        {
            Console.WriteLine($"Active permission keys ({keys.Count}):");
            foreach (var key in keys)
            {
                Console.WriteLine($"  - {key}");
            }
        }
        Console.WriteLine();
    }

    private void RevokeKey(string key)
    {
        // The server's boolean result picks the message, and false is reported as "not found".
        if (_server.RevokePermissionKey(key))
            Console.WriteLine($"Key '{key}' has been revoked.");
        else
            Console.WriteLine($"Key '{key}' not found.");
    }

    private void ListClients()
    {
        var clients = _server.GetConnectedClients();
        Console.WriteLine();
        if (clients.Count == 0)
        {
            Console.WriteLine("No clients connected.");
        }
        else
        {
            Console.WriteLine($"Connected clients ({clients.Count}):");
            foreach (var client in clients)
            {
                Console.WriteLine($"  - {client.Username} (ID: {client.Id}, IP: {client.IpAddress})");
            }
        }
        Console.WriteLine();
    }

    private async Task KickUser(string username, string? reason)
    {
        // The server looks the user up by name and returns false when no match is found. A missing
        // reason becomes "Kicked by server admin".
        var success = await _server.KickUserByName(username, reason ?? "Kicked by server admin");
        if (success)
            Console.WriteLine($"User '{username}' has been kicked.");
        else
            Console.WriteLine($"User '{username}' not found.");
    }

    private async Task Broadcast(string message)
    {
        await _server.BroadcastServerMessage(message);
        // Printed once the broadcast call completes, without a count of recipients.
        Console.WriteLine("Message broadcast to all users.");
    }

    private void ShowStatus()
    {
        var status = _server.GetServerStatus();
        Console.WriteLine();
        Console.WriteLine("Server Status:");
        Console.WriteLine($"  Name: {status.Name}");
        Console.WriteLine($"  Clients: {status.ClientCount}/{status.MaxClients}");
        Console.WriteLine($"  Uptime: {status.Uptime}");
        Console.WriteLine($"  Active Keys: {status.ActiveKeys}");
        Console.WriteLine();
    }
}
