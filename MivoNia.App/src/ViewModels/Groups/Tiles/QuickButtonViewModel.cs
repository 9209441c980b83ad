/*
 * Holds one quick-setpoint button's fixed setpoint value plus observable first and second text,
 * tooltip and current flag, which start empty or false and raise change notifications when they
 * are set later.
 */
using CommunityToolkit.Mvvm.ComponentModel;


using MivoNia.Presentation;
using MivoNia.Presentation.Tiles;

namespace MivoNia.App.ViewModels.Groups.Tiles;

/// <summary>Кнопка быстрой уставки: значение и подписи.</summary>
public sealed partial class QuickButtonViewModel(QuickSetpointValue value) : ObservableObject
{
    [ObservableProperty]
    private string first = string.Empty;

    [ObservableProperty]
    private string second = string.Empty;

    [ObservableProperty]
    private string toolTip = string.Empty;

    [ObservableProperty]
    private bool isCurrent;

    /// <summary>Значение уставки.</summary>
    public QuickSetpointValue Value { get; } = value;
}
