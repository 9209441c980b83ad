/*
 * Immutable description of one device write: the start address, word payload, write kind and
 * source, plus optional labels, field values, session, expiry time and attached conditions.
 */
namespace MivoNia.Runtime.Devices;

public sealed record DeviceCommand
{
    public required int Address { get; init; }

    public required ushort[] Words { get; init; }

    public required WriteKind Kind { get; init; }

    public required CommandSource Source { get; init; }

    public required string Action { get; init; }

    public string? Title { get; init; }

    public string? Target { get; init; }

    public string? DoneText { get; init; }

    public IReadOnlyDictionary<string, string>? Fields { get; init; }

    public long? Session { get; init; }

    public DateTimeOffset? Expires { get; init; }

    /// <summary>
    /// Defaults to an empty list when no conditions are given.
    /// </summary>
    public IReadOnlyList<CommandCondition> Conditions { get; init; } = Array.Empty<CommandCondition>();
}
