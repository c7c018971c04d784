namespace ZentaTec.Shared.Models;

/// <summary>
/// System-wide permissions (bitflags).
/// Uses 64-bit flags to support up to 64 individual permissions.
/// </summary>
[Flags]
public enum Permission : ulong
{
    None = 0,
    
    // General permissions
    Connect = 1UL << 0,
    ViewChannel = 1UL << 1,
    JoinChannel = 1UL << 2,
    LeaveChannel = 1UL << 3,
    Talk = 1UL << 4,
    Whisper = 1UL << 5,
    
    // Moderation permissions
    RequestTalk = 1UL << 6,       // Can request talk power
    GrantTalk = 1UL << 7,          // Can grant talk power
    RevokeTalk = 1UL << 8,         // Can revoke talk power
    
    // Chat permissions
    SendMessages = 1UL << 9,
    SendLinks = 1UL << 10,
    SendFiles = 1UL << 11,
    UseEmoji = 1UL << 12,
    MentionEveryone = 1UL << 13,
    
    // Channel management
    CreateChannel = 1UL << 14,
    DeleteChannel = 1UL << 15,
    EditChannel = 1UL << 16,
    MoveChannel = 1UL << 17,
    CreateSubChannel = 1UL << 18,
    CreateTemporaryChannel = 1UL << 19,
    
    // User management
    KickUser = 1UL << 20,
    BanUser = 1UL << 21,
    MoveUser = 1UL << 22,
    MuteUser = 1UL << 23,
    DeafenUser = 1UL << 24,
    
    // Group management
    AssignServerGroup = 1UL << 25,
    RemoveServerGroup = 1UL << 26,
    AssignChannelGroup = 1UL << 27,
    RemoveChannelGroup = 1UL << 28,
    CreateServerGroup = 1UL << 29,
    DeleteServerGroup = 1UL << 30,
    EditServerGroup = 1UL << 31,
    CreateChannelGroup = 1UL << 32,
    DeleteChannelGroup = 1UL << 33,
    EditChannelGroup = 1UL << 34,
    
    // Server management
    EditServer = 1UL << 35,
    EditServerSettings = 1UL << 36,
    ManageBans = 1UL << 37,
    ViewBanList = 1UL << 38,
    ViewServerLog = 1UL << 39,
    UsePrivilegeKey = 1UL << 40,
    
    // File management (TeamSpeak-style)
    UploadFile = 1UL << 41,
    DownloadFile = 1UL << 42,
    DeleteFile = 1UL << 43,
    BrowseFiles = 1UL << 44,
    ManageFileQuota = 1UL << 45,
    
    // Advanced permissions
    BypassPassword = 1UL << 46,
    BypassMaxUsers = 1UL << 47,
    IgnoreAntiFlood = 1UL << 48,
    SkipChannelPermissions = 1UL << 49,
    /// <summary>
    /// Bit 53 is declared out of order, after bit 49; bits 50 to 54 are all taken, so the next free
    /// bit is 55.
    /// </summary>
    BypassTalkPower = 1UL << 53,
    StartRecording = 1UL << 50,       // Can start audio recording
    
    // Query permissions
    ServerQuery = 1UL << 51,
    /// <summary>
    /// This single flag differs from the ServerAdmin_Full preset, which sets every bit.
    /// </summary>
    ServerAdmin = 1UL << 52,
    ViewPermissions = 1UL << 54,
    
    // Preset combinations
    Guest = Connect | ViewChannel | JoinChannel | LeaveChannel | Talk | SendMessages,
    /// <summary>
    /// LeaveChannel and SendMessages are already in Guest; repeating them changes nothing.
    /// </summary>
    Member = Guest | LeaveChannel | Whisper | SendMessages | SendLinks | SendFiles | UseEmoji | CreateTemporaryChannel,
    /// <summary>
    /// Each preset contains the one before it, so a Moderator check passes for ChannelAdmin and
    /// Admin too.
    /// </summary>
    Moderator = Member | GrantTalk | RevokeTalk | KickUser | MoveUser | MuteUser | AssignChannelGroup | RemoveChannelGroup | ViewBanList,
    ChannelAdmin = Moderator | CreateChannel | DeleteChannel | EditChannel | MoveChannel | CreateSubChannel | BanUser | AssignServerGroup,
    /// <summary>
    /// Admin leaves out UsePrivilegeKey, the file-transfer flags other than ManageFileQuota,
    /// SkipChannelPermissions, ServerQuery and ServerAdmin.
    /// </summary>
    Admin = ChannelAdmin | DeafenUser | CreateServerGroup | DeleteServerGroup | EditServerGroup | CreateChannelGroup | DeleteChannelGroup | EditChannelGroup | EditServer | ManageBans | ViewServerLog | ManageFileQuota | BypassPassword | BypassMaxUsers | IgnoreAntiFlood | StartRecording | BypassTalkPower,
    /// <summary>
    /// Every bit is set, so a HasFlag test passes for any flag, including bits not yet named.
    /// </summary>
    ServerAdmin_Full = ulong.MaxValue
}

/// <summary>
/// Server codec settings for synchronization.
/// Ordinal order matches ChannelCodec; casting between the two by number depends on both lists
/// keeping the same order.
/// </summary>
public enum ServerCodec
{
    OpusVoice,       // Default, VoIP
    OpusMusic,       // High quality for streaming
    Speex,           // Legacy compatibility
    SpeexUltra,      // Low bandwidth
    CELT             // Low latency
}

/// <summary>
/// Audio codec types supported by ZentaTec.
/// </summary>
public enum AudioCodec
{
    Opus,    // Best quality, low latency - Default
    Speex,   // Lower bandwidth, good for legacy
    CELT     // Very low latency
}

/// <summary>
/// Channel-specific codec settings.
/// </summary>
public enum ChannelCodec
{
    OpusVoice,       // Optimized for voice (default)
    OpusMusic,       // Higher latency, better quality
    Speex,           // Legacy codec
    SpeexUltra,      // Very low bandwidth
    CELT             // Low latency
}

/// <summary>
/// Target type for permission overrides.
/// </summary>
public enum TargetType
{
    User,
    ServerGroup,
    ChannelGroup
}
