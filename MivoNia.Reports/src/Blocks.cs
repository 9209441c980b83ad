using MivoNia.Core;

namespace MivoNia.Reports;

/// <summary>The verdict banner: a headline plus supporting detail lines.</summary>
public sealed record ReportVerdict(string Text, Tone Tone, IReadOnlyList<string> Details) : ReportBlock;

/// <summary>A signature line on the report.</summary>
public sealed record ReportSigner(string Role, string Name, string Position);

/// <summary>Signature block at the end of the report.</summary>
public sealed record ReportSignatures(IReadOnlyList<ReportSigner> Signers) : ReportBlock;

/// <summary>Forces a page / sheet break before the next block.</summary>
public sealed record ReportPageBreak : ReportBlock;

/// <summary>A side-by-side strip: field rows next to a highlight panel.</summary>
public sealed record ReportSideBySide(IReadOnlyList<ReportField> Rows, ReportHighlight Highlight) : ReportBlock;

/// <summary>The toned highlight panel: a headline value, its caption and an optional diagram.</summary>
public sealed record ReportHighlight(string Value, string Caption, Tone Tone, byte[]? Png = null,
                                     double ImageWidthCm = 0, double ImageHeightCm = 0,
                                     string? ImageCaption = null);
