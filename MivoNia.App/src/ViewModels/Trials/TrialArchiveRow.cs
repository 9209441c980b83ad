using System.IO;
using System.Linq;
using MivoNia.Core;
using MivoNia.Core.Trials;

namespace MivoNia.App.ViewModels.Trials;

/// <summary>One row of the trial archive list. Pure derivation from the
/// persisted <see cref="TrialArchiveEntry"/>; the in-progress marker
/// (<c>.writing</c> extension) is read from the file path.</summary>
public sealed record TrialArchiveRow(
    TrialArchiveEntry Entry,
    string Date,
    string OutcomeText,
    Tone OutcomeTone)
{
    /// <summary>The protocol cell text; a dash when not resolvable.</summary>
    public string ProtocolText { get; init; } = "—";

    /// <summary>
    /// Read straight from the entry on each access, never stored separately in the row.
    /// </summary>
    public string Number => Entry.Number;
    public string Unit => Entry.Unit;
    public string Program => Entry.Program;
    /// <summary>
    /// Path.GetFileName keeps the extension, so an unfinished file still shows its ".writing"
    /// suffix here.
    /// </summary>
    public string FileName => Path.GetFileName(Entry.Path);

    /// <summary>True while the file still carries the <c>.writing</c>
    /// extension.</summary>
    public bool IsWriting => Entry.Path.EndsWith(".writing", System.StringComparison.OrdinalIgnoreCase);
}
