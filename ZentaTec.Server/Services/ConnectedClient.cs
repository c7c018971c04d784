/*
 * Plain data types for the server: per-connection client state, permission key records, a log
 * severity scale, and summary shapes for client lists and server status.
 */
using System.Net;
using System.Net.WebSockets;
using ZentaTec.Shared.Models;

namespace ZentaTec.Server.Services;

/// <summary>
/// Construction must set User and WebSocket in an object initializer because they are required;
/// other members start empty, zero or false.
/// </summary>
public class ConnectedClient
{
    public required User User { get; set; }
    public required WebSocket WebSocket { get; set; }
    public string IpAddress { get; set; } = string.Empty;
    /// <summary>
    /// Stays null until an endpoint is assigned.
    /// </summary>
    public IPEndPoint? VoiceEndpoint { get; set; }
    public string SessionToken { get; set; } = string.Empty;
    /// <summary>
    /// Taken in UTC when the object is created.
    /// </summary>
    public DateTime ConnectedAt { get; set; } = DateTime.UtcNow;
    public int FloodPoints { get; set; } = 0;
    public bool UsingTcpRelay { get; set; } = false;
}

public class PermissionKeyInfo
{
    public string Key { get; set; } = string.Empty;
    public Permission Permissions { get; set; }
    public DateTime CreatedAt { get; set; }
}

/// <summary>
/// Values rise with severity, from Debug at 0 to Error at 3.
/// </summary>
public enum ServerLogLevel { Debug = 0, Information = 1, Warning = 2, Error = 3 }

public class ClientInfo
{
    public string Id { get; set; } = string.Empty;
    public string Username { get; set; } = string.Empty;
    public string IpAddress { get; set; } = string.Empty;
}

public class ServerStatus
{
    public string Name { get; set; } = string.Empty;
    public int ClientCount { get; set; }
    public int MaxClients { get; set; }
    public string Uptime { get; set; } = string.Empty;
    public int ActiveKeys { get; set; }
}
