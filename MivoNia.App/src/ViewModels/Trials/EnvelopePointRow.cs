using CommunityToolkit.Mvvm.ComponentModel;
using MivoNia.Core.Trials;

namespace MivoNia.App.ViewModels.Trials;

/// <summary>
/// Одна точка огибающей — секунды от начала врезки и границы, что показаны на самописце.
/// Поля текстовые: запятая как в стандарте, пустое поле — ошибка на этой точке.
/// </summary>
public sealed partial class EnvelopePointRow : ObservableObject
{
    /// <summary>
    /// Time starts at "0" but the bounds start empty, so a fresh row fails parsing until both
    /// bounds are typed.
    /// </summary>
    [ObservableProperty]
    private string time = "0";

    [ObservableProperty]
    private string upper = string.Empty;

    [ObservableProperty]
    private string lower = string.Empty;

    public static EnvelopePointRow From(EnvelopePoint point) => new()
    {
        Time = TrialText.Number(point.TimeS, 3),
        Upper = TrialText.Number(point.Upper, 3),
        Lower = TrialText.Number(point.Lower, 3),
    };
}
