using System.Text.Json;
using System.Text.Json.Serialization;
using ZentaTec.Shared.Models;
using ZentaTec.Shared.Providers.Abstractions;

namespace ZentaTec.Shared.Protocol;

/// <summary>
/// Base class for all protocol messages
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "$type")]
[JsonDerivedType(typeof(ConnectRequest), "connect")]
[JsonDerivedType(typeof(ConnectResponse), "connect_response")]
[JsonDerivedType(typeof(DisconnectRequest), "disconnect")]
[JsonDerivedType(typeof(JoinChannelRequest), "join_channel")]
[JsonDerivedType(typeof(JoinChannelResponse), "join_channel_response")]
[JsonDerivedType(typeof(LeaveChannelRequest), "leave_channel")]
[JsonDerivedType(typeof(ChatMessagePacket), "chat_message")]
[JsonDerivedType(typeof(UserUpdateNotification), "user_update")]
[JsonDerivedType(typeof(ChannelUpdateNotification), "channel_update")]
[JsonDerivedType(typeof(ServerStateUpdate), "server_state")]
[JsonDerivedType(typeof(PingPacket), "ping")]
[JsonDerivedType(typeof(PongPacket), "pong")]
[JsonDerivedType(typeof(MuteRequest), "mute")]
[JsonDerivedType(typeof(DeafenRequest), "deafen")]
[JsonDerivedType(typeof(KickUserRequest), "kick_user")]
[JsonDerivedType(typeof(BanUserRequest), "ban_user")]
[JsonDerivedType(typeof(BanUserRequestExtended), "ban_user_extended")]
[JsonDerivedType(typeof(CreateChannelRequest), "create_channel")]
[JsonDerivedType(typeof(CreateChannelResponse), "create_channel_response")]
[JsonDerivedType(typeof(DeleteChannelRequest), "delete_channel")]
[JsonDerivedType(typeof(EditChannelRequest), "edit_channel")]
[JsonDerivedType(typeof(MoveUserRequest), "move_user")]
[JsonDerivedType(typeof(MoveUserResponse), "move_user_response")]
[JsonDerivedType(typeof(ErrorResponse), "error")]
[JsonDerivedType(typeof(VoiceStateUpdate), "voice_state")]
[JsonDerivedType(typeof(PermissionUpdateRequest), "permission_update")]
[JsonDerivedType(typeof(ServerGroupAssignRequest), "server_group_assign")]
// Pokes, Whispers, Lists, Away and Tokens
[JsonDerivedType(typeof(PokeRequest), "poke")]
[JsonDerivedType(typeof(PokeNotification), "poke_notification")]
[JsonDerivedType(typeof(WhisperRequest), "whisper")]
[JsonDerivedType(typeof(WhisperNotification), "whisper_notification")]
[JsonDerivedType(typeof(ClientListRequest), "client_list")]
[JsonDerivedType(typeof(ClientListResponse), "client_list_response")]
[JsonDerivedType(typeof(ChannelListRequest), "channel_list")]
[JsonDerivedType(typeof(ChannelListResponse), "channel_list_response")]
[JsonDerivedType(typeof(SetAwayRequest), "set_away")]
[JsonDerivedType(typeof(TokenUseRequest), "token_use")]
[JsonDerivedType(typeof(TokenUseResponse), "token_use_response")]
// Server Admin Messages
[JsonDerivedType(typeof(ServerSettingsRequest), "server_settings_request")]
[JsonDerivedType(typeof(ServerSettingsResponse), "server_settings_response")]
[JsonDerivedType(typeof(UpdateServerSettingsRequest), "update_server_settings")]
[JsonDerivedType(typeof(BanListRequest), "ban_list_request")]
[JsonDerivedType(typeof(BanListResponse), "ban_list_response")]
[JsonDerivedType(typeof(UnbanRequest), "unban_request")]
[JsonDerivedType(typeof(UnbanResponse), "unban_response")]
[JsonDerivedType(typeof(CreateServerGroupRequest), "create_server_group")]
[JsonDerivedType(typeof(CreateServerGroupResponse), "create_server_group_response")]
[JsonDerivedType(typeof(EditServerGroupRequest), "edit_server_group")]
[JsonDerivedType(typeof(DeleteServerGroupRequest), "delete_server_group")]
[JsonDerivedType(typeof(ServerGroupListRequest), "server_group_list")]
[JsonDerivedType(typeof(ServerGroupListResponse), "server_group_list_response")]
[JsonDerivedType(typeof(ChatHistoryRequest), "chat_history_request")]
[JsonDerivedType(typeof(ChatHistoryResponse), "chat_history_response")]
[JsonDerivedType(typeof(GrantTalkPowerRequest), "grant_talk_power")]
[JsonDerivedType(typeof(RevokeTalkPowerRequest), "revoke_talk_power")]
[JsonDerivedType(typeof(PermissionGroupsRequest), "permission_groups_request")]
[JsonDerivedType(typeof(PermissionGroupsResponse), "permission_groups_response")]
[JsonDerivedType(typeof(UpdateServerGroupRequest), "update_server_group")]
[JsonDerivedType(typeof(UpdateServerGroupResponse), "update_server_group_response")]
[JsonDerivedType(typeof(CreateChannelGroupRequest), "create_channel_group")]
[JsonDerivedType(typeof(UpdateChannelGroupRequest), "update_channel_group")]
[JsonDerivedType(typeof(DeleteChannelGroupRequest), "delete_channel_group")]
[JsonDerivedType(typeof(ChannelGroupListResponse), "channel_group_list_response")]
// Group Icons
[JsonDerivedType(typeof(UploadGroupIconRequest), "upload_group_icon")]
[JsonDerivedType(typeof(UploadGroupIconResponse), "upload_group_icon_response")]
// Client Status
[JsonDerivedType(typeof(SetStatusRequest), "set_status")]
// User Permission Groups
[JsonDerivedType(typeof(AssignUserGroupRequest), "assign_user_group")]
[JsonDerivedType(typeof(AssignUserGroupResponse), "assign_user_group_response")]
// Voice TCP Fallback
[JsonDerivedType(typeof(VoiceTcpFallbackRequest), "voice_tcp_fallback_request")]
[JsonDerivedType(typeof(VoiceTcpFallbackResponse), "voice_tcp_fallback_response")]
[JsonDerivedType(typeof(VoiceTcpPacket), "voice_tcp_packet")]
public abstract class VoipMessage
{
    /// <summary>
    /// Unique message ID for tracking
    /// </summary>
    public string MessageId { get; set; } = Guid.NewGuid().ToString();

    /// <summary>
    /// Message timestamp
    /// </summary>
    public DateTime Timestamp { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// Serialize message to JSON
    /// </summary>
    public string Serialize()
    {
        // Serializes through the base type so the "$type" discriminator is written; serializing as
        // the concrete type would leave the tag out and the receiver could not pick the derived
        // class. Every subclass sent this way must also be listed in a JsonDerivedType attribute
        // above, or serialization throws.
        return JsonSerializer.Serialize<VoipMessage>(this, ProtocolSerializer.Options);
    }

    /// <summary>
    /// Deserialize message from JSON
    /// </summary>
    public static VoipMessage? Deserialize(string json)
    {
        // Any parse failure, including malformed JSON, an unknown or missing "$type" tag, or a
        // type mismatch, is swallowed and reported as null, so callers must treat null as "drop
        // this message" rather than expect an exception.
        try
        {
            // The "$type" tag is read to choose the concrete class. A string of "null" yields null
            // here too, so a null result does not always mean an exception occurred.
            return JsonSerializer.Deserialize<VoipMessage>(json, ProtocolSerializer.Options);
        }
        catch
        {
            return null;
        }
    }
}

// === Connection Messages ===

/// <summary>
/// Request to connect to the server with a nickname and identity
/// </summary>
public class ConnectRequest : VoipMessage
{
    public string Nickname { get; set; } = string.Empty;
    public string? Password { get; set; }
    public string UniqueId { get; set; } = string.Empty;
    public string? AwayMessage { get; set; }
    public string ClientVersion { get; set; } = string.Empty;
    public string? Platform { get; set; }
    public string? DefaultChannel { get; set; }
}

/// <summary>
/// Error answer to a request that failed
/// </summary>
public class ErrorResponse : VoipMessage
{
    public string ErrorCode { get; set; } = string.Empty;
    public string ErrorMessage { get; set; } = string.Empty;
    public string? RelatedMessageId { get; set; }
}

/// <summary>
/// Response to connection request with authentication result
/// </summary>
public class ConnectResponse : VoipMessage
{
    /// <summary>
    /// Success decides which of the remaining fields are meaningful: ErrorMessage and ErrorCode on
    /// failure, and the session and server data on success.
    /// </summary>
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public string? ErrorCode { get; set; }
    public string? UserId { get; set; }
    public string? SessionToken { get; set; }
    public Server? ServerInfo { get; set; }
    public string? WelcomeMessage { get; set; }
    public string? HostMessage { get; set; }
    
    /// <summary>
    /// Permissions assigned to this client (from tokens, server groups, etc.)
    /// </summary>
    public Permission EffectivePermissions { get; set; }
    
    /// <summary>
    /// Server groups assigned to this client
    /// </summary>
    public List<ServerGroup>? AssignedGroups { get; set; }
}

/// <summary>
/// Request to disconnect from server
/// </summary>
public class DisconnectRequest : VoipMessage
{
    public string? Reason { get; set; }
    public bool IsKicked { get; set; }
    public bool IsBanned { get; set; }
}

// === Channel Messages ===

/// <summary>
/// Request to join a channel
/// </summary>
public class JoinChannelRequest : VoipMessage
{
    public string ChannelId { get; set; } = string.Empty;
    public string? Password { get; set; }
}

/// <summary>
/// Response to join channel request
/// </summary>
public class JoinChannelResponse : VoipMessage
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public string ChannelId { get; set; } = string.Empty;
    public Channel? Channel { get; set; }
    public List<User>? UsersInChannel { get; set; }
}

/// <summary>
/// Request to leave current channel
/// </summary>
public class LeaveChannelRequest : VoipMessage
{
    public string ChannelId { get; set; } = string.Empty;
}

/// <summary>
/// Request to create a new channel
/// </summary>
public class CreateChannelRequest : VoipMessage
{
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string? ParentId { get; set; }
    public ChannelType Type { get; set; }
    public string? Password { get; set; }
    /// <summary>
    /// Defaults to 0.
    /// </summary>
    public int MaxUsers { get; set; } = 0;
    public ChannelCodec Codec { get; set; }
    /// <summary>
    /// Defaults to 7 when the sender omits the field.
    /// </summary>
    public int CodecQuality { get; set; } = 7;
    public int Position { get; set; } = 0;
    public bool IsModerated { get; set; } = false;
    public int NeededTalkPower { get; set; } = 0;
    /// <summary>
    /// Channels are permanent unless the sender sets this to false.
    /// </summary>
    public bool IsPermanent { get; set; } = true;
}

/// <summary>
/// Response to channel creation request
/// </summary>
public class CreateChannelResponse : VoipMessage
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public Channel? Channel { get; set; }
}

/// <summary>
/// Request to delete a channel
/// </summary>
public class DeleteChannelRequest : VoipMessage
{
    public string ChannelId { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to false.
    /// </summary>
    public bool Force { get; set; } = false;
}

/// <summary>
/// Request to edit/modify a channel
/// </summary>
public class EditChannelRequest : VoipMessage
{
    public string ChannelId { get; set; } = string.Empty;
    public string? Name { get; set; }
    public string? Description { get; set; }
    public string? Topic { get; set; }
    
    /// <summary>
    /// Set a new channel password
    /// </summary>
    public string? Password { get; set; }
    
    /// <summary>
    /// Set to true to remove password protection
    /// </summary>
    public bool? RemovePassword { get; set; }
    /// <summary>
    /// Nullable fields in this request mean "leave unchanged" when null; only fields that are set
    /// are meant to be applied.
    /// </summary>
    public int? MaxUsers { get; set; }
    public ChannelCodec? Codec { get; set; }
    public int? CodecQuality { get; set; }
    public int? Position { get; set; }
    public string? ParentId { get; set; }
    public bool? IsModerated { get; set; }
    public int? NeededTalkPower { get; set; }
}

// === Text Chat Messages ===

/// <summary>
/// Text chat message
/// </summary>
public class ChatMessagePacket : VoipMessage
{
    public string Content { get; set; } = string.Empty; // Named ChatMessagePacket to avoid conflict with internal ChatMessage
    /// <summary>
    /// Null marks a private message, which then uses TargetUserId.
    /// </summary>
    public string? ChannelId { get; set; } // Null for private messages
    public string? TargetUserId { get; set; } // For private messages
    public MessageType Type { get; set; }
    /// <summary>
    /// These sender fields are filled by the server, so values sent by a client are not the source
    /// of truth.
    /// </summary>
    public string? SenderId { get; set; } // Set by server
    public string? SenderName { get; set; } // Set by server
    
    /// <summary>
    /// Usernames mentioned with @ in the message (for client-side highlighting)
    /// </summary>
    public List<string>? Mentions { get; set; }
    
    /// <summary>
    /// If true, this is a system message from the host
    /// </summary>
    public bool IsSystem { get; set; }
}

// === Voice State Messages ===

/// <summary>
/// Update voice state (speaking, muted, etc.)
/// </summary>
public class VoiceStateUpdate : VoipMessage
{
    public string UserId { get; set; } = string.Empty;
    public bool IsSpeaking { get; set; }
    public bool IsMuted { get; set; }
    public bool IsDeafened { get; set; }
    public double InputLevel { get; set; }
}

/// <summary>
/// Request to mute/unmute self or another user (if permitted)
/// </summary>
public class MuteRequest : VoipMessage
{
    public bool IsMuted { get; set; }
    /// <summary>
    /// Null targets the sender itself.
    /// </summary>
    public string? TargetUserId { get; set; } // Null for self
}

/// <summary>
/// Request to deafen/undeafen self
/// </summary>
public class DeafenRequest : VoipMessage
{
    public bool IsDeafened { get; set; }
}

// === Away/Status Messages ===

/// <summary>
/// Request to set away status
/// </summary>
public class SetAwayRequest : VoipMessage
{
    public bool IsAway { get; set; }
    public string? AwayMessage { get; set; }
}

/// <summary>
/// Request to teleport user to another channel instantly
/// </summary>
public class MoveUserRequest : VoipMessage
{
    public string UserId { get; set; } = string.Empty;
    public string TargetChannelId { get; set; } = string.Empty;
    public string? Password { get; set; } // For password-protected channels
}

/// <summary>
/// Response to move user request
/// </summary>
public class MoveUserResponse : VoipMessage
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
}

// === Administration Messages ===

/// <summary>
/// Request to kick a user from server or channel
/// </summary>
public class KickUserRequest : VoipMessage
{
    public string UserId { get; set; } = string.Empty;
    public string? Reason { get; set; }
    /// <summary>
    /// Defaults to a server kick; false limits the kick to the channel.
    /// </summary>
    public bool FromServer { get; set; } = true; // false = kick from channel only
}

/// <summary>
/// Request to ban a user
/// </summary>
public class BanUserRequest : VoipMessage
{
    public string UserId { get; set; } = string.Empty;
    public string? Reason { get; set; }
    /// <summary>
    /// Null is the permanent-ban case.
    /// </summary>
    public TimeSpan? Duration { get; set; } // null = permanent
    public bool BanIp { get; set; } = false;
}

/// <summary>
/// Request to ban a user for a duration given in parts
/// </summary>
public class BanUserRequestExtended : BanUserRequest
{
    public bool IsPermanent { get; set; }
    public int Years { get; set; }
    public int Days { get; set; }
    public int Hours { get; set; }
    public int Minutes { get; set; }
    public int Seconds { get; set; }
}

/// <summary>
/// Request to change permissions
/// </summary>
public class PermissionUpdateRequest : VoipMessage
{
}

/// <summary>
/// Request to assign or remove a server group
/// </summary>
public class ServerGroupAssignRequest : VoipMessage
{
    public string UserId { get; set; } = string.Empty;
    public string GroupId { get; set; } = string.Empty;
    public bool IsAssign { get; set; }
}

/// <summary>
/// Request to poke another user
/// </summary>
public class PokeRequest : VoipMessage
{
    public string TargetUserId { get; set; } = string.Empty;
    public string? Message { get; set; }
}

/// <summary>
/// Poke delivered to its target
/// </summary>
public class PokeNotification : VoipMessage
{
    public string SenderId { get; set; } = string.Empty;
    public string SenderName { get; set; } = string.Empty;
    public string? Message { get; set; }
}

// === Whisper Messages ===

/// <summary>
/// Request to whisper audio to specific users or channels
/// </summary>
public class WhisperRequest : VoipMessage
{
    /// <summary>
    /// Starts as an empty list, so an omitted field gives no user targets rather than null.
    /// </summary>
    public List<string> TargetUserIds { get; set; } = new();
    public List<string>? TargetChannelIds { get; set; }
    /// <summary>
    /// System.Text.Json writes byte arrays as base64 strings, so the JSON text is about a third
    /// larger than the raw audio; for example, 960 bytes become 1280 characters.
    /// </summary>
    public byte[] AudioData { get; set; } = Array.Empty<byte>();
}

/// <summary>
/// Whisper delivered to its targets
/// </summary>
public class WhisperNotification : VoipMessage
{
}

// === Token Messages ===

/// <summary>
/// Request to redeem a privilege token
/// </summary>
public class TokenUseRequest : VoipMessage
{
    public string Token { get; set; } = string.Empty;
}

/// <summary>
/// Response to token use request
/// </summary>
public class TokenUseResponse : VoipMessage
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public Permission? NewPermissions { get; set; }
    public List<ServerGroup>? AssignedGroups { get; set; }
}

// === List Messages ===

/// <summary>
/// Request list of connected clients
/// </summary>
public class ClientListRequest : VoipMessage
{
    public string? ChannelId { get; set; }
    /// <summary>
    /// All three include flags default to true, so a bare request asks for the fullest list.
    /// </summary>
    public bool IncludeAway { get; set; } = true;
    public bool IncludeVoice { get; set; } = true;
    public bool IncludeGroups { get; set; } = true;
}

/// <summary>
/// Response with client list
/// </summary>
public class ClientListResponse : VoipMessage
{
    public List<User> Users { get; set; } = new();
}

/// <summary>
/// Request list of channels
/// </summary>
public class ChannelListRequest : VoipMessage
{
    public bool IncludeUsers { get; set; }
    public bool IncludePermissions { get; set; }
}

/// <summary>
/// Response with channel list
/// </summary>
public class ChannelListResponse : VoipMessage
{
    public List<Channel> Channels { get; set; } = new();
}

// === Server State Sync ===

/// <summary>
/// Full server state update (sent to new connections)
/// </summary>
public class ServerStateUpdate : VoipMessage
{
    /// <summary>
    /// Initialized to a new instance so an omitted field never leaves Server null after
    /// deserialization.
    /// </summary>
    public Server Server { get; set; } = new();
    public bool FullUpdate { get; set; }
}

/// <summary>
/// User state notification (join/leave/update)
/// </summary>
public class UserUpdateNotification : VoipMessage
{
    /// <summary>
    /// Defaults to an empty User so the property is non-null even when absent from the JSON.
    /// </summary>
    public User User { get; set; } = new();
    public UserUpdateType UpdateType { get; set; }
    public string? PreviousChannelId { get; set; }
    public string? NewChannelId { get; set; }
    
    /// <summary>
    /// Reason for leaving (kicked, banned, timeout, etc.)
    /// </summary>
    public string? Reason { get; set; }
    
    /// <summary>
    /// ID of the user who kicked/banned (null if self disconnect)
    /// </summary>
    public string? InvokerId { get; set; }
    
    /// <summary>
    /// Nickname of the user who kicked/banned (for display purposes)
    /// </summary>
    public string? InvokerName { get; set; }
}

/// <summary>
/// Channel state notification (create/delete/update)
/// </summary>
public class ChannelUpdateNotification : VoipMessage
{
    /// <summary>
    /// Defaults to an empty Channel for the same reason as User above.
    /// </summary>
    public Channel Channel { get; set; } = new();
    public ChannelUpdateType UpdateType { get; set; }
    public string? InvokerId { get; set; }
    public string? InvokerName { get; set; }
}

// === Keep-Alive ===

/// <summary>
/// Ping packet for connection health
/// </summary>
public class PingPacket : VoipMessage
{
    /// <summary>
    /// The client's clock value is echoed back in the pong so the client can measure round-trip
    /// time against its own clock alone.
    /// </summary>
    public long ClientTime { get; set; }
}

/// <summary>
/// Pong response
/// </summary>
public class PongPacket : VoipMessage
{
    /// <summary>
    /// Copied from the ping; ServerTime is the server's own clock and is not directly comparable
    /// with ClientTime.
    /// </summary>
    public long ClientTime { get; set; }
    public long ServerTime { get; set; }
}

// === Server Settings Messages ===

/// <summary>
/// Request current server settings
/// </summary>
public class ServerSettingsRequest : VoipMessage
{
}

/// <summary>
/// Response with server settings
/// </summary>
public class ServerSettingsResponse : VoipMessage
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public ServerSettingsInfo? Settings { get; set; }
}

/// <summary>
/// Server settings data
/// </summary>
public class ServerSettingsInfo
{
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public string WelcomeMessage { get; set; } = "";
    public string HostMessage { get; set; } = "";
    public int MaxClients { get; set; }
    public int Port { get; set; }
    public int VoicePort { get; set; }
    /// <summary>
    /// A string rather than ChannelCodec, defaulting to "Opus".
    /// </summary>
    public string DefaultCodec { get; set; } = "Opus";
    public int DefaultCodecQuality { get; set; }
    public bool RequirePassword { get; set; }
    public string? IconUrl { get; set; }
}

/// <summary>
/// Request to update server settings (requires ManageServerSettings permission)
/// </summary>
public class UpdateServerSettingsRequest : VoipMessage
{
    public string? Name { get; set; }
    public string? Description { get; set; }
    public string? WelcomeMessage { get; set; }
    public string? HostMessage { get; set; }
    public int? MaxClients { get; set; }
    public string? DefaultCodec { get; set; }
    public int? DefaultCodecQuality { get; set; }
    public bool? RequirePassword { get; set; }
    /// <summary>
    /// Present only in the update request; the settings response exposes RequirePassword but never
    /// the password itself.
    /// </summary>
    public string? ServerPassword { get; set; }
    public string? IconUrl { get; set; }
}

// === Ban List Messages ===

/// <summary>
/// Request list of banned users/IPs
/// </summary>
public class BanListRequest : VoipMessage
{
}

/// <summary>
/// Response with ban list
/// </summary>
public class BanListResponse : VoipMessage
{
    public List<BanInfo> Bans { get; set; } = new();
}

/// <summary>
/// Information about a ban
/// </summary>
public class BanInfo
{
    public string Id { get; set; } = "";
    public string UniqueId { get; set; } = "";
    public string Username { get; set; } = "";
    public string? IpAddress { get; set; }
    public string? Reason { get; set; }
    public string BannedBy { get; set; } = "";
    public string BannedByName { get; set; } = "";
    public DateTime BannedAt { get; set; }
    public DateTime? ExpiresAt { get; set; } // null = permanent
    /// <summary>
    /// A ban with no expiry is permanent. An expired ban still reports false here; only
    /// DurationDisplay tells expired from active.
    /// </summary>
    public bool IsPermanent => ExpiresAt == null;
    /// <summary>
    /// Compares against the current UTC time on every read, so the text changes from "Expires: ..."
    /// to "Expired" without the object changing. ExpiresAt is expected in UTC; a local time would
    /// shift the cutover by the zone offset. The "g" format follows the current culture.
    /// </summary>
    public string DurationDisplay => ExpiresAt.HasValue 
        ? (ExpiresAt.Value > DateTime.UtcNow 
            ? $"Expires: {ExpiresAt:g}" 
            : "Expired")
        : "Permanent";
}

/// <summary>
/// Request to remove a ban
/// </summary>
public class UnbanRequest : VoipMessage
{
    public string BanId { get; set; } = "";
}

/// <summary>
/// Response to unban request
/// </summary>
public class UnbanResponse : VoipMessage
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
}

// === Server Group Messages ===

/// <summary>
/// Request to create a server group
/// </summary>
public class CreateServerGroupRequest : VoipMessage
{
    public string Name { get; set; } = string.Empty;
    public ulong Permissions { get; set; }
    public string Color { get; set; } = string.Empty;
    public int SortId { get; set; }
    public bool IsDefault { get; set; }
}

/// <summary>
/// Response to server group creation
/// </summary>
public class CreateServerGroupResponse : VoipMessage
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public ServerGroup? Group { get; set; }
}

/// <summary>
/// Request to edit a server group
/// </summary>
public class EditServerGroupRequest : VoipMessage
{
    public string GroupId { get; set; } = "";
    public string? Name { get; set; }
    /// <summary>
    /// Null means leave the group's permissions unchanged, as with the other nullable fields in
    /// this request.
    /// </summary>
    public Permission? Permissions { get; set; }
    public string? Color { get; set; }
    public int? SortId { get; set; }
    public bool? IsDefault { get; set; }
    public string? IconUrl { get; set; }
}

/// <summary>
/// Request to delete a server group
/// </summary>
public class DeleteServerGroupRequest : VoipMessage
{
    public string GroupId { get; set; } = "";
}

/// <summary>
/// Request list of server groups
/// </summary>
public class ServerGroupListRequest : VoipMessage
{
}

/// <summary>
/// Response with server group list
/// </summary>
public class ServerGroupListResponse : VoipMessage
{
    public List<ServerGroup> Groups { get; set; } = new();
}

/// <summary>
/// Request chat history for a channel
/// </summary>
public class ChatHistoryRequest : VoipMessage
{
    public string ChannelId { get; set; } = "";
    /// <summary>
    /// Null asks for the most recent messages.
    /// </summary>
    public DateTime? Before { get; set; } // Get messages before this timestamp
    /// <summary>
    /// Nullable with a default of 100, so omitting the field in JSON keeps 100, while an explicit
    /// JSON null sets it to null.
    /// </summary>
    public int? Limit { get; set; } = 100; // Max messages to retrieve
}

/// <summary>
/// Response with chat history
/// </summary>
public class ChatHistoryResponse : VoipMessage
{
    public string ChannelId { get; set; } = "";
    public List<ChatHistoryMessage> Messages { get; set; } = new();
}

/// <summary>
/// One stored chat message
/// </summary>
public class ChatHistoryMessage
{
    public string Id { get; set; } = string.Empty;
    public string SenderId { get; set; } = string.Empty;
    public string SenderName { get; set; } = string.Empty;
    public string Content { get; set; } = string.Empty;
    public DateTime Timestamp { get; set; }
    public bool IsSystem { get; set; }
}

// === Talk Power Messages ===

/// <summary>
/// Grant talk power to a user in a moderated channel
/// </summary>
public class GrantTalkPowerRequest : VoipMessage
{
    public string UserId { get; set; } = "";
}

/// <summary>
/// Revoke talk power from a user
/// </summary>
public class RevokeTalkPowerRequest : VoipMessage
{
    public string UserId { get; set; } = "";
}

// === Permission Groups Messages ===

/// <summary>
/// Request all available server and channel permission groups
/// </summary>
public class PermissionGroupsRequest : VoipMessage
{
}

/// <summary>
/// Response with all available server and channel permission groups
/// </summary>
public class PermissionGroupsResponse : VoipMessage
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public List<ServerGroup> ServerGroups { get; set; } = new();
    public List<ChannelGroup> ChannelGroups { get; set; } = new();
}

// === Group Update Messages ===

/// <summary>
/// Request update existing server group
/// </summary>
public class UpdateServerGroupRequest : VoipMessage
{
    public string GroupId { get; set; } = "";
    public string? Name { get; set; }
    public string? Description { get; set; }
    public string? Color { get; set; }
    /// <summary>
    /// Carried as a raw ulong here, while EditServerGroupRequest uses the Permission type; the two
    /// requests encode permissions in different forms on the wire.
    /// </summary>
    public ulong? Permissions { get; set; }
    public int? SortId { get; set; }
    public bool? IsDefault { get; set; }
}

/// <summary>
/// Response to server group update
/// </summary>
public class UpdateServerGroupResponse : VoipMessage
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public ServerGroup? Group { get; set; }
}

// === Channel Group Update Messages ===

/// <summary>
/// Request create new channel group
/// </summary>
public class CreateChannelGroupRequest : VoipMessage
{
    public string Name { get; set; } = "";
    public string? Description { get; set; }
    public ulong Permissions { get; set; }
    /// <summary>
    /// Null makes the group global rather than bound to one channel.
    /// </summary>
    public string? ChannelId { get; set; } // Optional: specific channel or global
}

/// <summary>
/// Request update existing channel group
/// </summary>
public class UpdateChannelGroupRequest : VoipMessage
{
    public string GroupId { get; set; } = "";
    public string? Name { get; set; }
    public string? Description { get; set; }
    public ulong? Permissions { get; set; }
    public string? ChannelId { get; set; }
    public int? SortId { get; set; }
}

/// <summary>
/// Request to delete a channel group
/// </summary>
public class DeleteChannelGroupRequest : VoipMessage
{
    public string GroupId { get; set; } = "";
}
