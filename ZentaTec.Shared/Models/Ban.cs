namespace ZentaTec.Shared.Models;

/// <summary>
/// Represents a ban on user, IP, or unique ID.
/// </summary>
public class Ban
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string Reason { get; set; } = string.Empty;
    public string BannedBy { get; set; } = string.Empty; // Username of admin
    public DateTime BannedAt { get; set; } = DateTime.UtcNow;
    public DateTime? ExpiresAt { get; set; } // Null = permanent
    
    // What is banned
    public string? UniqueId { get; set; }
    public string? IpAddress { get; set; }
    public string? Username { get; set; }
    
    /// <summary>
    /// Only a null ExpiresAt counts as permanent; a past expiry still reads as not permanent, so
    /// callers must compare ExpiresAt to the current UTC time themselves.
    /// </summary>
    public bool IsPermanent => ExpiresAt == null;
}
