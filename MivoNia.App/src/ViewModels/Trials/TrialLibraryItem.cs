namespace MivoNia.App.ViewModels.Trials;

/// <summary>One trial as the library list shows it.</summary>
/// <param name="Id">The trial id.</param>
/// <param name="Title">The trial's name.</param>
/// <param name="BuiltIn">Whether the program ships with the software.</param>
/// <param name="Group">The trial's group.</param>
public sealed record TrialLibraryItem(string Id, string Title, bool BuiltIn, string Group = "")
{
    /// <summary>
    /// The row's icon: a lock for a built-in trial, which is not yours to rewrite, and an edit
    /// mark for your own trial.
    /// </summary>
    public string Icon => BuiltIn ? "\uE72E" : "\uE70F"; // lock : edit

    /// <summary>What the row's second line says: who wrote the trial.</summary>
    public string Kind => BuiltIn ? "по ГОСТ, только чтение" : "своя";
}
