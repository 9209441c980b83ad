using CommunityToolkit.Mvvm.ComponentModel;

namespace MivoNia.App.ViewModels.Trials;

/// <summary>
/// Переход ручного пуска: ток в разрыве пуска и его длительность.
/// </summary>
public sealed partial class StartStageRow : ObservableObject
{
    /// <summary>
    /// Both values are kept as entered text and start empty.
    /// </summary>
    [ObservableProperty]
    private string current = string.Empty;

    [ObservableProperty]
    private string duration = string.Empty;
}
