/*
 * Maps setpoint modes to short keys and back, and to display labels. Parsing checks the known mode
 * list in order.
 */
namespace MivoNia.Core.Steps;

public static class SetpointModes
{
    /// <summary>
    /// TryParse searches only these modes, so a mode left out here can never be parsed.
    /// </summary>
    public static IReadOnlyList<SetpointMode> All { get; } =
    [
        SetpointMode.ActiveReactive,
        SetpointMode.ActivePowerFactor,
        SetpointMode.ApparentPowerFactor,
    ];

    public static string ToKey(this SetpointMode mode) => mode switch
    {
        SetpointMode.ActiveReactive => "pq",
        SetpointMode.ActivePowerFactor => "pcos",
        SetpointMode.ApparentPowerFactor => "scos",
        _ => throw new ArgumentOutOfRangeException(nameof(mode)),
    };

    /// <summary>
    /// Matches keys case-insensitively, so "PCOS" gives ActivePowerFactor. A null or unknown key
    /// returns false and leaves mode at its default.
    /// </summary>
    public static bool TryParse(string? key, out SetpointMode mode)
    {
        foreach (var candidate in All)
        {
            if (!string.Equals(candidate.ToKey(), key, StringComparison.OrdinalIgnoreCase)) continue;
            mode = candidate;
            return true;
        }
        mode = default;
        return false;
    }

    /// <summary>
    /// Unlike ToKey, an undefined value falls back to its enum name instead of throwing.
    /// </summary>
    public static string ToText(this SetpointMode mode) => mode switch
    {
        SetpointMode.ActiveReactive => "P + Q",
        SetpointMode.ActivePowerFactor => "P + cos φ",
        SetpointMode.ApparentPowerFactor => "S + cos φ",
        _ => mode.ToString(),
    };

    public static bool UsesPowerFactor(this SetpointMode mode) => mode != SetpointMode.ActiveReactive;
}
