using CommunityToolkit.Mvvm.ComponentModel;

namespace MivoNia.App.ViewModels.Groups.Tiles;

/// <summary>Быстрый выбор длины записи.</summary>
public sealed partial class RecordPresetViewModel(int seconds, string title) : ObservableObject
{
    /// <summary>
    /// Observable so a bound list shows which preset is currently chosen.
    /// </summary>
    [ObservableProperty]
    private bool isSelected;

    /// <summary>Длина записи в секундах.</summary>
    public int Seconds { get; } = seconds;

    /// <summary>Готовая строка для списка.</summary>
    public string Title { get; } = title;
}
