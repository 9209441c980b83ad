using CommunityToolkit.Mvvm.ComponentModel;
using MivoNia.Core.Model;
using MivoNia.Core.Site;
using MivoNia.Presentation.Tiles;
using MivoNia.Runtime.Groups;

namespace MivoNia.App.ViewModels.Groups.Tiles;

/// <summary>
/// Полоска измерения: факт, заданная мощность и шкала для выбранной
/// величины (P, Q или S), горизонтально или вертикально.
/// </summary>
public sealed partial class BarTileViewModel : TileViewModel
{
    [ObservableProperty]
    private string quantity;

    [ObservableProperty]
    private bool isVertical;

    /// <summary>
    /// Измеренное значение (факт). Нет измерения — NaN, полоска показывает
    /// пустое деление.
    /// </summary>
    [ObservableProperty]
    private double value = double.NaN;

    /// <summary>Заданная мощность — отметка на полоске.</summary>
    [ObservableProperty]
    private double setpoint = double.NaN;

    /// <summary>Верхняя граница полоски.</summary>
    [ObservableProperty]
    private double maximum = 100.0;

    /// <summary>Допуск вокруг заданной мощности или NaN.</summary>
    [ObservableProperty]
    private double tolerance = double.NaN;

    /// <summary>Нижняя граница гистерезиса авторегулятора (АВТО) или NaN.</summary>
    [ObservableProperty]
    private double hysteresisLow = double.NaN;

    /// <summary>Верхняя граница гистерезиса авторегулятора (АВТО) или NaN.</summary>
    [ObservableProperty]
    private double hysteresisHigh = double.NaN;

    /// <summary>
    /// The base class is told about orientation changes because Variant depends on IsVertical.
    /// </summary>
    partial void OnIsVerticalChanged(bool value) => OnVariantChanged();

    [ObservableProperty]
    private string unit = "кВт";

    [ObservableProperty]
    private string setpointCaption = "задано";

    public override bool HasSettings => true;

    /// <summary>Вариант раскладки: вертикальный или горизонтальный.</summary>
    protected override string Variant => IsVertical ? "vertical" : "horizontal";
    /// <summary>Заливка полоски: индуктивная реактивная нагрузка окрашивается отдельно.</summary>
    [ObservableProperty]
    private TileFill fill;

    public BarTileViewModel(TileDashboardViewModel owner, TileLayout layout)
        : base(owner, TileKind.Bar, layout)
    {
        // A layout without a quantity shows active power.
        quantity = layout.Quantity ?? "p";
        isVertical = layout.Orientation == "vertical";
    }

    public override void Refresh()
    {
        LoadPanelViewModel load = Owner.Load;
        var group = Owner.Group;
        GroupState state = group.State;
        GroupSettings settings = group.Settings;
        // Only the Sec1 reading is used. With no measurement, the Q and S values become NaN and
        // the character is unknown.
        PowerValues? power = load.LastMeasurement?.Sec1;

        // Q is rounded to two decimals before classification, so a reading like 0.004 is
        // classified as 0.
        LoadKind? measuredCharacter = power?.Q is not { } measuredQ
            ? null
            : LoadKinds.OfReactive(Math.Round(measuredQ, 2));

        switch (Quantity)
        {
            case "q":
                Title = TileQuantities.PowerCaption("q");
                // Установленный характер нагрузки, иначе измеренный, иначе по
                // оснащению группы.
                LoadKind installedKind = state.InstalledCharacter
                    ?? measuredCharacter
                    ?? (group.Has(LoadKind.Capacitive) ? LoadKind.Capacitive : LoadKind.Inductive);
                // The bar shows the magnitude only. The direction is carried by the unit mark and
                // the fill.
                Value = power?.Q is { } reactive ? Math.Abs(reactive) : double.NaN;
                // The installed reactive power is converted from var to kvar and made positive
                // like the measured value, e.g. -50000 var becomes 50.
                Setpoint = Math.Abs(state.InstalledVar) / 1000.0;
                // Диапазон — по потолку реактивной уставки, иначе по номиналу группы.
                double maxKvar = settings.MaxReactiveKvar(installedKind);
                // A ceiling of zero or less falls back to the nominal rating. The scale never
                // drops below 1, even if both are zero.
                Maximum = Math.Max(1.0,
                    maxKvar > 0 ? maxKvar : group.NominalReactiveVar(installedKind) / 1000.0);
                // Unlike installedKind, the unit has no fallback to the group's equipment. With no
                // character known, it stays plain "квар".
                LoadKind? kind = measuredCharacter ?? state.InstalledCharacter;
                Unit = kind is null ? "квар" : LoadKinds.UnitWithMark(kind.Value);
                // Только индуктивная составляющая окрашивается; ёмкостная идёт
                // обычной заливкой.
                Fill = (measuredCharacter ?? installedKind) == LoadKind.Inductive ? TileFill.Inductive : TileFill.Active;
                Tolerance = load.MinimumStepKvar(installedKind);
                SetpointCaption = "задано";
                // Hysteresis bounds are shown only for active power.
                HysteresisLow = HysteresisHigh = double.NaN;
                break;
            case "s":
                Title = TileQuantities.PowerCaption("s");
                Value = power?.S ?? double.NaN;
                // Apparent power is converted from VA to kVA.
                Setpoint = state.Installed.ApparentVa / 1000.0;
                // Шкала — по потолку полной мощности, иначе по потолку активной уставки.
                Maximum = Math.Max(1.0, settings.MaxSetpointKva ?? settings.MaxSetpointKw);
                Unit = "кВА";
                Fill = TileFill.Active;
                Tolerance = double.NaN;
                SetpointCaption = "задано";
                HysteresisLow = HysteresisHigh = double.NaN;
                break;
            // Any quantity other than "q" or "s" is shown as active power.
            default:
                Title = load.IsAutoMode ? "P Нагрузка на источнике" : TileQuantities.PowerCaption("p", load.IsDirectCurrent);
                // Active power takes its values ready-made from the load panel, including the
                // auto-mode caption and hysteresis.
                Value = load.ActualKw;
                Setpoint = load.SetpointKw;
                Maximum = load.GaugeMaximum;
                Unit = load.ActualUnit;
                Fill = TileFill.Active;
                Tolerance = load.ToleranceKw;
                SetpointCaption = load.IsAutoMode ? load.AutoSetpointCaption : "задано";
                HysteresisLow = load.HysteresisLow;
                HysteresisHigh = load.HysteresisHigh;
                break;
        }
    }

    public override bool IsDigital => true;

    public override TileSettingsViewModel CreateSettings() => new BarSettingsViewModel(this);

    protected override void Save(TileLayout layout)
    {
        layout.Quantity = Quantity;
        layout.Orientation = IsVertical ? "vertical" : "horizontal";
    }
}
