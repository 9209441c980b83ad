using System.Xml.Linq;

namespace MivoNia.Core.Trials;

/// <summary>Предел допускаемой основной погрешности СИ. When
/// <see cref="NominalHz"/> is set, it applies only inside ±0.5 Гц of that point.</summary>
public sealed class InstrumentError
{
    public MeasuredQuantity Quantity { get; set; }
    public ErrorForm Form { get; set; }

    public double Value { get; set; }

    /// <summary>Нормирующее значение, единица измерения — единица величины.
    /// Used only when <see cref="Form"/> is <see cref="ErrorForm.Reduced"/>.</summary>
    public double? Normalizing { get; set; }

    /// <summary>Lower bound shown with the error, in the unit of the quantity.</summary>
    public double? From { get; set; }

    /// <summary>When set, the error applies only to a rating whose frequency is
    /// within ±0.5 Гц of this value.</summary>
    public double? NominalHz { get; set; }

    /// <summary>
    /// A null NominalHz applies to every rating. With NominalHz 50, ratings from 49.5 to 50.5 Hz
    /// match and a 60 Hz rating does not.
    /// </summary>
    public bool AppliesTo(double ratedHz)
    {
        return NominalHz is not { } hz || Math.Abs(hz - ratedHz) <= 0.5;
    }

    /// <summary>
    /// Shallow copy, so setting properties on the clone leaves this instance unchanged.
    /// </summary>
    public InstrumentError Clone() => (InstrumentError)MemberwiseClone();

    /// <summary>Human-readable form. Absolute "±δ" (+ measurand unit); relative "±γ %";
    /// reduced "±γ % от X".</summary>
    public string Describe()
    {
        var unit = Unit(Quantity);
        // Only the absolute form carries the measurand unit. Relative and reduced forms both print
        // as a percent.
        var value = Form == ErrorForm.Absolute
            ? "±" + TrialText.Number(Value, 3) + (unit.Length > 0 ? " " + unit : string.Empty)
            : "±" + TrialText.Number(Value, 3) + " %";

        // A normalizing value that is missing, non-finite or not positive counts as not set.
        // Voltage then falls back to the nominal voltage text, and other quantities say the value
        // is not set.
        var reference = Form == ErrorForm.Reduced
            ? Normalizing is { } n && double.IsFinite(n) && n > 0
                ? " от " + TrialText.Number(n, 3) + " " + unit
                : Quantity == MeasuredQuantity.Voltage ? " от U ном" : " от нормирующего значения (не задано)"
            : string.Empty;

        var average = From is { } f ? " (от " + TrialText.Number(f, 3) + (unit.Length > 0 ? " " + unit : string.Empty) + ")" : string.Empty;
        var revolutions = NominalHz is { } nominalHz ? " (при " + TrialText.Number(nominalHz, 3) + " Гц)" : string.Empty;
        return $"{Symbol(Quantity)} {value}{reference}{average}{revolutions}";
    }

    /// <summary>
    /// The default arm catches DcCurrent and any value not listed, so a new quantity would show as
    /// DC current here and in Caption.
    /// </summary>
    public static string Symbol(MeasuredQuantity quantity) => quantity switch
    {
        MeasuredQuantity.Voltage => "U",
        MeasuredQuantity.Current => "I",
        MeasuredQuantity.Frequency => "f",
        MeasuredQuantity.ActivePower => "P",
        MeasuredQuantity.PowerFactor => "cos φ",
        MeasuredQuantity.VoltageThd => "THD U",
        MeasuredQuantity.DcVoltage => "U пост.",
        _ => "I пост.",
    };

    public static string Caption(MeasuredQuantity quantity) => quantity switch
    {
        MeasuredQuantity.Voltage => "Напряжение переменного тока",
        MeasuredQuantity.Current => "Сила переменного тока",
        MeasuredQuantity.Frequency => "Частота",
        MeasuredQuantity.ActivePower => "Активная мощность",
        MeasuredQuantity.PowerFactor => "Коэффициент мощности",
        MeasuredQuantity.VoltageThd => "Коэффициент искажения напряжения",
        MeasuredQuantity.DcVoltage => "Напряжение постоянного тока",
        _ => "Сила постоянного тока",
    };

    /// <summary>
    /// Power factor and unlisted quantities get an empty unit, which callers check so no trailing
    /// unit is printed.
    /// </summary>
    public static string Unit(MeasuredQuantity quantity) => quantity switch
    {
        MeasuredQuantity.Voltage or MeasuredQuantity.DcVoltage => "В",
        MeasuredQuantity.Current or MeasuredQuantity.DcCurrent => "А",
        MeasuredQuantity.Frequency => "Гц",
        MeasuredQuantity.ActivePower => "кВт",
        MeasuredQuantity.VoltageThd => "%",
        _ => string.Empty,
    };

    public static string FormCaption(ErrorForm form) => form switch
    {
        ErrorForm.Relative => "относительная, % значения",
        ErrorForm.Reduced => "приведённая, % нормирующего",
        _ => "абсолютная, в единицах величины",
    };
}
