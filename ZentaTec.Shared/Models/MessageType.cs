namespace ZentaTec.Shared.Models;

/// <summary>
/// Kinds of chat messages.
/// Values are positional; add new kinds at the end to keep existing numeric values.
/// </summary>
public enum MessageType
{
    Channel,
    Server,
    Private,
    System,
    Poke
}
