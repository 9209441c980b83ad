/*
 * Formats trial load changes, values and durations as Russian text for captions and the journal,
 * and defines the mutable request that carries everything needed to start a trial. Most numbers go
 * through TrialText.Number with one decimal; volts use TextFormat.Fixed with two.
 */
using MivoNia.Core;
using MivoNia.Core.Trials;

namespace MivoNia.Runtime.Trials;

/// <summary>Wording of load transitions, values and durations for trial
/// captions and the journal.</summary>
internal static class TrialRunText
{
    /// <summary>
    /// Only a strictly larger target reads as a rise ("наброс"); equal values are worded as a drop.
    /// </summary>
    public static string TransitionCaption(double from, double to) =>
        $"{(to > from ? "наброс" : "сброс")} {Percent(from)} → {Percent(to)} %";

    public static string Percent(double value) => TrialText.Number(value, 1);

    public static string Number(double value) => TrialText.Number(value, 1);

    /// <summary>
    /// Watts are divided by 1000 first, so 12345 W shows as about 12.3 kW.
    /// </summary>
    public static string Kw(long watts) => TrialText.Number(watts / 1000D, 1);

    public static string Amps(double value) => TrialText.Number(value, 1);

    public static string Volts(double value) => TextFormat.Fixed(value, 2);

    /// <summary>
    /// Negative input becomes zero and seconds round up: 119.2 gives "120 с", 150 gives "2 мин 30
    /// с", 3725 gives "1 ч 02 мин".
    /// </summary>
    public static string Duration(double seconds)
    {
        seconds = Math.Max(0, seconds);
        if (seconds < 120)
            return $"{Math.Ceiling(seconds):0} с";
        var span = TimeSpan.FromSeconds(Math.Ceiling(seconds));
        return span.TotalHours >= 1
            ? $"{(int)span.TotalHours} ч {span.Minutes:00} мин"
            : $"{span.Minutes} мин {span.Seconds:00} с";
    }

    /// <summary>
    /// Only the first character is uppercased, with the invariant culture; empty text comes back
    /// unchanged.
    /// </summary>
    public static string Capitalize(string text) =>
        text.Length == 0 ? text : char.ToUpperInvariant(text[0]) + text[1..];
}

/// <summary>A trial to start: an independent test with its own owner and
/// header, or one member of a serial run that shares the run's group,
/// header and conditions.</summary>
public sealed class TrialRequest
{
    public string GroupId { get; set; } = string.Empty;
    public GensetPassport Passport { get; set; } = new();
    public TrialProgram Program { get; set; } = new();
    public NormSet Norms { get; set; } = new();
    public TrialInterruption Interruption { get; set; }
    public AmbientConditions ConditionsStart { get; set; }
    public TrialPerson Tester { get; set; }
    public TrialPerson? CustomerRepresentative { get; set; }
    public string? Customer { get; set; }
    public string? Place { get; set; }
    public string? Notes { get; set; }
    public string? TestKind { get; set; }
    public string? TestPurpose { get; set; }
    public FanSupply? FanSupply { get; set; }
    public string? ProtocolNumber { get; set; }
    public List<TrialEquipment> Equipment { get; set; } = [];
    public bool ChargerDisconnected { get; set; }
    public double? BatteryTemperatureC { get; set; }
    public List<double?>? CellVoltagesBefore { get; set; }
}
