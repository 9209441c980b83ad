using System.Linq;
using MivoNia.Core.Model;

namespace MivoNia.Core.Trials;

/// <summary>
/// Soll-Plan. Das Programm berechnet die Arbeitspunkte voraus. Fehler
/// sperren den Start, Warnungen führen ihn mit dem Vermerk in die
/// Niederschrift.
/// </summary>
public sealed record PreflightIssue(bool Error, string Text);

public sealed record PlannedStep(
    int Index,
    TrialStep Step,
    double FromPercent, double LevelPercent, double LevelKw, double PowerFactor,
    LoadKind Character,
    IReadOnlyList<double> Waypoints);

public sealed class TrialPreflightResult
{
    /// <summary>
    /// Errors and warnings share this list, and only the Error flag tells them apart.
    /// </summary>
    public List<PreflightIssue> Issues { get; } = new();
    public List<PlannedStep> Plan { get; } = new();

    /// <summary>
    /// Any single error blocks the start and warnings alone never do, so an empty issue list allows
    /// it.
    /// </summary>
    public bool CanStart => !Issues.Any(issue => issue.Error);
    public IEnumerable<string> Errors => Issues.Where(issue => issue.Error).Select(issue => issue.Text);
    public IEnumerable<string> Warnings => Issues.Where(issue => !issue.Error).Select(issue => issue.Text);
}
