using CommunityToolkit.Mvvm.ComponentModel;

namespace MivoNia.App.ViewModels.Trials;

/// <summary>One row of the trial's derating table — a value and its percentage.</summary>
public sealed partial class DeratingRow : ObservableObject {
    /// <summary>
    /// Both are held as unparsed text, so any input, including blank, is accepted.
    /// </summary>
    [ObservableProperty] private string value = string.Empty;
    [ObservableProperty] private string percent = string.Empty;
}
