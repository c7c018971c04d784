namespace ZentaTec.Shared.Models;

/// <summary>
/// Spacer channel types for visual organization.
/// </summary>
public enum SpacerType
{
    /// <summary>
    /// Values are positional; add new kinds at the end.
    /// </summary>
    None,
    Line,
    DottedLine,
    DashLine,
    Custom
}

/// <summary>
/// Spacer channel alignment/style.
/// </summary>
public enum SpacerAlignment
{
    Left,
    Center,
    Right,
    Repeat
}
