namespace ZentaTec.Shared.Protocol;

/// <summary>
/// Channel change types.
/// Values are positional; add new kinds only at the end so existing numbers keep their meaning.
/// </summary>
public enum ChannelUpdateType
{
    Created,
    Deleted,
    Modified,
    Moved,
    UserJoined,
    UserLeft
}

/// <summary>
/// User update types.
/// Values are positional; add new kinds only at the end so existing numbers keep their meaning.
/// </summary>
public enum UserUpdateType
{
    Connected,
    Disconnected,
    JoinedChannel,
    LeftChannel,
    MovedChannel,
    StatusChanged,
    MuteChanged,
    DeafenChanged,
    Speaking,
    AwayChanged,
    NicknameChanged,
    GroupChanged,
    Kicked,
    Banned,
    Modified,
    TalkPowerChanged
}

/// <summary>
/// Common error codes.
/// These strings are sent as codes, so changing one means changing every place that matches on
/// it.
/// </summary>
public static class ErrorCodes
{
    public const string InvalidPassword = "invalid_password";
    public const string ChannelFull = "channel_full";
    public const string ChannelNotFound = "channel_not_found";
    public const string UserNotFound = "user_not_found";
    public const string PermissionDenied = "permission_denied";
    public const string AlreadyConnected = "already_connected";
    public const string Banned = "banned";
    public const string ServerFull = "server_full";
    public const string InvalidNickname = "invalid_nickname";
    public const string TalkPowerRequired = "talk_power_required";
    public const string AntiFlood = "anti_flood";
    public const string InvalidRequest = "invalid_request";
}
