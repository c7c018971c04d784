namespace ZentaTec.Shared.Models;

/// <summary>
/// Presence status of a user.
/// </summary>
public enum UserStatus
{
    /// <summary>
    /// Values are positional; reordering changes what stored or transmitted numbers mean.
    /// </summary>
    Online,
    Away,
    DoNotDisturb,
    Invisible,
    Offline
}
