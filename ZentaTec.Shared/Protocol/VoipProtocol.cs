using System.Buffers.Binary;
using System.Text;
using ZentaTec.Shared.Models;

namespace ZentaTec.Shared.Protocol;

#region Control Protocol Messages

/// <summary>
/// Server -> Client: Response to QueryChannelGroups request
/// </summary>
public class ChannelGroupListResponse : VoipMessage
{
    public List<ChannelGroup> Groups { get; set; } = new();
}

/// <summary>
/// Client -> Server: Request to upload a group icon (Channel Group or Server Group)
/// </summary>
public class UploadGroupIconRequest : VoipMessage
{
    /// <summary>
    /// True for Channel Group, false for Server Group
    /// </summary>
    public bool IsChannelGroup { get; set; }
    
    /// <summary>
    /// The ID of the group (Channel Group ID or Server Group ID)
    /// </summary>
    public string GroupId { get; set; } = "";
    
    /// <summary>
    /// File data for the new icon
    /// </summary>
    public byte[] IconData { get; set; } = Array.Empty<byte>();
    
    /// <summary>
    /// Extension for the icon (e.g. .png, .gif)
    /// </summary>
    public string Extension { get; set; } = ".png";
}

/// <summary>
/// Server -> Client: Response to UploadGroupIconRequest
/// </summary>
public class UploadGroupIconResponse : VoipMessage
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public string? IconFileName { get; set; }
}

/// <summary>
/// Client -> Server: Set user status (Online, Away, DND, Invisible)
/// </summary>
public class SetStatusRequest : VoipMessage
{
    public UserStatus Status { get; set; }
    public string? StatusMessage { get; set; }
}

/// <summary>
/// Client -> Server: Assign or remove a Server Group from a user
/// </summary>
public class AssignUserGroupRequest : VoipMessage
{
    public string? ChannelId { get; set; }
    public string TargetUserId { get; set; } = "";
    public string GroupId { get; set; } = "";
    public bool IsServerGroup { get; set; } = true;
    public bool IsAssign { get; set; } = true;
}

/// <summary>
/// Server -> Client: Result of AssignUserGroupRequest
/// </summary>
public class AssignUserGroupResponse : VoipMessage
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public List<string> UpdatedServerGroupIds { get; set; } = new();
    public List<string> UpdatedChannelGroupIds { get; set; } = new();
}

/// <summary>
/// Client -> Server: Switch voice to TCP relay mode (fallback when UDP is blocked)
/// </summary>
public class VoiceTcpFallbackRequest : VoipMessage
{
    public string SessionToken { get; set; } = "";
}

/// <summary>
/// Server -> Client: Result of switching to TCP relay mode (fallback when UDP is blocked)
/// </summary>
public class VoiceTcpFallbackResponse : VoipMessage
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public bool UsingTcpRelay { get; set; }
}

/// <summary>
/// TCP-relayed voice packet (used when UDP is blocked)
/// </summary>
public class VoiceTcpPacket : VoipMessage
{
    public string UserId { get; set; } = "";
    public byte[] AudioData { get; set; } = Array.Empty<byte>();
    public ushort SequenceNumber { get; set; }
    public bool IsSpeaking { get; set; }
    public bool IsWhisper { get; set; }
    public List<string>? WhisperTargets { get; set; }
}

#endregion

/// <summary>
/// Represents a voice packet in the VoIP protocol
/// </summary>
public class VoicePacket
{
    /// <summary>
    /// Packet header size in bytes
    /// </summary>
    public const int HeaderSize = 20;

    /// <summary>
    /// Maximum packet size
    /// </summary>
    public const int MaxPacketSize = 1400;

    /// <summary>
    /// Maximum voice data size
    /// </summary>
    public const int MaxPayloadSize = 1380;

    public VoicePacketType PacketType { get; set; }
    public Guid UserId { get; set; }
    public ushort SequenceNumber { get; set; }
    public VoicePacketFlags Flags { get; set; }
    public byte[] AudioData { get; set; } = Array.Empty<byte>();
    public Guid[]? WhisperTargets { get; set; }
    public string? ChannelId { get; set; }

    /// <summary>
    /// Serialize the packet to bytes
    /// </summary>
    public byte[] Serialize()
    {
        // Size is the 20-byte header plus audio, plus room for a 2-byte count and 16 bytes per
        // whisper target. Example: 100 audio bytes and 3 targets gives 20 + 100 + 2 + 48 = 170.
        var payloadSize = HeaderSize + AudioData.Length;
        if (WhisperTargets != null)
            payloadSize += 2 + (WhisperTargets.Length * 16);
        
        // Every byte is written at a fixed offset from zero, so Deserialize must read with the
        // same layout: type at 0, user at 1..16, sequence at 17..18, flags at 19.
        var data = new byte[payloadSize];
        var span = data.AsSpan();

        // Write header
        span[0] = (byte)PacketType;
        // Guid byte order here is the .NET layout, not the text form. It round-trips with the span
        // constructor in Deserialize, but peers on other platforms must use the same layout.
        UserId.TryWriteBytes(span.Slice(1, 16));
        // The sequence is big-endian so both sides agree whatever their CPU byte order.
        BinaryPrimitives.WriteUInt16BigEndian(span.Slice(17, 2), SequenceNumber);
        span[19] = (byte)Flags;

        // Whisper targets follow the header as a count and 16 bytes per target; the audio comes last
        var offset = HeaderSize;
        if (WhisperTargets != null)
        {
            BinaryPrimitives.WriteUInt16BigEndian(span.Slice(offset, 2), (ushort)WhisperTargets.Length);
            offset += 2;
            foreach (var target in WhisperTargets)
            {
                target.TryWriteBytes(span.Slice(offset, 16));
                offset += 16;
            }
        }

        // Write audio data
        AudioData.CopyTo(span.Slice(offset));

        return data;
    }

    /// <summary>
    /// Deserialize a packet from bytes
    /// </summary>
    public static VoicePacket? Deserialize(byte[] data)
    {
        // Anything shorter than the fixed header cannot be parsed and yields null instead of
        // throwing.
        if (data.Length < HeaderSize)
            return null;

        var span = data.AsSpan();
        var packet = new VoicePacket
        {
            PacketType = (VoicePacketType)span[0],
            UserId = new Guid(span.Slice(1, 16)),
            SequenceNumber = BinaryPrimitives.ReadUInt16BigEndian(span.Slice(17, 2)),
            Flags = (VoicePacketFlags)span[19]
        };

        // A whisper packet carries its target count and targets before the audio.
        var offset = HeaderSize;
        if (packet.PacketType == VoicePacketType.Whisper && data.Length >= HeaderSize + 2)
        {
            var count = BinaryPrimitives.ReadUInt16BigEndian(span.Slice(offset, 2));
            offset += 2;
            if (data.Length < offset + count * 16)
                return null;
            packet.WhisperTargets = new Guid[count];
            for (var i = 0; i < count; i++, offset += 16)
                packet.WhisperTargets[i] = new Guid(span.Slice(offset, 16));
        }

        // A header-only packet, such as a keepalive, keeps the empty default audio array.
        if (data.Length > offset)
            packet.AudioData = span.Slice(offset).ToArray();

        return packet;
    }

    /// <summary>
    /// Create a voice packet
    /// </summary>
    public static VoicePacket CreateVoice(Guid userId, ushort sequence, byte[] audioData, bool isSpeaking = true)
    {
        // The Speaking flag is set only when isSpeaking is true; otherwise the flags are None.
        return new VoicePacket
        {
            PacketType = VoicePacketType.Voice,
            UserId = userId,
            SequenceNumber = sequence,
            Flags = isSpeaking ? VoicePacketFlags.Speaking : VoicePacketFlags.None,
            AudioData = audioData
        };
    }

    /// <summary>
    /// Create a whisper packet
    /// </summary>
    public static VoicePacket CreateWhisper(Guid userId, ushort sequence, byte[] audioData, Guid[] targets)
    {
        return new VoicePacket
        {
            PacketType = VoicePacketType.Whisper,
            UserId = userId,
            SequenceNumber = sequence,
            Flags = VoicePacketFlags.Speaking,
            AudioData = audioData,
            WhisperTargets = targets
        };
    }

    /// <summary>
    /// Create a keepalive packet
    /// </summary>
    public static VoicePacket CreateKeepAlive(Guid userId)
    {
        // Keepalives always carry sequence 0 and no audio, so their size is exactly HeaderSize.
        return new VoicePacket
        {
            PacketType = VoicePacketType.KeepAlive,
            UserId = userId,
            SequenceNumber = 0,
            Flags = VoicePacketFlags.None
        };
    }
}

/// <summary>
/// Connection initialization packet
/// </summary>
public class VoiceInitPacket
{
    public Guid UserId { get; set; }
    public string SessionToken { get; set; } = string.Empty;
    public int PreferredCodec { get; set; }
    public int SampleRate { get; set; } = 48000;
    public int Channels { get; set; } = 1;

    public byte[] Serialize()
    {
        var tokenBytes = Encoding.UTF8.GetBytes(SessionToken);
        // +4 for SampleRate, +4 for Channels
        var data = new byte[16 + 4 + 4 + 4 + 2 + tokenBytes.Length];
        var span = data.AsSpan();

        UserId.TryWriteBytes(span.Slice(0, 16));
        BinaryPrimitives.WriteInt32BigEndian(span.Slice(16, 4), PreferredCodec);
        BinaryPrimitives.WriteInt32BigEndian(span.Slice(20, 4), SampleRate);
        BinaryPrimitives.WriteInt32BigEndian(span.Slice(24, 4), Channels);
        // The length prefix counts UTF-8 bytes, not characters, because multi-byte characters make
        // the two differ.
        BinaryPrimitives.WriteUInt16BigEndian(span.Slice(28, 2), (ushort)tokenBytes.Length);
        tokenBytes.CopyTo(span.Slice(30));

        return data;
    }

    public static VoiceInitPacket? Deserialize(byte[] data)
    {
        // 16 (UserId) + 4 (Codec) + 4 (SampleRate) + 4 (Channels) + 2 (TokenLen)
        if (data.Length < 30)
            return null;

        var span = data.AsSpan();
        // The token length is read before the length check, so a truncated token is rejected
        // rather than read past the end of the array.
        var tokenLen = BinaryPrimitives.ReadUInt16BigEndian(span.Slice(28, 2));
        
        // Extra trailing bytes after the token are accepted and ignored.
        if (data.Length < 30 + tokenLen)
            return null;

        return new VoiceInitPacket
        {
            UserId = new Guid(span.Slice(0, 16)),
            PreferredCodec = BinaryPrimitives.ReadInt32BigEndian(span.Slice(16, 4)),
            SampleRate = BinaryPrimitives.ReadInt32BigEndian(span.Slice(20, 4)),
            Channels = BinaryPrimitives.ReadInt32BigEndian(span.Slice(24, 4)),
            SessionToken = Encoding.UTF8.GetString(span.Slice(30, tokenLen))
        };
    }
}

/// <summary>
/// Jitter buffer for packet ordering and smoothing
/// </summary>
public class JitterBuffer
{
    /// <summary>
    /// Keys are ordered numerically, not by wrap-aware age, so after 65535 the low sequence numbers
    /// sort first; the oldest key is therefore found with IsSequenceOlder.
    /// </summary>
    private readonly SortedDictionary<ushort, VoicePacket> _buffer = new();
    private readonly int _bufferSize;
    private readonly int _minDelay;
    private readonly object _lock = new();
    /// <summary>
    /// Starts at 0, so the first packet expected after start-up is sequence 1.
    /// </summary>
    private ushort _lastPlayedSequence;
    /// <summary>
    /// Stays false until minDelay packets have built up, which gives the initial playout delay.
    /// </summary>
    private bool _started;

    public JitterBuffer(int bufferSize = 10, int minDelay = 3)
    {
        _bufferSize = bufferSize;
        _minDelay = minDelay;
    }

    /// <summary>
    /// Add a packet to the buffer
    /// </summary>
    public void AddPacket(VoicePacket packet)
    {
        lock (_lock)
        {
            // Ignore old packets, and a repeat of the last one played
            if (_started && (IsSequenceOlder(packet.SequenceNumber, _lastPlayedSequence) || packet.SequenceNumber == _lastPlayedSequence))
                return;

            // A duplicate sequence number overwrites the earlier packet instead of adding a second
            // entry.
            _buffer[packet.SequenceNumber] = packet;

            // Prevent too large buffer
            while (_buffer.Count > _bufferSize)
            {
                var firstKey = _buffer.Keys.Aggregate((a, b) => IsSequenceOlder(b, a) ? b : a);
                _buffer.Remove(firstKey);
            }
        }
    }

    /// <summary>
    /// Get the next packet to play
    /// </summary>
    public VoicePacket? GetNextPacket()
    {
        lock (_lock)
        {
            // Initial buffering
            if (!_started && _buffer.Count < _minDelay)
                return null;

            _started = true;

            if (_buffer.Count == 0)
                return null;

            var expectedSequence = (ushort)(_lastPlayedSequence + 1);

            // Check if the expected packet exists
            if (_buffer.TryGetValue(expectedSequence, out var packet))
            {
                _buffer.Remove(expectedSequence);
                _lastPlayedSequence = expectedSequence;
                return packet;
            }

            // Get the next available packet, the oldest across the sequence wrap
            var nextKey = _buffer.Keys.Aggregate((a, b) => IsSequenceOlder(b, a) ? b : a);
            packet = _buffer[nextKey];
            _buffer.Remove(nextKey);
            // Moving the last played mark forward makes later arrivals of skipped packets count as
            // old, so AddPacket discards them.
            _lastPlayedSequence = nextKey;
            return packet;
        }
    }

    /// <summary>
    /// Reset the buffer
    /// </summary>
    public void Reset()
    {
        lock (_lock)
        {
            _buffer.Clear();
            _started = false;
            // Going back to 0 makes the next stream start by expecting sequence 1 again, and the
            // initial buffering applies again.
            _lastPlayedSequence = 0;
        }
    }

    private static bool IsSequenceOlder(ushort a, ushort b)
    {
        // The difference is taken mod 65536 and read as signed, so sequence wrap is handled.
        // Example: a = 2 and b = 65534 gives +4, so 2 counts as newer. a = 65534 and b = 2 gives
        // -4, so it counts as older.
        return (short)(a - b) < 0;
    }

    /// <summary>
    /// The count is read under the lock because other threads may be adding or playing packets at
    /// the same time.
    /// </summary>
    public int Count
    {
        get
        {
            lock (_lock)
                return _buffer.Count;
        }
    }
}
