/*
 * Backs a numeric tile that shows either a power quantity, taken from the group total or from one
 * meter, or a raw device parameter, with an optional norm and the deviation from it. Refresh is
 * the entry point: it sends parameter tiles to RefreshParameter, and otherwise picks the values,
 * builds the caption, asks Measure for the value, decimals and gauge, applies the thousands
 * divider, shows the number and load marks, and ends in ShowNorm. Changing any of the four
 * settings resets the three StableNumber displays. Save writes the same settings back into the
 * TileLayout that the constructor reads.
 */
using System;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using MivoNia.Core;
using MivoNia.Core.Codes;
using MivoNia.Core.Model;
using MivoNia.Presentation;
using MivoNia.Presentation.Tiles;
using MivoNia.Runtime.Groups;
using QuantityCode = MivoNia.Core.Codes.Quantity;

namespace MivoNia.App.ViewModels.Groups.Tiles;

/// <summary>
/// Цифровая плитка: величина группы или прибора, норма и отклонение.
/// </summary>
public sealed partial class ValueTileViewModel : TileViewModel
{
    /// <summary>
    /// Берёт сохранённые вид и величину.
    /// </summary>
    /// <param name="owner">Владелец экрана.</param>
    /// <param name="layout">Сохранённый макет.</param>
    public ValueTileViewModel(TileDashboardViewModel owner, TileLayout layout)
        : base(owner, TileKind.Value, layout)
    {
        // A layout without settings opens as "p" from the group total "sum", and a null Thousands
        // flag counts as off.
        quantity = layout.Quantity ?? "p";
        source = layout.Source ?? "sum";
        norm = layout.Norm;
        thousands = layout.Thousands == true;
    }

    /// <summary>
    /// Settings of the tile; each change runs one of the OnChanged hooks below.
    /// </summary>
    [ObservableProperty] private string quantity;
    [ObservableProperty] private string source;
    [ObservableProperty] private double? norm;
    [ObservableProperty] private bool thousands;

    /// <summary>
    /// У плитки есть настройки.
    /// </summary>
    public override bool HasSettings => true;

    /// <summary>
    /// Плитка цифровая.
    /// </summary>
    public override bool IsDigital => true;

    /// <summary>
    /// Число показывается в тысячах.
    /// </summary>
    public bool IsScaled => Thousands && TileQuantities.SupportsThousands(Quantity);

    /// <summary>
    /// Сбрасывает числа плитки.
    /// </summary>
    private void ResetNumbers()
    {
        // All three are reset together because both deviations depend on the same quantity, source
        // and norm as the main number.
        Number.Reset();
        Deviation.Reset();
        DeviationPercent.Reset();
    }

    /// <summary>
    /// After any setting changes, the numbers held for the old setting are cleared before the next
    /// Refresh.
    /// </summary>
    partial void OnQuantityChanged(string value) => ResetNumbers();

    partial void OnSourceChanged(string value) => ResetNumbers();

    partial void OnNormChanged(double? value) => ResetNumbers();

    partial void OnThousandsChanged(bool value) => ResetNumbers();

    /// <summary>
    /// Плитка показывает параметр прибора.
    /// </summary>
    public bool IsParameter => Quantity == "param";

    /// <summary>
    /// Обновляет число и подписи плитки.
    /// </summary>
    public override void Refresh()
    {
        if (IsParameter)
        {
            RefreshParameter();
            return;
        }

        IsText = false;
        ValueToolTip = null;

        // Any Source other than "sum" is matched against meter keys, ignoring case; if no key
        // matches, meter stays null and the group total is used under a caption without a meter
        // name.
        var meter = Source == "sum" ? null : Owner.Group.Measurement.Meters.FirstOrDefault(item =>
            item.Key.Equals(Source, StringComparison.OrdinalIgnoreCase));
        // A meter without values and a group without a measurement that has data both fall back to
        // PowerValues.Empty.
        var values = meter != null
            ? meter.Values ?? PowerValues.Empty
            : Owner.Load.LastMeasurement is { HasData: true } last ? last.Sec1 : PowerValues.Empty;
        var direct = Owner.Load.IsDirectCurrent;

        Title = meter == null
            ? TileQuantities.Caption(Quantity, direct)
            : TileQuantities.Caption(Quantity, direct) + " — " + meter.Meter.Name;

        var (shown, fixedDecimals, gauge) = Measure(values, meter);
        // Norm is kept in base units and scaled only for display: with thousands on, a norm of
        // 12500 is shown as 12.5.
        var divider = IsScaled ? 1000.0 : 1.0;
        double? normShown = Norm == null ? null : Norm / divider;

        // The second argument is the norm when one is set, otherwise the gauge maximum, scaled by
        // the same divider as the value.
        Number.Show(shown is null ? null : shown / divider,
            normShown ?? (gauge is null ? null : gauge / divider), fixedDecimals, false);

        var unit = TileQuantities.Unit(Quantity, IsScaled);
        MarkText = string.Empty;
        UnitText = unit;
        // The load kind is judged from the reactive power rounded to two decimals; when OfReactive
        // returns null the unit gets no mark.
        if (Quantity == "q" && values.Q is { } reactive)
        {
            var kind = LoadKinds.OfReactive(Math.Round(reactive, 2));
            if (kind != null)
                UnitText = unit + LoadKinds.ToMark(kind.Value);
        }
        // The power factor tile puts its mark in MarkText instead of the unit, with the inductive
        // fill for inductive load and the capacitive fill for any other kind.
        if (Quantity == "pf" && Fmt.PowerFactorKind(values.PF, values.P, values.Q) is { } loadKind)
        {
            MarkText = LoadKinds.ToMark(loadKind);
            MarkFill = loadKind == LoadKind.Inductive ? TileFill.Inductive : TileFill.Capacitive;
        }

        // ShowNorm receives the already scaled value, so the deviation uses the same units as the
        // number shown.
        ShowNorm(shown is null ? null : shown / divider, normShown, fixedDecimals, unit);
    }

    /// <summary>
    /// Показывает норму и отклонение от неё.
    /// </summary>
    private void ShowNorm(double? shown, double? normShown, int? fixedDecimals, string unit)
    {
        HasNorm = normShown.HasValue;
        // Without a norm, NormText and both deviation numbers keep their previous contents.
        if (normShown is not { } norm)
            return;

        // Decimals come from Measure when fixed, otherwise from the size of the norm.
        NormText = "норма " + StableFormat(norm,
            fixedDecimals ?? StableNumber.DecimalsFor(Math.Abs(norm))) + (unit.Length > 0 ? " " + unit : string.Empty);
        DeviationUnit = unit;
        Deviation.Show(shown is null ? null : shown - norm, norm, fixedDecimals, true);
        HasPercent = norm != 0;
        // The percentage is taken against the absolute norm: shown 11 with norm 10 gives 10, and
        // shown -11 with norm -10 gives -10. A zero norm gives no percentage.
        DeviationPercent.Show(HasPercent && shown is { } value ? (value - norm) / Math.Abs(norm) * 100 : null, null, 1, true);
    }

    /// <summary>
    /// Читает параметр напрямую.
    /// </summary>
    private void RefreshParameter()
    {
        MarkText = string.Empty;
        // An unknown parameter leaves a generic caption, no unit, no norm and an empty number.
        var found = Owner.FindParameter(Source);
        if (found == null)
        {
            Title = TileQuantities.Caption("param", false);
            UnitText = string.Empty;
            IsText = false;
            ValueToolTip = null;
            HasNorm = false;
            Number.Show(null, null, null, false);
            return;
        }

        var module = found.Controller;
        var parameter = found.Parameter;
        var device = module.Device.Device;
        // The device name is added to the caption only when the screen has several devices.
        Title = Owner.HasSeveralDevices ? parameter.Name + " — " + device.Name : parameter.Name;
        ValueToolTip = $"{device.DisplayName} · {parameter.GroupTitle} · {parameter.Name} (регистр {parameter.Address})";
        var raw = module.Value(parameter);

        // Coded parameters are shown as formatted text, or "—" when the device has no value yet.
        if (parameter.IsCode)
        {
            IsText = true;
            ValueText = raw is { } code ? parameter.Format(code) : "—";
            UnitText = string.Empty;
            HasNorm = false;
            return;
        }

        IsText = false;
        // Decimals come from the parameter when set; otherwise F32 values and fractional scales
        // get free decimals, and integer scales of other types get 0, so a scale of 0.1 gives null
        // and a scale of 1 gives 0.
        var decimals = parameter.Decimals ?? (parameter.Type == ParameterType.F32 || parameter.Scale != Math.Round(parameter.Scale) ? null : 0);
        // Parameter tiles use Norm unscaled; the thousands setting is not applied here.
        Number.Show(raw, Norm, decimals, false);
        UnitText = raw is null ? string.Empty : parameter.Unit;
        ShowNorm(raw, Norm, decimals, parameter.Unit);
    }

    /// <summary>
    /// Выбирает что поставить в плитку.
    /// </summary>
    private (double? Value, int? FixedDecimals, double? Gauge) Measure(PowerValues values,
        MeterSource? meter)
    {
        switch (Quantity)
        {
            case "u":
                // Voltage prefers the mean of the line-to-line values and falls back to the phase
                // voltages only when none of those is finite.
                return (Average(values[QuantityCode.Uab], values[QuantityCode.Ubc], values[QuantityCode.Uca])
                    ?? Average(values[QuantityCode.Ua], values[QuantityCode.Ub], values[QuantityCode.Uc]), null, null);
            case "i":
                return (Average(values[QuantityCode.Ia], values[QuantityCode.Ib], values[QuantityCode.Ic]), null, null);
            // The tile shows the size of reactive power; its sign is used in Refresh only to pick
            // the load mark.
            case "q" when values.Q is { } reactive:
                return (Math.Abs(reactive), null, Owner.Load.GaugeMaximum);
            case "q":
                return (null, null, Owner.Load.GaugeMaximum);
            case "pf":
                return (values.PF, 3, null);
        }

        var typed = default(QuantityCode);
        // Any code that does not parse is shown as active power P.
        if (!StateTexts.TryParseQuantity(Quantity, out typed))
            typed = QuantityCode.P;
        // P and S are drawn against the load gauge maximum, frequency gets two decimals, and DC
        // voltage uses the meter's nominal DC voltage, else the group's nominal voltage.
        return typed switch
        {
            QuantityCode.P or QuantityCode.S => (values[typed], null, Owner.Load.GaugeMaximum),
            QuantityCode.F => (values[typed], 2, null),
            QuantityCode.Udc => (values[typed], null,
                meter?.Meter.Dc?.NominalVoltage ?? Owner.Group.Measurement.NominalVoltage),
            _ => (values[typed], null, null),
        };
    }

    /// <summary>
    /// Число с заданным числом знаков после запятой.
    /// </summary>
    private static string StableFormat(double value, int decimals) => TextFormat.Fixed(value, decimals);

    /// <summary>
    /// Среднее по конечным значениям.
    /// </summary>
    private static double?
        Average(params double?[] items)
    {
        // Nulls, NaN and infinities are skipped: (230, null, NaN) averages to 230, and input with
        // nothing finite gives null.
        var values = items.Where(item => item is { } value && double.IsFinite(value)).Select(item => item!.Value).ToArray();
        return values.Length == 0 ? null : values.Average();
    }

    /// <summary>
    /// Настройка плитки.
    /// </summary>
    public override TileSettingsViewModel CreateSettings() => new ValueSettingsViewModel(this);

    /// <summary>
    /// Заносит вид и величину в макет.
    /// </summary>
    /// <param name="layout">Сохраняемый макет.</param>
    protected override void Save(TileLayout layout)
    {
        layout.Quantity = Quantity;
        layout.Source = Source;
        layout.Norm = Norm;
        // Thousands is stored only when it applies to the chosen quantity; otherwise null is
        // saved, which loads back as off.
        layout.Thousands = IsScaled ? true : null;
    }

    /// <summary>
    /// Display state written by Refresh, RefreshParameter and ShowNorm for the view.
    /// </summary>
    [ObservableProperty] private string unitText = string.Empty;
    [ObservableProperty] private string markText = string.Empty;
    [ObservableProperty] private TileFill markFill = TileFill.Inductive;
    [ObservableProperty] private bool hasNorm;
    [ObservableProperty] private bool hasPercent;
    [ObservableProperty] private string deviationUnit = string.Empty;
    [ObservableProperty] private string normText = string.Empty;
    [ObservableProperty] private bool isText;
    [ObservableProperty] private string valueText = "—";
    [ObservableProperty] private string? valueToolTip;

    /// <summary>
    /// Число в плитке с плавной сменой.
    /// </summary>
    public StableNumber Number { get; } = new();

    /// <summary>
    /// Отклонение от нормы.
    /// </summary>
    public StableNumber Deviation { get; } = new();

    /// <summary>
    /// Отклонение в процентах.
    /// </summary>
    public StableNumber DeviationPercent { get; } = new();
}
