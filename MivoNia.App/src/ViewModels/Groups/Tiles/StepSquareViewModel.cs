using CommunityToolkit.Mvvm.ComponentModel;
using MivoNia.Core.Model;
using MivoNia.Presentation.States;

namespace MivoNia.App.ViewModels.Groups.Tiles;

/// <summary>
/// Квадрат шага.
/// </summary>
public sealed partial class StepSquareViewModel : ObservableObject
{
    /// <summary>
    /// Создаёт квадрат шага.
    /// </summary>
    /// <param name="kind">Шаг.</param>
    public StepSquareViewModel(LoadKind kind)
    {
        Kind = kind;
        // The tooltip starts empty rather than null, because the property is a non-nullable
        // string.
        toolTip = string.Empty;
    }

    /// <summary>
    /// Шаг.
    /// </summary>
    public LoadKind Kind { get; }

    [ObservableProperty] private StepSquareState state;
    [ObservableProperty] private string toolTip;
}
