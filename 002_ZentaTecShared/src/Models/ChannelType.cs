namespace ZentaTec.Shared.Models;

/// <summary>
/// Channel types supported by the server.
/// </summary>
public enum ChannelType
{
    /// <summary>
    /// Values are positional; add new types at the end to keep existing numeric values.
    /// </summary>
    Voice,
    Text,
    Spacer
}
