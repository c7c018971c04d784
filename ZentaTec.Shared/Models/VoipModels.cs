/*
 * Defines the shared data model of a voice-chat program: status, group, channel and spacer enums,
 * a client identity, a channel tree, server and group records, and the client's settings classes.
 * Channels nest through their SubChannels lists, and Server searches and flattens that tree
 * recursively from its root Channels list. PermissionExtensions supplies bitwise helpers over the
 * Permission flags value, which ServerGroup, ChannelGroup and the channel classes store. The
 * models are plain mutable objects whose collections start empty rather than null, so callers can
 * add to them without creating them first.
 */
using System.Security.Cryptography;

namespace ZentaTec.Shared.Models;

/// <summary>
/// User status
/// </summary>
public enum UserStatus
{
    Online = 0,
    Away = 1,
    DND = 2,
    Invisible = 3,
    Offline = 4
}

/// <summary>
/// Gruppen-Typ
/// </summary>
public enum GroupType
{
    ServerGroup, // Server-Gruppe (z.B. Admin, Mod)
    ChannelGroup // Kanal-Gruppe (z.B. Channel Owner)
}

/// <summary>
/// Channel types
/// </summary>
public enum ChannelType
{
    Voice,
    Text,
    Category,
    Spacer
}

/// <summary>
/// Spacer alignment
/// </summary>
public enum SpacerAlignment
{
    Left,
    Center,
    Right
}

/// <summary>
/// Spacer visual type
/// </summary>
public enum SpacerType
{
    Line,       // ___
    DottedLine, // ···
    DashLine,   // ---
    Empty,      // (blank)
    Custom      // User-defined text
}

/// <summary>
/// Voice activation mode
/// </summary>
public enum VoiceActivationMode
{
    /// <summary>Voice Activity Detection - automatically detects speech</summary>
    VoiceActivity,
    
    /// <summary>Push to Talk - user holds a key to transmit</summary>
    PushToTalk,
    
    /// <summary>Continuous - always transmitting (may pick up background noise)</summary>
    Continuous
}

/// <summary>
/// Represents a user identity (client-side)
/// </summary>
public class Identity
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string Nickname { get; set; } = string.Empty;
    public string UniqueId { get; set; } = GenerateUniqueId();
    public bool IsDefault { get; set; }
    public int SecurityLevel { get; set; } = 8; // 0-100
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// Fills 20 bytes from the cryptographic random generator and Base64-encodes them, so every
    /// UniqueId is 28 characters long, including one trailing '=' of padding. Each new Identity
    /// gets a fresh value from this initializer.
    /// </summary>
    private static string GenerateUniqueId()
    {
        var bytes = new byte[20];
        RandomNumberGenerator.Fill(bytes);
        return Convert.ToBase64String(bytes);
    }
}

/// <summary>
/// Extensions for permission checking
/// </summary>
public static class PermissionExtensions
{
    /// <summary>
    /// True only when every bit of required is set; for example permissions 0b0111 and required
    /// 0b0101 gives 0b0101, so true. A required value of Permission.None always passes, because any
    /// value masked with zero equals zero.
    /// </summary>
    public static bool HasPermission(this Permission permissions, Permission required)
    {
        return (permissions & required) == required;
    }

    /// <summary>
    /// True when at least one requested bit is present, so a required value of Permission.None
    /// always returns false.
    /// </summary>
    public static bool HasAnyPermission(this Permission permissions, Permission required)
    {
        return (permissions & required) != Permission.None;
    }

    /// <summary>
    /// Permission is a value type, so this returns a new set and leaves the receiver unchanged; the
    /// caller must assign the result back.
    /// </summary>
    public static Permission AddPermission(this Permission permissions, Permission toAdd)
    {
        return permissions | toAdd;
    }

    /// <summary>
    /// Clears only the given bits: 0b0111 with toRemove 0b0010 gives 0b0101. Bits in toRemove that
    /// were never set have no effect.
    /// </summary>
    public static Permission RemovePermission(this Permission permissions, Permission toRemove)
    {
        return permissions & ~toRemove;
    }

    /// <summary>
    /// Gets a human-readable display name for a permission
    /// </summary>
    public static string GetDisplayName(this Permission permission)
    {
        // Permissions without a mapped name, including combined values, fall back to the enum's
        // ToString text.
        return permission switch
        {
            Permission.Connect => "Connect to Server",
            Permission.ViewChannel => "View Channels",
            Permission.JoinChannel => "Join Channels",
            Permission.Talk => "Use Voice",
            Permission.SendMessages => "Send Messages",
            Permission.KickUser => "Kick Users",
            Permission.BanUser => "Ban Users",
            Permission.MoveUser => "Move Users",
            Permission.MuteUser => "Mute Users",
            Permission.CreateChannel => "Create Channels",
            Permission.DeleteChannel => "Delete Channels",
            Permission.EditChannel => "Edit Channels",
            Permission.ServerAdmin => "Server Administrator",
            _ => permission.ToString()
        };
    }

    /// <summary>
    /// Gets all individual permission flags from a permission set
    /// </summary>
    public static IEnumerable<Permission> GetIndividualPermissions(this Permission permissions)
    {
        // Walks every declared Permission value and keeps those that are granted and have exactly
        // one bit set. Combined enum members are skipped even when all their bits are present, so
        // only atomic flags are yielded, in the order Enum.GetValues returns them.
        foreach (Permission p in Enum.GetValues<Permission>())
        {
            if (p != Permission.None && permissions.HasPermission(p) && IsSingleFlag(p))
            {
                yield return p;
            }
        }
    }

    private static bool IsSingleFlag(Permission p)
    {
        // Check if only one bit is set
        ulong val = (ulong)p;
        // Clearing the lowest set bit with val & (val - 1) leaves zero only for powers of two: 4 &
        // 3 is 0, so 4 is a single flag, while 6 & 5 is 4, so 6 is not. The val != 0 test rejects
        // zero, which would otherwise pass.
        return val != 0 && (val & (val - 1)) == 0;
    }
}

/// <summary>
/// Channel permission override
/// </summary>
public class ChannelPermissionOverride
{
    public TargetType TargetType { get; set; }
    public string TargetId { get; set; } = string.Empty;
    public Permission Allow { get; set; }
    public Permission Deny { get; set; }
}

/// <summary>
/// Represents a voice channel
/// </summary>
public class Channel
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string? Topic { get; set; }
    public ChannelType Type { get; set; }
    /// <summary>
    /// Server lookups walk only SubChannels and never read ParentId, so the two must be kept
    /// consistent by whoever builds the tree.
    /// </summary>
    public string? ParentId { get; set; }
    public List<User> Users { get; set; } = new();
    public List<Channel> SubChannels { get; set; } = new();
    public int MaxUsers { get; set; }
    public bool IsPasswordProtected { get; set; }
    public string? Password { get; set; }
    public int Position { get; set; }
    public ChannelCodec Codec { get; set; } = ChannelCodec.OpusVoice;
    /// <summary>
    /// CodecQuality is not clamped here, so values outside the stated scale pass through unchanged.
    /// </summary>
    public int CodecQuality { get; set; } = 7; // 0-10 scale
    public bool IsDefault { get; set; }
    public bool IsPermanent { get; set; } = true;
    public bool IsModerated { get; set; }
    public int NeededTalkPower { get; set; }
    public int NeededSubscribePower { get; set; }
    public string? IconUrl { get; set; }
    public int IconId { get; set; }
    public List<ChannelPermissionOverride> PermissionOverrides { get; set; } = new();
    public Permission RequiredPermissions { get; set; }
    public SpacerType SpacerType { get; set; } = SpacerType.Line;
    public SpacerAlignment SpacerAlignment { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    
    /// <summary>
    /// A MaxUsers of zero or below means unlimited. With MaxUsers 5, the channel is full once
    /// Users.Count reaches 5.
    /// </summary>
    public bool IsFull => MaxUsers > 0 && Users.Count >= MaxUsers;
    
    public string GetDisplayName()
    {
        if (Type == ChannelType.Spacer)
        {
            // The Line, DottedLine and DashLine spacers draw fixed strings and ignore Name.
            // Custom, Empty and any other value fall through to Name, so an Empty spacer shows its
            // name unless that name is blank.
            return SpacerType switch
            {
                SpacerType.Line => "───────────────",
                SpacerType.DottedLine => "· · · · · · · · ·",
                SpacerType.DashLine => "- - - - - - - - -",
                SpacerType.Custom => Name,
                _ => Name
            };
        }
        return Name;
    }
    
    public string GetIcon()
    {
        // Spacers return an empty string before any of the checks below, so a full or
        // password-protected spacer still has no icon.
        if (Type == ChannelType.Spacer)
            return ""; // Spacer hat kein Icon
            
        // Picks a base icon by type; Voice depends on IsModerated, and Category and any other
        // non-spacer type get the folder icon.
        var icon = Type switch
        {
            ChannelType.Voice => IsModerated ? "🔒" : "🔊",
            ChannelType.Text => "💬",
            _ => "📁"
        };
        
        // Later checks overwrite earlier ones, so precedence is full, then password, then type. A
        // moderated, password-protected voice channel that is full shows the full icon. Only the
        // IsPasswordProtected flag is read, not whether Password has a value.
        if (IsPasswordProtected)
            icon = "🔐";
        if (IsFull)
            icon = "🚫";
            
        return icon;
    }
}

/// <summary>
/// Server configuration
/// </summary>
public class Server
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string Address { get; set; } = string.Empty;
    /// <summary>VoIP WebSocket Control-Port (eingehend, nicht mehr an Web-Port gebunden)</summary>
    public int Port { get; set; } = 9987;
    /// <summary>Interner VoIP-WebSocket-Port (ausgehend, typischerweise Port + 1)</summary>
    public int VoicePort { get; set; } = 9988;
    public bool SocialFeaturesEnabled { get; set; } = true;
    public string? Password { get; set; }
    public string? IconUrl { get; set; }
    public byte[]? IconData { get; set; }
    public int MaxClients { get; set; } = 32;
    public string? WelcomeMessage { get; set; }
    public string? HostMessage { get; set; }
    public int ReservedSlots { get; set; }
    public List<Channel> Channels { get; set; } = new();
    public List<User> ConnectedUsers { get; set; } = new();
    public List<ServerGroup> ServerGroups { get; set; } = new();
    public List<Ban> Bans { get; set; } = new();
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public TimeSpan Uptime { get; set; }
    public string Version { get; set; } = "1.0.0";
    public int DefaultCodecQuality { get; set; } = 7; // 0-10 scale
    public ServerCodec DefaultCodec { get; set; }
    public bool AntiFloodEnabled { get; set; } = true;
    public int AntiFloodPointsNeeded { get; set; } = 150;
    public int AntiFloodPointsReducePerSecond { get; set; } = 5;

    /// <summary>
    /// Searches the entire channel tree, not just the top-level list. Returns null when no channel
    /// has that Id.
    /// </summary>
    public Channel? GetChannelById(string channelId)
    {
        return FindChannel(Channels, channelId);
    }

    /// <summary>
    /// Depth-first, pre-order search: each channel is checked before its children, and its subtree
    /// is searched before its next sibling. If two channels share an Id, the first one met in that
    /// order wins. Recursion depth equals the nesting depth of the tree.
    /// </summary>
    private Channel? FindChannel(List<Channel> channels, string channelId)
    {
        foreach (var channel in channels)
        {
            if (channel.Id == channelId)
                return channel;
            
            var found = FindChannel(channel.SubChannels, channelId);
            if (found != null)
                return found;
        }
        return null;
    }

    /// <summary>
    /// Builds a new flat list on each call. The list holds references to the live Channel objects,
    /// so changes to its entries change the tree, while adding to or removing from the list does
    /// not.
    /// </summary>
    public List<Channel> GetAllChannels()
    {
        var result = new List<Channel>();
        CollectChannels(Channels, result);
        return result;
    }

    /// <summary>
    /// Appends each parent before its descendants. For roots A (with child B) and C, the result is
    /// A, B, C.
    /// </summary>
    private void CollectChannels(List<Channel> channels, List<Channel> result)
    {
        foreach (var channel in channels)
        {
            result.Add(channel);
            CollectChannels(channel.SubChannels, result);
        }
    }
}

/// <summary>
/// Server group (rank)
/// </summary>
public class ServerGroup
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public int SortId { get; set; }
    /// <summary>
    /// A ServerGroup's permissions are a bit set, read and changed through the PermissionExtensions
    /// helpers.
    /// </summary>
    public Permission Permissions { get; set; }
    public bool IsDefault { get; set; }
    public bool IsProtected { get; set; }
    public string? IconUrl { get; set; }
    public byte[]? IconData { get; set; }
    public bool IsPermanent { get; set; } = true;
    /// <summary>
    /// Defaults to ServerGroup, so a group created without setting Type is treated as a server-wide
    /// group.
    /// </summary>
    public GroupType Type { get; set; } = GroupType.ServerGroup;
    public string? Color { get; set; }
}

/// <summary>
/// Channel group (rank within a channel)
/// </summary>
public class ChannelGroup
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public Permission Permissions { get; set; }
    public string? ChannelId { get; set; }
    public int SortId { get; set; }
    public byte[]? IconData { get; set; }
}

/// <summary>
/// Client settings
/// </summary>
public class ClientSettings
{
    public string DefaultNickname { get; set; } = "Player";
    public string? StatusMessage { get; set; }
    public string AwayMessage { get; set; } = "Away from keyboard";
    /// <summary>
    /// Starts empty. No default Identity is created here, so code that needs one must add it.
    /// </summary>
    public List<Identity> Identities { get; set; } = new();
    public AudioSettings Audio { get; set; } = new();
    public AppearanceSettings Appearance { get; set; } = new();
    public NotificationSettings Notifications { get; set; } = new();
    public HotkeySettings Hotkeys { get; set; } = new();
    public List<ServerBookmark> Bookmarks { get; set; } = new();
    public List<RecentServer> RecentServers { get; set; } = new();
    public bool AutoReconnect { get; set; } = true;
    public int AutoReconnectDelay { get; set; } = 5;
    public bool MinimizeToTray { get; set; } = true;
    public bool StartMinimized { get; set; }
    public bool ConfirmOnClose { get; set; } = true;
    public string? CustomAvatarPath { get; set; }
}

/// <summary>
/// Audio settings
/// </summary>
public class AudioSettings
{
    public string? InputDeviceId { get; set; }
    public string? OutputDeviceId { get; set; }
    public VoiceActivationMode VoiceActivationMode { get; set; } = VoiceActivationMode.VoiceActivity;
    /// <summary>
    /// The threshold and the two volume values are doubles with no clamping, so the range of each
    /// is set only by the code that reads them.
    /// </summary>
    public double VoiceActivationThreshold { get; set; } = 5;
    public int VoiceActivationDelay { get; set; } = 300;
    public double InputVolume { get; set; } = 100;
    public double OutputVolume { get; set; } = 100;
    public double LocalVoiceVolume { get; set; }
    public bool NoiseReduction { get; set; } = true;
    public bool EchoCancellation { get; set; } = true;
    public bool AutoGainControl { get; set; } = true;
    public AudioCodec PreferredCodec { get; set; } = AudioCodec.Opus;
    public bool PlayTestSound { get; set; } = true;
    
    /// <summary>
    /// Sample rate in Hz. Default is 48000 which is optimal for Opus codec.
    /// Common values: 8000, 16000, 24000, 48000
    /// </summary>
    public int SampleRate { get; set; } = 48000;
    
    /// <summary>
    /// Frame size in samples. Default is 960 (20ms at 48kHz).
    /// For Opus: 240 (5ms), 480 (10ms), 960 (20ms), 1920 (40ms), 2880 (60ms)
    /// </summary>
    public int FrameSize { get; set; } = 960;
    
    /// <summary>
    /// Audio channels: 1 = Mono, 2 = Stereo. Default is 1 (Mono).
    /// </summary>
    public int Channels { get; set; } = 1;
    
    /// <summary>
    /// Opus codec quality: 0-10 (10 = best quality, requires more bandwidth).
    /// Higher quality values are perfect for music/speech over LAN.
    /// Voice-optimized mode typically uses 7, music-optimized uses 8-10.
    /// </summary>
    public int CodecQuality { get; set; } = 7;
}

/// <summary>
/// Appearance settings
/// </summary>
public class AppearanceSettings
{
    public string Theme { get; set; } = "Dark";
    public bool DarkMode { get; set; } = true;
    public bool CompactMode { get; set; }
    public bool ShowTimestamps { get; set; } = true;
    public string TimestampFormat { get; set; } = "HH:mm";
    public double FontSize { get; set; } = 13;
    public string FontFamily { get; set; } = "Segoe UI";
    public bool ShowAvatars { get; set; } = true;
    public bool AnimateSpeaking { get; set; } = true;
    public bool ShowCountryFlags { get; set; } = true;
    public double WindowOpacity { get; set; } = 100;
    public bool AlwaysOnTop { get; set; }
}

/// <summary>
/// Notification settings
/// </summary>
public class NotificationSettings
{
    public bool Enabled { get; set; } = true;
    public bool SoundOnConnect { get; set; } = true;
    public bool SoundOnDisconnect { get; set; } = true;
    public bool SoundOnUserJoin { get; set; } = true;
    public bool SoundOnUserLeave { get; set; } = false;
    public bool SoundOnMessage { get; set; } = true;
    public bool SoundOnMention { get; set; } = true;
    public bool SoundOnPoke { get; set; } = true;
    public string? CustomConnectSound { get; set; }
    public string? CustomDisconnectSound { get; set; }
    public string? CustomMessageSound { get; set; }
    public double NotificationVolume { get; set; } = 100;
    public bool DesktopNotifications { get; set; } = true;
    public bool FlashTaskbar { get; set; } = true;
}

/// <summary>
/// Hotkey settings
/// </summary>
public class HotkeySettings
{
    public bool EnableGlobalHotkeys { get; set; } = true;
    public string? PushToTalk { get; set; } = "V";
    public string? Mute { get; set; } = "Ctrl+M";
    public string? Deafen { get; set; } = "Ctrl+Shift+M";
    public string? ToggleAway { get; set; } = "Ctrl+A";
    public string? ServerMute { get; set; }
    public string? ChannelCommander { get; set; }
    public string? Whisper { get; set; }
    public string? ReplyToWhisper { get; set; }
}

/// <summary>
/// Server bookmark (favorite server)
/// </summary>
public class ServerBookmark
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string Name { get; set; } = string.Empty;
    public string Address { get; set; } = string.Empty;
    public int Port { get; set; } = 9987;
    public string? Password { get; set; }
    public string? Nickname { get; set; }
    public string? IdentityId { get; set; }
    public string? DefaultChannel { get; set; }
    public string? DefaultChannelPassword { get; set; }
    public string? FolderPath { get; set; }
    public bool AutoConnect { get; set; }
    public bool ConnectOnStartup { get; set; }
    public DateTime? LastConnected { get; set; }
    public DateTime AddedAt { get; set; } = DateTime.UtcNow;
    public string? IconUrl { get; set; }
}

/// <summary>
/// Recently visited server
/// </summary>
public class RecentServer
{
}
