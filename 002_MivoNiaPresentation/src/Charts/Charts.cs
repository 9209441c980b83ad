using System.Collections.Generic;

namespace MivoNia.Presentation.Charts;

// ── Presenter/DTO types serialized onto the chart page.

public sealed record ChartLine(
    string Name, string Color, bool Dash, bool Steps,
    long[] T, double?[] V, double?[] Lo, double?[] Hi)
{
    public IReadOnlyDictionary<string, string>? Codes { get; init; }
    public int? Decimals { get; init; }
    /// <summary>
    /// Defaults to an empty string rather than null, so a line with no unit still carries a string
    /// value.
    /// </summary>
    public string Unit { get; init; } = "";
    public string? Pick { get; init; }
    public string? Hide { get; init; }
    // Not part of the serialized panel contract.
    [System.Text.Json.Serialization.JsonIgnore]
    public bool Thinned { get; init; }
}
public sealed record ChartRange(long From, long To);
// A `ctl` pick: `Hidden` seeds the line hidden;
// `Token` renders the chart-link param back as written (`2:kWr` /
// `2:-kWr`).
public sealed record ChartPick(int Window, string Key, bool Hidden = false)
{
    /// <summary>
    /// Only the minus after the colon marks hidden. Window and Key are written unchanged.
    /// </summary>
    public string Token => Hidden ? $"{Window}:-{Key}" : $"{Window}:{Key}";
}

// A line available to a default layout.
public sealed record ChartDefault(string Id, string Name, string Key);

// One group of default lines, in display order, with an optional title.
public sealed record ChartWindow(string? Title, IReadOnlyList<ChartDefault> Lines);

// A panel: `Title` above its axis, `Unit` beside it,
// `Height` is the plot height. `Integer` marks whole-number values.
public sealed record ChartPanel(string Title, string Unit, int Height,
                                IReadOnlyList<ChartLine> Lines)
{
    /// <summary>
    /// Sits outside the positional constructor, so a panel built without setting it has Integer
    /// false.
    /// </summary>
    public bool Integer { get; init; }
}
