using MivoNia.Core;

namespace MivoNia.Reports;

/// <summary>
/// A PNG image block sized in centimetres.
/// </summary>
public sealed record ReportImage(byte[] Png, double WidthCm, double HeightCm,
                                  string? Caption = null) : ReportBlock;

/// <summary>
/// A table block; Small defaults to false. The header row repeats on every page the table runs
/// onto unless RepeatHeader is false.
/// </summary>
public sealed record ReportTable(
    IReadOnlyList<ReportColumn> Columns,
    IReadOnlyList<IReadOnlyList<ReportCell>> Rows,
    bool Small = false,
    bool RepeatHeader = true) : ReportBlock;
