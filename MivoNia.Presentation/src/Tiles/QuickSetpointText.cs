using System.Globalization;
using MivoNia.Core.Model;
using MivoNia.Core.Steps;

namespace MivoNia.Presentation.Tiles;

/// <summary>
/// Текст быстрой уставки прямо на плитке режима шага: что именно задано и выбран ли
/// сейчас этот вариант.
/// </summary>
public static class QuickSetpointText
{
    /// <summary>
    /// Uses the current UI culture, so the decimal separator follows it, e.g. "12,5 %" under a
    /// Russian culture.
    /// </summary>
    private static CultureInfo Culture => CultureInfo.CurrentCulture;

    /// <summary>
    /// Два фрагмента плитки выбранного режима уставки: значение и пояснение к нему.
    /// Без реактивной составляющей пояснение — доля от наибольшей мощности.
    /// </summary>
    public static (string Value, string Note) Format(
        QuickSetpointValue value, SetpointMode mode, bool reactive, double maxKw)
    {
        if (!reactive)
        {
            // Share of the largest power: 250 kW of 1000 kW gives "25 %". A zero or negative maxKw
            // yields an empty note instead of a division by zero.
            var otherPct = maxKw > 0 ? (value.Kw / maxKw) * 100 : 0;
            return maxKw > 0
                ? (Fmt.Kw(value.Kw) + " кВт", otherPct.ToString("0.#", Culture) + " %")
                : (Fmt.Kw(value.Kw) + " кВт", string.Empty);
        }

        var target = Target(value);
        var mark = target.Character is { } character
            ? LoadKinds.ToMark(character)
            : string.Empty;
        return mode switch
        {
            // P и cosφ.
            SetpointMode.ActivePowerFactor => (Fmt.Kw(value.Kw) + " кВт", PowerFactor(target, mark)),
            // Полная мощность S и cosφ.
            SetpointMode.ApparentPowerFactor => (Fmt.Kw(target.ApparentVa / 1000.0) + " кВА",
                PowerFactor(target, mark)),
            _ => (Fmt.Kw(value.Kw) + " кВт", Fmt.Kw(Math.Abs(value.Kvar)) + " квар" + mark)
        };
    }

    /// <summary>
    /// Строка подтверждения уставки: P и, при реактивной нагрузке, Q с пометкой характера.
    /// </summary>
    public static string Describe(QuickSetpointValue value, bool reactive)
    {
        if (!reactive)
        {
            return Fmt.Kw(value.Kw) + " кВт";
        }

        var target = Target(value);
        var mark = target.Character is { } character
            ? LoadKinds.ToMark(character)
            : string.Empty;
        return $"P {Fmt.Kw(value.Kw)} кВт, Q {Fmt.Kw(Math.Abs(value.Kvar))} квар{mark}";
    }

    /// <summary>
    /// The sign of Kvar picks the load kind: −30 kvar becomes 30 kvar Capacitive, while zero or
    /// positive counts as Inductive.
    /// </summary>
    public static LoadSetpoint ToSetpoint(QuickSetpointValue value) =>
        new(SetpointMode.ActiveReactive, value.Kw, Math.Abs(value.Kvar),
            value.Kvar < 0 ? LoadKind.Capacitive : LoadKind.Inductive);

    /// <summary>
    /// Converts kW and kvar to whole W and var, e.g. 12.3456 kW to 12346 W.
    /// </summary>
    private static LoadTarget Target(QuickSetpointValue value) => new(
        (long)Math.Round(value.Kw * 1000.0),
        (long)Math.Round(value.Kvar * 1000.0));

    /// <summary>
    /// The kind mark is dropped once cos φ would read 1.00 (0.9995 and up), and a missing factor
    /// shows a dash.
    /// </summary>
    private static string PowerFactor(LoadTarget target, string mark) =>
        target.PowerFactor is { } powerFactor
            ? powerFactor >= 0.9995 || mark.Length == 0
                ? "cos φ " + powerFactor.ToString("0.00", Culture)
                : "cos φ " + powerFactor.ToString("0.00", Culture) + " " + mark
            : "cos φ —";

    /// <summary>
    /// Совпадает ли набранная уставка с установленной. Сравнение допускает
    /// зазор до 0,5 кВт (квар).
    /// </summary>
    public static bool Matches(
        QuickSetpointValue value, LoadTarget installed, bool reactive) =>
        Math.Abs(value.Kw - (installed.ActiveW / 1000.0)) < 0.5
        && (!reactive || Math.Abs(value.Kvar - (installed.ReactiveVar / 1000.0)) < 0.5);
}
