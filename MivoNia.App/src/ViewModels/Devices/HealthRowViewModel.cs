/*
 * Turns one StepHealthView into display strings, tones and flags for a single row of a health
 * table, all computed once in the constructor. Counters such as switch-ons and faults come from
 * the stored record, while the last, mean and status figures come from the view's summary.
 * Statuses become text through HealthMath and colours through ToneOf. Reset is handed back to the
 * caller's callback, which receives this row.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using MivoNia.Core;
using MivoNia.Core.Health;
using MivoNia.Core.Model;
using MivoNia.Runtime.Health;

namespace MivoNia.App.ViewModels.Devices;

/// <summary>
/// One design step of the health table of a device and composition page:
/// the measured energy, the wear and the plc-style statistics of the step,
/// prepared for display. <see cref="HasStatistics"/> is false on a step that
/// has no measurements, switch-ons or faults yet; then <see cref="ResetCommand"/> is disabled.
/// </summary>
public sealed class HealthRowViewModel
{
    /// <summary>
    /// Every number and date in the row is formatted with this shared culture.
    /// </summary>
    private static readonly CultureInfo Culture = TextFormat.Culture;

    public HealthRowViewModel(StepHealthView view, Func<HealthRowViewModel, Task>? reset = null)
    {
        View = view;
        var health = view.Record;
        // Any one of the three counters is enough, so a step with only switch-ons can still be
        // reset.
        HasStatistics = health.Measurements.Count > 0 || health.SwitchOns > 0 || health.Faults > 0;
        // Without a callback, or without statistics, the command cannot execute; these inputs
        // never change, so its enabled state is fixed for the row's lifetime.
        ResetCommand = new AsyncRelayCommand(() => reset?.Invoke(this) ?? Task.CompletedTask, () => reset is not null && HasStatistics);

        SinceText = "Статистика ведётся с " + health.Since.ToLocalTime().ToString("dd.MM.yyyy HH:mm", Culture) + ".";

        var summary = view.Summary;
        var kind = view.Input.StepKinds[view.Step];
        // The power unit follows the step's load kind, and the tolerance follows the section the
        // step belongs to.
        var tolerance = StepTolerance.Of(view.Input.SectionOf(view.Step));
        StepText = view.Input.StepNumber(view.Step).ToString(Culture);
        // The element count is appended only when the step defines one, for example " · 3 эл.".
        NominalText = view.Input.NominalText(view.Step) + (view.Input.StepElements[view.Step] is { } elements ? $" · {elements} эл." : string.Empty);
        HasMeasurements = summary.Count > 0;
        // Without a last measurement, the last, mean and measured fields keep their dash defaults.
        if (summary.Last is { } last)
        {
            LastText = Power(last.Reduced, kind) + " · " + Percent(last.Ratio);
            LastTone = ToneOf(HealthMath.Status(last.Ratio, tolerance));
            MeanText = summary.Mean5 is { } mean ? Percent(mean) : "—";
            MeasuredText = last.Time.ToLocalTime().ToString("dd.MM HH:mm", Culture);
        }

        StatusText = HealthMath.ToText(summary.Status);
        StatusTone = ToneOf(summary.Status);
        IsAbove = summary.Status == StepHealthStatus.Above;
        // A drop with both a baseline and a recent median shows the before and after percentages;
        // otherwise an estimate of missing elements is shown, if there is one, and otherwise
        // nothing.
        StatusNote = summary.Dropped && summary.Baseline is { } from && summary.Median3 is { } to
            ? "было " + Percent(from) + ", стало " + Percent(to)
            : summary.Missing is { } missing
                ? "не работает ≈" + missing
                : string.Empty;
        // Any status not listed, such as the case with no measurements yet, gets the "no
        // measurements" text.
        StatusToolTip = summary.Status switch
        {
            StepHealthStatus.Normal => "В пределах допуска секции " + tolerance.Text + " (по медиане трёх последних измерений).",
            StepHealthStatus.Reduced => summary.Dropped
                ? "Мощность заметно ниже, чем ступень давала раньше: возможно, перегорела часть элементов (ТЭНов)."
                : "Мощность ниже допуска секции " + tolerance.Text + ": возможно, часть элементов (ТЭНов) не работает. Работать можно; сообщите в сервис, чтобы ступень не включалась — «Схема» → правый щелчок по ступени → «Скрыть ступень».",
            StepHealthStatus.NoPower => "Ступень почти не потребляет: проверьте автомат и предохранители ступени, контактор.",
            StepHealthStatus.Above => "Мощность выше допуска секции " + tolerance.Text + ": проверьте номинал ступени в профиле.",
            _ => "Измерений пока нет.",
        };

        CountText = summary.Count.ToString(Culture);
        SwitchOnsText = health.SwitchOns.ToString(Culture);
        // A missing PLC counter is shown as a dash rather than zero.
        PlcCounterText = health.PlcCounter?.ToString(Culture) ?? "—";
        FaultsText = health.Faults.ToString(Culture);
        FaultsToolTip = health.LastFault is { } faultTime
            ? "Последняя неисправность: " + faultTime.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss", Culture) + " — " + health.LastFaultText
            : "Неисправностей не было";

        // Lists up to the ten latest measurements, newest first. Each line gives the measured
        // power at the actual voltage, the power reduced to nominal voltage, the ratio and its
        // status. The heading takes the nominal power from the latest measurement; without
        // measurements, the expected power comes from HealthMath instead.
        ToolTip = health.Measurements.Count > 0
            ? string.Join(Environment.NewLine, health.Measurements.TakeLast(10)
                .Reverse()
                .Select(item => item.Time.ToLocalTime().ToString("dd.MM HH:mm:ss", Culture) + " " + item.SwitchText
                    + ": " + Power(item.Measured, kind) + " при " + item.Voltage.ToString("0", Culture)
                    + " В → " + Power(item.Reduced, kind) + " при " + item.NominalVoltage.ToString("0", Culture)
                    + " В — " + Percent(item.Ratio) + " (" + HealthMath.ToText(HealthMath.Status(item.Ratio, tolerance)) + ")")
                .Prepend("Последние измерения (номинальная мощность " + Power(health.Measurements[^1].Expected, kind) + "):"))
            : "Ступень " + StepText + ", номинальная мощность " + Power(HealthMath.Expected(view.Input, view.Step), kind) + ". Измерений пока нет: ступень " +
              "измеряется, когда переключается одна, или по сочетанию переключений, когда её мощность определяется однозначно.";
    }

    public bool HasMeasurements { get; }
    public StepHealthView View { get; }
    public bool HasStatistics { get; }
    public IAsyncRelayCommand ResetCommand { get; }
    public string SinceText { get; }
    public string StepText { get; }
    public string NominalText { get; }
    /// <summary>
    /// These defaults remain for rows that have no last measurement.
    /// </summary>
    public string LastText { get; } = "—";
    public Tone LastTone { get; } = Tone.Neutral;
    public string MeanText { get; } = "—";
    public string MeasuredText { get; } = "—";
    public string StatusText { get; }
    public Tone StatusTone { get; }
    public bool IsAbove { get; }
    public string StatusNote { get; }
    public string StatusToolTip { get; }
    public string CountText { get; }
    public string SwitchOnsText { get; }
    public string PlcCounterText { get; }
    public string FaultsText { get; }
    public string FaultsToolTip { get; }
    public string ToolTip { get; }

    /// <summary>
    /// Statuses not listed, such as no measurements yet, get the neutral tone.
    /// </summary>
    public static Tone ToneOf(StepHealthStatus status) => status switch
    {
        StepHealthStatus.Normal => Tone.Success,
        StepHealthStatus.Reduced or StepHealthStatus.Above => Tone.Danger,
        StepHealthStatus.NoPower => Tone.Warning,
        _ => Tone.Neutral,
    };

    /// <summary>
    /// Values of 100 or more are shown whole and smaller ones with at most one decimal: 150.6 gives
    /// "151" and 12.34 gives "12.3".
    /// </summary>
    private static string Power(double value, LoadKind kind) =>
        value.ToString(value >= 100d ? "0" : "0.#", Culture) + " " + LoadKinds.Unit(kind);

    /// <summary>
    /// The ratio is scaled to a percentage before being formatted with zero decimals, so a ratio of
    /// 0.9 is passed as 90.
    /// </summary>
    private static string Percent(double ratio) => TextFormat.Fixed(ratio * 100d, 0, Culture) + " %";
}
