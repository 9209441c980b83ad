using CommunityToolkit.Mvvm.ComponentModel;
using MivoNia.Presentation.Tiles;
using MivoNia.Wpf.Controls;

namespace MivoNia.App.ViewModels.Groups.Tiles;

/// <summary>Плитка графика группы — вид «График»; конкретную величину выбирают в её настройках, служебные значения линий берутся у группы.</summary>
public sealed partial class ChartTileViewModel : TileViewModel
{
    [ObservableProperty] private string quantity;
    [ObservableProperty] private IReadOnlyList<TrendPoint> points = Array.Empty<TrendPoint>();
    [ObservableProperty] private double minimum = double.NaN;
    [ObservableProperty] private double maximum = double.NaN;
    [ObservableProperty] private double hysteresisLow = double.NaN;
    [ObservableProperty] private double hysteresisHigh = double.NaN;
    [ObservableProperty] private string unit = "кВт";

    public ChartTileViewModel(TileDashboardViewModel owner, TileLayout layout) : base(owner, TileKind.Chart, layout)
    {
        // A layout without a saved quantity charts active power.
        quantity = layout.Quantity ?? "p";
    }

    /// <summary>Выбор величины есть только с реактивной мощностью — иначе настройки графика пустые.</summary>
    public override bool HasSettings => Owner.Context.HasReactive;

    public override void Refresh()
    {
        var load = Owner.Load;
        // Any value other than "q" falls through to active power.
        if (Quantity == "q")
        {
            Title = "Нагрузка за 15 с: Q (L «+», C «−»)";
            Points = load.ReactiveTrendPoints;
            // NaN clears the scale and hysteresis values left from active-power mode so they do
            // not carry over to reactive power.
            Minimum = Maximum = double.NaN;
            HysteresisLow = HysteresisHigh = double.NaN;
            Unit = "квар";
            return;
        }
        // В «Авто» ведётся нагрузка на выбранном источнике: шкала и линии берутся у него.
        Title = load.IsAutoMode ? "Нагрузка на источнике за 15 с" : "Нагрузка за 15 с: P";
        Points = load.TrendPoints;
        Minimum = load.TrendMinimum;
        Maximum = load.TrendMaximum;
        HysteresisLow = load.HysteresisLow;
        HysteresisHigh = load.HysteresisHigh;
        Unit = load.ActualUnit;
    }

    public override TileSettingsViewModel CreateSettings() => new ChartSettingsViewModel(this);

    protected override void Save(TileLayout layout) => layout.Quantity = Quantity;
}
