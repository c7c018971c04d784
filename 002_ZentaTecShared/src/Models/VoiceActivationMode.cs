namespace ZentaTec.Shared.Models;

/// <summary>
/// Voice activation mode for microphone transmission.
/// </summary>
public enum VoiceActivationMode
{
    /// <summary>
    /// Transmit only when PTT key is pressed.
    /// </summary>
    PushToTalk,
    
    /// <summary>
    /// Transmit when voice is detected (VAD threshold).
    /// </summary>
    VoiceActivity,
    
    /// <summary>
    /// Transmit continuously (no detection).
    /// </summary>
    Continuous
}
