namespace ZentaTec.Shared.Models;

/// <summary>
/// Represents a connected user/client on the server.
/// </summary>
public class User
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string Username { get; set; } = string.Empty;
    public string UniqueId { get; set; } = string.Empty; // Persistent unique ID
    public string? AvatarUrl { get; set; } // URL to avatar
    public byte[]? AvatarData { get; set; } // Custom avatar image data
    public UserStatus Status { get; set; } = UserStatus.Online;
    public string? CurrentChannelId { get; set; }
    public string? CurrentServerId { get; set; }
    public bool IsMuted { get; set; }
    public bool IsDeafened { get; set; }
    public bool IsSpeaking { get; set; }
    public bool IsServerMuted { get; set; } // Server-enforced mute
    public bool IsRecording { get; set; } // User is allowed to record audio
    public bool IsTalkPowerGranted { get; set; } // Has been granted talk power in moderated channel
    public string? StatusMessage { get; set; } // Custom status text (e.g., "In a meeting")
    public int Ping { get; set; } // Round-trip time in milliseconds
    /// <summary>
    /// Stored as 0-100, not a 0-1 fraction.
    /// </summary>
    public double PacketLoss { get; set; } // Packet loss percentage (0-100)
    public string? Country { get; set; } // Country code (e.g., "US", "DE")
    public string? Platform { get; set; } // Client platform (Windows, Android, iOS, etc.)
    public DateTime LastSeen { get; set; } = DateTime.UtcNow;
    public DateTime ConnectedAt { get; set; } = DateTime.UtcNow;
    
    // Groups
    public List<string> ServerGroupIds { get; set; } = new();
    public List<string> ChannelGroupIds { get; set; } = new();
    public Permission EffectivePermissions { get; set; } = Permission.None;
    
    // Client info
    public string ClientVersion { get; set; } = "1.0.0";
    public bool IsFoundingAdmin { get; set; }
    
    /// <summary>
    /// Gets user initials for avatar display.
    /// </summary>
    public string GetInitials()
    {
        if (string.IsNullOrEmpty(Username))
            return "??";
        
        // Splitting on spaces with empty entries removed means "  ann   lee " gives "AL", while a
        // single word like "bob" gives "BO".
        var parts = Username.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length >= 2)
            return $"{parts[0][0]}{parts[1][0]}".ToUpper();
        
        // A one-character name returns that character alone, uppercased.
        return Username.Length >= 2 
            ? Username[..2].ToUpper() 
            : Username.ToUpper();
    }
    
    /// <summary>
    /// Gets a color based on username (for avatars without images).
    /// </summary>
    public string GetAvatarColor()
    {
        // string.GetHashCode is randomized per process in .NET, so the same name can get a
        // different color after a restart or on another machine.
        var hash = Username.GetHashCode();
        var colors = new[]
        {
            "#3498db", "#9b59b6", "#e74c3c", "#2ecc71",
            "#f39c12", "#1abc9c", "#e91e63", "#00bcd4"
        };
        // Math.Abs throws OverflowException when hash is int.MinValue; otherwise the index is
        // always 0 to 7.
        return colors[Math.Abs(hash) % colors.Length];
    }
}

/// <summary>
/// Represents a client connection with additional metadata.
/// </summary>
public class UserConnection
{
    public string UserId { get; set; } = string.Empty;
    public string ConnectionId { get; set; } = Guid.NewGuid().ToString();
    public DateTime ConnectedAt { get; set; } = DateTime.UtcNow;
    public string IpAddress { get; set; } = string.Empty;
    public int VoicePort { get; set; }
}
