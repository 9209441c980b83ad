/*
 * View models for a group's meter cards. MeasurementCell shows one quantity's value, in a unit
 * picked from GroupUnits where the quantity allows it. DcMeterCardViewModel builds three such
 * cells (voltage, current, power) and one instrument row for the voltmeter, then one per ammeter.
 * Refresh reads the device's current state, fills the cells and sets each instrument's text and
 * tone from the link flags.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using MivoNia.Core;
using MivoNia.Core.Codes;
using MivoNia.Core.Model;
using MivoNia.Presentation;
using MivoNia.Presentation.States;
using MivoNia.Runtime.Devices;
using MivoNia.Runtime.Groups;

namespace MivoNia.App.ViewModels.Groups;

public sealed record MeasurementSourceOption(string Key, string Caption, MeterSource Meter);

/// <summary>Плитка измерения в выбранных единицах.</summary>
public sealed partial class MeasurementCell(Quantity quantity) : ObservableObject
{
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Header))]
    private string unit = StateTexts.ToUnit(quantity);

    [ObservableProperty] private string mark = string.Empty;

    public Quantity Quantity { get; } = quantity;

    public string Caption => StateTexts.ToCaption(Quantity);

    /// <summary>
    /// An empty unit leaves just the caption, with no trailing comma.
    /// </summary>
    public string Header => Unit.Length is 0 ? Caption : $"{Caption}, {Unit}";

    public StableNumber Number { get; } = new();

    public void Show(double? value, GroupUnits units, double? scale = null, string mark = "")
    {
        // A non-null key means the unit is selectable, so both the unit text and the divisor come
        // from GroupUnits. A null key keeps the fixed unit and a factor of 1.
        string? key = ThousandsKey(Quantity);
        Unit = key is null ? StateTexts.ToUnit(Quantity) : units.Unit(key);
        Mark = mark;

        // Power factor, F and THD use fixed decimals and are never divided by the factor.
        switch (Quantity)
        {
            case Quantity.PF:
                Number.Show(value, decimals: 2);
                return;
            case Quantity.F:
                Number.Show(value, decimals: 3);
                return;
        }
        if (StateTexts.IsThd(Quantity))
        {
            Number.Show(value, decimals: 1);
            return;
        }
        // If Factor were 1000, a value of 2500 would show as 2.5. The scale is divided by the same
        // factor, so value and scale stay in one unit. A null value stays null through the
        // division.
        double factor = key is null ? 1 : units.Factor;
        Number.Show(value / factor, scale is null ? null : scale.Value / factor);
    }

    /// <summary>Ключ множителя из <see cref="GroupUnits"/> для плитки, если единица выбирается.</summary>
    private static string? ThousandsKey(Quantity quantity) => quantity switch
    {
        Quantity.Ua or Quantity.Ub or Quantity.Uc
            or Quantity.Uab or Quantity.Ubc or Quantity.Uca or Quantity.Udc => "u",
        Quantity.Ia or Quantity.Ib or Quantity.Ic or Quantity.Idc => "i",
        Quantity.P => "p",
        Quantity.Q => "q",
        Quantity.S => "s",
        _ => null,
    };
}

/// <summary>Встроенная карточка ввода постоянного тока: итоговые значения и состояния вольтметра и амперметров.</summary>
public sealed partial class DcMeterCardViewModel : ObservableObject
{
    private readonly MeterSource meter;
    private readonly DcMeterModel dc;
    private readonly GroupUnits units;

    public DcMeterCardViewModel(MeterSource meter, GroupUnits units)
    {
        this.meter = meter;
        this.units = units;
        dc = meter.Meter.Dc;

        Values = [new MeasurementCell(Quantity.Udc), new MeasurementCell(Quantity.Idc), new MeasurementCell(Quantity.P)];

        List<DcInstrumentViewModel> instruments = [new DcInstrumentViewModel("Вольтметр")];
        // The voltmeter is always first, so ammeter i sits at Instruments[i + 1]. Refresh relies
        // on this order.
        instruments.AddRange(dc.Ammeters.Select((_, index) => new DcInstrumentViewModel(dc.AmmeterName(index))));
        Instruments = [.. instruments];
    }

    public string Title => meter.Title;

    public string Caption => $"Ввод «{dc.Input.Name}» · Uном {Fmt.Number(dc.NominalVoltage, "0.###")} В · {(dc.Ammeters.Count is 1 ? "1 амперметр" : $"амперметров: {dc.Ammeters.Count}")}";

    public IReadOnlyList<MeasurementCell> Values { get; }
    public IReadOnlyList<DcInstrumentViewModel> Instruments { get; }

    public void Refresh(double powerScale)
    {
        DeviceRuntimeState state = meter.Device.State;
        PowerValues? values = meter.ValuesOf(state);
        // The voltage cell is scaled against the nominal voltage, current has no scale, and power
        // uses the scale the caller passes in.
        Values[0].Show(values?[Quantity.Udc], units, dc.NominalVoltage);
        Values[1].Show(values?[Quantity.Idc], units);
        Values[2].Show(values?.P, units, powerScale);

        // With no values, the links are not read, and every instrument gets a null online state.
        DcLinkState? links = values is null ? null : meter.ReadingOf(state)?.Links;
        Show(Instruments[0], links?.Voltmeter, dc.Voltmeter);
        for (int i = 0; i < dc.Ammeters.Count; i++)
        {
            // The reading may list fewer ammeters than are configured; the extra ones get null
            // instead of an index error.
            Show(Instruments[i + 1], links is not null && i < links.Ammeters.Count ? links.Ammeters[i] : null, dc.Ammeters[i]);
        }
    }

    private static void Show(DcInstrumentViewModel instrument, bool? online, AlarmBitModel? bit)
    {
        (instrument.StateText, instrument.Tone) = GroupLooks.Instrument(online, bit);
    }
}

/// <summary>Состояние прибора ввода постоянного тока: вольтметра или амперметра.</summary>
public sealed partial class DcInstrumentViewModel(string name) : ObservableObject
{
    public string Name { get; } = name;
    /// <summary>
    /// Shows the dash until the first Refresh sets a real state.
    /// </summary>
    [ObservableProperty] private string stateText = "—";
    [ObservableProperty] private Tone tone = Tone.Neutral;
}
