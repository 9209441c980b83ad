/*
 * Builds the digital measures tile from the load panel's latest measurement: a chosen main power
 * quantity, the other two power quantities, voltage, current, frequency and power factor. Refresh
 * reads the first-section values, or empty values when there is no data, and divides them by 1000
 * in thousands mode. It then pushes each value into its StableNumber and sets the matching
 * caption, unit and label. Quantity and Thousands are read from the layout at construction and
 * written back by Save, and changing either one resets the numbers it affects.
 */
using CommunityToolkit.Mvvm.ComponentModel;


using Codes = MivoNia.Core.Codes;


using MivoNia.Core.Model;


using MivoNia.Presentation;
using MivoNia.Presentation.Tiles;

namespace MivoNia.App.ViewModels.Groups.Tiles;

/// <summary>Цифровой блок измерений группы: главный показатель и два прочих.</summary>
public sealed partial class MeasuresTileViewModel : TileViewModel
{
    /// <summary>
    /// These are the three power keys, and the order of the remaining two comes from this array, so
    /// a main "q" gives others "p" then "s".
    /// </summary>
    private static readonly string[] Powers = ["p", "q", "s"];

    /// <summary>Главный показатель (ключ мощности: p, q или s).</summary>
    [ObservableProperty]
    private string quantity;

    /// <summary>Отображать в тысячах (кВт вместо Вт).</summary>
    [ObservableProperty]
    private bool thousands;

    /// <summary>Подпись главного показателя.</summary>
    [ObservableProperty]
    private string mainCaption = TileQuantities.PowerCaption("p", false);

    /// <summary>Единица главного показателя.</summary>
    [ObservableProperty]
    private string mainUnit = "кВт";

    /// <summary>Подпись первого прочего показателя.</summary>
    [ObservableProperty]
    private string firstOtherCaption = TileQuantities.PowerShortCaption("s", false, false);

    /// <summary>Подпись второго прочего показателя.</summary>
    [ObservableProperty]
    private string secondOtherCaption = TileQuantities.PowerShortCaption("q", false, false);

    /// <summary>Подпись напряжения: «Линейное U», «Фазное U» или «Напряжение U» (постоянный ток).</summary>
    [ObservableProperty]
    private string uLabel = "Линейное U, В";

    /// <summary>Подпись тока: средний по фазам или ток постоянного тока.</summary>
    [ObservableProperty]
    private string iLabel = "Ток I (средний), А";

    /// <summary>Отметка характера нагрузки по коэффициенту мощности, или пусто,
    /// когда характер не определён.</summary>
    [ObservableProperty]
    private string pfMark = string.Empty;

    /// <summary>Числа блока.</summary>
    public StableNumber Main { get; } = new();

    public StableNumber FirstOther { get; } = new();

    public StableNumber SecondOther { get; } = new();

    public StableNumber U { get; } = new();

    public StableNumber I { get; } = new();

    public StableNumber F { get; } = new();

    public StableNumber Pf { get; } = new();

    public MeasuresTileViewModel(TileDashboardViewModel owner, TileLayout layout)
        : base(owner, TileKind.Measures, layout)
    {
        // A missing layout quantity defaults to "p"; any other stored string is kept as is, and
        // Refresh displays "p" when the string is not one of Powers.
        quantity = layout.Quantity ?? "p";
        // Only an explicit true in the nullable layout flag turns thousands on.
        thousands = layout.Thousands == true;
    }

    public LoadPanelViewModel Load => Owner.Load;

    public override bool HasSettings => true;

    public override bool IsDigital => true;

    public override void Refresh()
    {
        var values = Load.LastMeasurement is { HasData: true } m
            ? m.Sec1
            : PowerValues.Empty;
        var divisor = Thousands ? 1000d : 1d;
        var u = TileQuantities.Unit("u", Thousands);
        var i = TileQuantities.Unit("i", Thousands);
        // The gauge maximum is scaled like the values, so a maximum of 15000 becomes 15 in
        // thousands mode; it is passed to the three power numbers.
        var scale = Load.GaugeMaximum / divisor;

        // Главный показатель.
        var main = Powers.Contains(Quantity) ? Quantity : "p";
        // Because main is always one of the three keys, the filter below leaves exactly two
        // others, so others[0] and others[1] always exist.
        MainCaption = TileQuantities.PowerCaption(main, Load.IsDirectCurrent);
        MainUnit = TileQuantities.Unit(main, Thousands);
        Main.Show(Power(values, main) / divisor, scale);

        // Два прочих показателя — остальные из p/q/s.
        var others = Powers.Where(key => key != main).ToArray();
        FirstOtherCaption = TileQuantities.PowerShortCaption(others[0], Thousands, false);
        FirstOther.Show(Power(values, others[0]) / divisor, scale);
        SecondOtherCaption = TileQuantities.PowerShortCaption(others[1], Thousands, false);
        SecondOther.Show(Power(values, others[1]) / divisor, scale);

        if (Load.IsDirectCurrent)
        {
            ULabel = "Напряжение U, " + u;
            // The voltage scale is the group's nominal voltage, divided in the same way as the
            // reading.
            U.Show(values[Codes.Quantity.Udc] / divisor, Owner.Group.Measurement.NominalVoltage / divisor);
            ILabel = "Ток I, " + i;
            I.Show(values[Codes.Quantity.Idc] / divisor);
            return;
        }

        // Трёхфазная схема: линейное U и средний ток; без линейных напряжений — фазное U.
        var voltage = Average(values[Codes.Quantity.Uab], values[Codes.Quantity.Ubc], values[Codes.Quantity.Uca]);
        // When none of Uab, Ubc or Uca is a known finite value, the average of the phase voltages
        // is shown instead and the label switches to match.
        ULabel = voltage is null ? "Фазное U, " + u : "Линейное U, " + u;
        U.Show((voltage ?? Average(values[Codes.Quantity.Ua], values[Codes.Quantity.Ub], values[Codes.Quantity.Uc])) / divisor);
        ILabel = "Ток I (средний), " + i;
        I.Show(Average(values[Codes.Quantity.Ia], values[Codes.Quantity.Ib], values[Codes.Quantity.Ic]) / divisor);
        // Frequency and power factor are not divided by the thousands divisor.
        F.Show(values.F, decimals: 2);
        Pf.Show(values.PF, decimals: 3);
        PfMark = Fmt.PowerFactorKind(values.PF, values.P, values.Q) is { } kind
            ? LoadKinds.ToMark(kind)
            : string.Empty;
    }

    /// <summary>Значение мощности по ключу.</summary>
    private static double? Power(PowerValues values, string key) => key switch
    {
        "q" => values.Q,
        "s" => values.S,
        _ => values.P,
    };

    /// <summary>Среднее известных значений; null, если ни одного известного значения.</summary>
    private static double? Average(params double?[] items)
    {
        // Nulls and non-finite values are skipped, so Ia=10, Ib=null and Ic=12 average to 11.
        var known = items.Where(item => item is { } value && double.IsFinite(value))
            .Select(item => item!.Value).ToArray();
        // When nothing is known, the null result also stays null after the division in Refresh.
        return known.Length == 0 ? null : known.Average();
    }

    public override TileSettingsViewModel CreateSettings() => new MeasuresSettingsViewModel(this);

    protected override void Save(TileLayout layout)
    {
        layout.Quantity = Quantity;
        // A false value is stored as null.
        layout.Thousands = Thousands ? true : null;
    }

    partial void OnQuantityChanged(string value)
    {
        // A new quantity changes only which values the three power numbers show, so U, I, F and Pf
        // are left as they are.
        foreach (var number in new[] { Main, FirstOther, SecondOther })
        {
            number.Reset();
        }
    }

    partial void OnThousandsChanged(bool value)
    {
        foreach (var number in new[] { Main, FirstOther, SecondOther, U, I })
        {
            number.Reset();
        }
    }
}
