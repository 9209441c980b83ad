/*
 * Builds a per-tile snapshot of a group's supported load kinds, meter keys and setpoint ranges.
 * From copies these values out of a GroupController and its settings. The apparatus and parameter
 * lists are optional and read as empty when absent. Key lookups on them ignore case.
 */
using MivoNia.Core.Model;
using MivoNia.Core.Site;
using MivoNia.Runtime.Groups;

namespace MivoNia.Presentation.Tiles;

/// <summary>Por tile independente: capabilities + faixas vigentes do <see cref="GroupSettings"/>.</summary>
public sealed record TileContext(
    bool HasActive,
    bool HasInductive,
    bool HasCapacitive,
    IReadOnlyList<string> MeterKeys,
    double MaxKw,
    double StepKw,
    double MaxInductiveKvar = 0,
    double MaxCapacitiveKvar = 0,
    double StepKvar = 1,
    IReadOnlyList<double>? LegacyQuickKw = null,
    bool IsDirectCurrent = false,
    IReadOnlyList<TileApparatus>? ApparatusItems = null,
    IReadOnlyList<TileParameter>? ParameterItems = null)
{
    public bool HasReactive => HasInductive || HasCapacitive;

    public IReadOnlyList<TileApparatus> Apparatus =>
        ApparatusItems ?? [];

    public IReadOnlyList<TileParameter> Parameters =>
        ParameterItems ?? [];

    /// <summary>
    /// Returns null when no apparatus matches. With duplicate keys, the first match wins.
    /// </summary>
    public ApparatusView? ViewOf(string key) =>
        Apparatus.FirstOrDefault(item => item.Key.Equals(key, StringComparison.OrdinalIgnoreCase))?.View;

    public TileParameter? ParameterOf(string key) =>
        Parameters.FirstOrDefault(item => item.Key.Equals(key, StringComparison.OrdinalIgnoreCase));

    public bool Has(LoadKind kind)
    {
        // Any kind other than Active or Inductive falls to HasCapacitive, including undefined enum
        // values.
        return kind switch
        {
            LoadKind.Active => HasActive,
            LoadKind.Inductive => HasInductive,
            _ => HasCapacitive,
        };
    }

    public static TileContext From(GroupController group)
    {
        var settings = group.Settings;

        // Missing reactive maxima become 0 and a missing StepKvar becomes 1. No apparatus or
        // parameter lists are passed here, so Apparatus and Parameters come out empty.
        return new TileContext(
            group.Has(LoadKind.Active),
            group.Has(LoadKind.Inductive),
            group.Has(LoadKind.Capacitive),
            group.Measurement.Meters.Select(meter => meter.Key).ToArray(),
            settings.MaxSetpointKw,
            settings.StepKw,
            settings.MaxInductiveKvar ?? 0,
            settings.MaxCapacitiveKvar ?? 0,
            settings.StepKvar ?? 1,
            settings.QuickSetpointsKw,
            group.Measurement.IsDirectCurrent);
    }
}
