/*
 * Fixed archive periods, each a label and a day count.
 */
namespace MivoNia.App.Services;

/// <summary>
/// The fixed archive time presets.
/// </summary>
public sealed record ArchivePeriod(string Title, int? Days)
{
    /// <summary>
    /// The last preset has a null day count.
    /// </summary>
    public static IReadOnlyList<ArchivePeriod> All { get; } =
    [
        new("за сутки", 1),
        new("за 3 сут", 3),
        new("за 7 сут", 7),
        new("за 30 сут", 30),
        new("весь архив", null),
    ];

    /// <summary>
    /// Lists and combos show the label.
    /// </summary>
    public override string ToString() => Title;
}
