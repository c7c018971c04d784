namespace ZentaTec.Shared.Protocol;

/// <summary>
/// Types of voice packets sent over UDP.
/// The byte values are explicit, so they stay the same however the list is reordered.
/// </summary>
public enum VoicePacketType : byte
{
    Voice = 0,
    Whisper = 1,
    KeepAlive = 2,
    Ping = 3,
    Pong = 4,
    Init = 5,
    InitAck = 6
}

/// <summary>
/// Voice packet flags.
/// Several flags can be set together in one byte; bits 6 and 7 are unused.
/// </summary>
[Flags]
public enum VoicePacketFlags : byte
{
    None = 0,
    Speaking = 1 << 0,
    Muted = 1 << 1,
    Deafened = 1 << 2,
    HasWhisperTargets = 1 << 3,
    EndOfTransmission = 1 << 4,
    Compressed = 1 << 5
}
