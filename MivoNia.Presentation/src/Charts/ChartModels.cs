namespace MivoNia.Presentation.Charts;

/// <summary>
/// Times are Unix milliseconds, parallel to Values, and a null value breaks the line. Low and High
/// are null when no band is drawn.
/// </summary>
public sealed record ChartLine(string Name, string Color, bool Dash, bool Step,
    long[] Times, double?[] Values, double?[]? Low = null, double?[]? High = null)
{
    public string Unit { get; init; } = string.Empty;

    public IReadOnlyDictionary<string, string>? Codes { get; init; }

    /// <summary>
    /// Set only for parameters without codes.
    /// </summary>
    public int? Decimals { get; init; }

    public string? Pick { get; init; }

    /// <summary>
    /// Token that hides this default line. Null for added lines.
    /// </summary>
    public string? Hide { get; init; }

    // Not part of the serialized panel contract.
    [System.Text.Json.Serialization.JsonIgnore]
    public bool Thinned { get; init; }
}

public sealed record ChartPanel(string Title, string Unit, int Height, IReadOnlyList<ChartLine> Lines)
{
    public bool Integer { get; init; }
}

public sealed record ChartLane(string Name, string Color, IReadOnlyList<ChartMark> Marks);

/// <summary>
/// Times are Unix milliseconds, and End is null for marks without an end.
/// </summary>
public sealed record ChartMark(long Start, long? End, string Text, bool OpenStart = false,
    bool OpenEnd = false);

public sealed record ChartRow(long T, string Lane, string Text);

public sealed record ChartDefault(string Id, string Title, string? Key = null);

public sealed record ChartWindow(string Title, IReadOnlyList<ChartDefault> Lines);

public sealed record ChartRange(long From, long To);

public sealed record ChartSegment(string Workplace, long From, long To);

public sealed record ChartView(long From, long To, bool Detail,
    IReadOnlyList<ChartPanel> Panels, IReadOnlyList<ChartLane> Lanes,
    IReadOnlyList<ChartRow> Rows, int TotalRows, IReadOnlyList<string> Notes,
    IReadOnlyList<ChartSegment> Segments)
{
    /// <summary>
    /// Milliseconds per point after reduction. 0 means raw records.
    /// </summary>
    public long Step { get; init; }

    /// <summary>
    /// Fine lists ranges backed by records, and Coarse lists ranges filled from minute summaries.
    /// </summary>
    public IReadOnlyList<ChartRange> Fine { get; init; } = Array.Empty<ChartRange>();

    public IReadOnlyList<ChartRange> Coarse { get; init; } = Array.Empty<ChartRange>();
}
