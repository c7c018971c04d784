using System.Text.Json;

namespace ZentaTec.Shared.Providers.Abstractions;

/// <summary>
/// JSON settings shared by every protocol message, so both ends read and write the same shape.
/// </summary>
public static class ProtocolSerializer
{
    public static JsonSerializerOptions Options { get; } = new();
}
