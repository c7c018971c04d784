namespace ZentaTec.Shared.Models;

/// <summary>
/// Kinds of chat messages.
/// </summary>
public enum MessageType
{
    /// <summary>
    /// Values are positional; add new kinds at the end to keep existing numeric values.
    /// </summary>
    Channel,
    Server,
    Private,
    System,
    Poke
}
