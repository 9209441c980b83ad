/*
 * Status of one wizard page: Set turns the found problems into a mark, a tone and a text, where
 * any error outranks warnings and an empty list means success. Clear returns the page to its
 * unchecked state.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using MivoNia.Core;

namespace MivoNia.App.ViewModels.Trials;

/// <summary>One page of a trial wizard, reporting incorrect items.</summary>
public sealed partial class TrialLaunchPage(int index, string title) : ObservableObject
{
    public const string Ok = "\uE73E";
    public const string Warning = "\uE7BA";
    public const string Error = "\uE711";

    public int Index { get; } = index;

    public string Title { get; } = title;

    [ObservableProperty]
    private string mark = string.Empty;

    [ObservableProperty]
    private Tone markTone;

    [ObservableProperty]
    private string? issues;

    /// <summary>Writes the previously found problems in the page.</summary>
    internal void Set(IReadOnlyCollection<(string Text, bool Error)> problems)
    {
        (Mark, MarkTone) = problems.Any(problem => problem.Error) ? (Error, Tone.Danger)
            : problems.Count > 0 ? (Warning, Tone.Warning)
            : (Ok, Tone.Success);
        // An empty list still gets text, so a checked clean page differs from a cleared one, whose
        // Issues is null.
        Issues = problems.Count == 0 ? "Всё заполнено." : string.Join(Environment.NewLine, problems.Select(problem => problem.Text));
    }

    internal void Clear()
    {
        Mark = string.Empty;
        MarkTone = Tone.None;
        Issues = null;
    }
}
