/*
 * Maps MeasurementMode to the lowercase keys stored in GroupMeasurementDefinition.Mode and to
 * display captions, and parses those keys back.
 */
namespace MivoNia.Core.Site;

/// <summary>Canonical keys of <see cref="MeasurementMode"/> in the document.</summary>
public static class MeasurementModes
{
    public static string ToKey(this MeasurementMode mode) => mode switch
    {
        MeasurementMode.None => "none",
        MeasurementMode.Single => "single",
        MeasurementMode.Sum => "sum",
        _ => throw new ArgumentOutOfRangeException(nameof(mode)),
    };

    /// <summary>
    /// Compares the key of each enum value case-insensitively, so "SUM" parses as Sum. A null or
    /// unknown key returns false and sets mode to None.
    /// </summary>
    public static bool TryParse(string? key, out MeasurementMode mode)
    {
        foreach (var candidate in Enum.GetValues<MeasurementMode>())
        {
            if (string.Equals(candidate.ToKey(), key, StringComparison.OrdinalIgnoreCase))
            {
                mode = candidate;
                return true;
            }
        }

        mode = MeasurementMode.None;
        return false;
    }

    /// <summary>
    /// Unlike ToKey, an undefined value does not throw here; it is shown by its enum name.
    /// </summary>
    public static string ToText(this MeasurementMode mode) => mode switch
    {
        MeasurementMode.None => "Без измерений",
        MeasurementMode.Single => "Один измеритель",
        MeasurementMode.Sum => "Сумма измерителей",
        _ => mode.ToString(),
    };
}
