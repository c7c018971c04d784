namespace ZentaTec.Shared.Models;

/// <summary>
/// Values are positional; reordering changes which stored number means ServerAdmin.
/// </summary>
public enum GroupType
{
    Regular,          // Normal user-defined groups
    Template,         // Built-in template groups
    Query,            // Query-specific (for ServerQuery connections)
    ServerAdmin       // Server administrators
}
