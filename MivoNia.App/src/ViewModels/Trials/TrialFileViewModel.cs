using MivoNia.Core;
using MivoNia.Core.Trials;
using MivoNia.Presentation.Trials;
using MivoNia.Reports.Protocol;
using MivoNia.Wpf.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.ObjectModel;
using System.Globalization;

namespace MivoNia.App.ViewModels.Trials;

/// <summary>
/// Finished trial file: result, steps, check and every second of the run
/// in the graph.
/// </summary>
public sealed partial class TrialFileViewModel : TrialViewBase
{
    private readonly TrialFileContent content;
    /// <summary>
    /// Local start time of the run; every offset in seconds from the file's samples, step results
    /// and windows is added to it to get a chart time.
    /// </summary>
    private readonly DateTime started;
    [ObservableProperty] private string checksumText = string.Empty;
    [ObservableProperty] private Tone checksumTone = Tone.Neutral;
    [ObservableProperty] private string? checksumFull;
    /// <summary>
    /// The two selection handlers do nothing while this is false; it turns true only after steps,
    /// results, marks and events are filled, and before the picker gets its first option.
    /// </summary>
    private readonly bool ready;

    public TrialFileViewModel(string path, TrialFileContent content)
    {
        Path = path;
        this.content = content;
        // A file without a description gets a default one so that passport, norms and program can
        // still be read; RefreshChart does the same.
        TrialDescription description = content.Description ?? new TrialDescription();
        Line = description.Passport.ReductionLine;
        Aerodrome = description.Passport.IsAerodrome;
        Direct = description.Passport.IsDirectCurrent;
        Battery = description.Passport.IsBattery;
        // Constant-power discharge counts only when the unit is a battery.
        BatteryPower = Battery
            && description.Passport.DischargeMode == DischargeMode.ConstantPower;
        // The end voltage stays 0 for anything that is not a battery.
        BatteryEndVoltage = Battery ? description.Passport.EndVoltageV : 0d;
        // A null outcome means the file has no completion record, so the fixed warning text
        // replaces the looked-up outcome.
        TrialOutcome? outcome = content.Completion?.Outcome;
        (OutcomeText, OutcomeTone) = outcome is null
            ? ("Испытание не завершено (файл дописывается или оборван).", Tone.Warning)
            : TrialLooks.Outcome(outcome, description.Passport.Kind);
        // Duration comes from the outcome when there is one; otherwise it is the time of the last
        // per-second value.
        double endS = outcome is null ? content.Seconds.LastOrDefault().TimeS : outcome.DurationS;
        started = description.Started.LocalDateTime;
        Title = description.Program.Name;
        Subtitle = DescribeUnit(description);
        NormsText = $"Нормы: {description.Norms.Name}";
        string head = $"Начато {description.Started.LocalDateTime:dd.MM.yyyy HH:mm}, "
            + $"длительность {TrialLooks.Clock(endS)}";
        TrialPerson? tester = description.Tester;
        string testerText = tester is null ? string.Empty : $", испытатель {tester.Name}";
        string? customer = description.Customer;
        // Tester and customer are appended only when present, and the line always ends with a
        // period.
        Info = head + testerText + (customer is null ? string.Empty : $", заказчик {customer}") + ".";
        ShowChecksum(content);
        IReadOnlyList<TrialStep> steps = description.Program.StepsFor(description.Norms);
        // Step results come from the outcome when it holds at least one; otherwise the results
        // written during the run are used. RefreshChart picks its results by the same rule.
        List<TrialStepResult> parsed = outcome is { Steps.Count: > 0 } ? outcome.Steps : content.StepResults;
        // The interrupt reason is passed only when an outcome exists.
        SetSteps(TrialLooks.Steps(steps, parsed, outcome?.InterruptReason));
        // Result rows are numbered from 1 in the order of the parsed results.
        List<TrialResultRow> results = parsed.Select((result, index) =>
            TrialLooks.Row(index + 1, result)).ToList();
        // The cross row goes after all step rows, and only for a file with an outcome.
        TrialResultRow? cross = outcome is null ? null : TrialLooks.CrossRow(outcome);
        if (cross is not null)
        {
            results.Add(cross);
        }
        SetResults(results);
        // Marks are placed relative to the start time.
        SetMarks(parsed, started);
        // Events are listed newest first by reversing the file's order.
        foreach (TrialEvent item in content.Events.AsEnumerable().Reverse())
        {
            Events.Add(TrialLooks.Event(item));
        }
        ready = true;
        // Option ids are strings: "-1" for the whole run, otherwise the invariant index of a fast
        // window. RefreshChart parses the id back, and SelectedResultChanged looks options up by
        // the same text.
        List<TrialOption> options = [new("-1", "весь прогон (посекундно)")];
        // A window with StepIndex 2 is labelled "шаг 3"; engine-start windows get their own label,
        // and other windows add their caption.
        options.AddRange(content.FastWindows.Select((window, index) => new TrialOption(
            index.ToString(CultureInfo.InvariantCulture),
            window.Caption == "запуск двигателя"
                ? $"запуск двигателя: шаг {window.StepIndex + 1}"
                : $"переход: шаг {window.StepIndex + 1}, {window.Caption}")));
        ChartOptions = new ObservableCollection<TrialOption>(options);
        // Selecting the first option means the whole run is shown first.
        SelectedChartOption = ChartOptions[0];
    }

    /// <summary>Path of the opened file.</summary>
    public string Path { get; }

    /// <summary>Start time and duration.</summary>
    public string Info { get; }

    /// <summary>True when the act is available for the finished file.</summary>
    public bool HasAct => BatteryActBuilder.CanBuild(content);

    protected override void ChartOptionChanged()
    {
        if (ready)
        {
            RefreshChart();
        }
    }

    protected override void SelectedResultChanged(TrialResultRow? value)
    {
        // Rows with a negative step index, and any selection before the view is ready, leave the
        // graph as it is.
        if (value is null || value.StepIndex < 0 || !ready)
        {
            return;
        }
        // The first fast window of the selected step is shown; a step without a window leaves the
        // picker unchanged.
        int window = content.FastWindows.FindIndex(item => item.StepIndex == value.StepIndex);
        if (window >= 0)
        {
            // An option exists for every window index, since the constructor built one per window.
            SelectedChartOption = ChartOptions.First(option =>
                option.Id == window.ToString(CultureInfo.InvariantCulture));
        }
    }

    /// <summary>The parsed content, used by the act commands.</summary>
    public TrialFileContent Content => content;

    /// <summary>
    /// Three cases: a complete file with a checksum shows success; a checksum in an incomplete file
    /// shows danger with the file's problem text; no checksum shows a warning and no full hash.
    /// </summary>
    private void ShowChecksum(TrialFileContent file)
    {
        (string text, Tone tone, string? full) = file is { Complete: true, Checksum: { } sum }
            ? ($"Данные целы: контрольная сумма SHA-256 совпадает ({TrialFileFormat.Short(sum)}…).",
                Tone.Success, $"SHA-256: {sum}")
            : file is { Checksum: { } wrong }
                ? (file.Problem ?? "Контрольная сумма не совпадает.", Tone.Danger,
                    $"SHA-256 в файле: {wrong}")
                : (file.Problem ?? "Файл не завершён: контрольной суммы нет.", Tone.Warning, null);
        ChecksumText = text;
        ChecksumTone = tone;
        ChecksumFull = full;
    }

    /// <summary>Fills the graph with the one option that is shown.</summary>
    private void RefreshChart()
    {
        TrialDescription description = content.Description ?? new TrialDescription();
        GensetPassport passport = description.Passport;
        // The picker holds the whole run (-1) and the fast windows of the file.
        int index = int.TryParse(SelectedChartOption?.Id, NumberStyles.Integer,
            CultureInfo.InvariantCulture, out int value) ? value : -1;
        // An id that does not parse, or that is outside the window list, falls back to the whole
        // run.
        if (index < 0 || index >= content.FastWindows.Count)
        {
            // The whole run ends at the last per-second value, or one minute after the start when
            // there are none.
            DateTime whole = content.Seconds.Count > 0 ? started.AddSeconds(
                content.Seconds[^1].TimeS) : started.AddMinutes(1);
            List<TrialStepResult> stepResults = content.Completion?.Outcome.Steps.Count > 0
                ? content.Completion.Outcome.Steps : content.StepResults;
            List<ChartPoint> wholeTarget = [];
            // The axis is never shorter than one minute.
            DateTime end = whole < started.AddMinutes(1) ? started.AddMinutes(1) : whole;
            // For a battery the red line is the end voltage: 0 outside a discharge, the discharge
            // target inside it. A discharge from 100 s to 3700 s with target 10.5 adds (100, 10.5)
            // and (3700, 0).
            if (Battery)
            {
                wholeTarget.Add(At(0d, 0d));
                foreach (DischargeStats discharge in stepResults
                    .Select(result => result.Discharge).OfType<DischargeStats>())
                {
                    wholeTarget.Add(At(discharge.StartS, discharge.Target));
                    wholeTarget.Add(At(discharge.EndS, 0d));
                }
                wholeTarget.Add(At(whole, 0d));
                ChartCaption = $"Весь прогон: {content.Seconds.Count} посекундных значений; красная линия — конечное напряжение.";
                // The whole-run graph gets no transient limits.
                SetCharts(content.Seconds, started, started, end, (null, null), wholeTarget);
                ClearEnvelopes();
                return;
            }
            // Elsewhere the line steps to each step's set-point at its start; on direct current, a
            // step with an engine start also gets the start-profile points.
            foreach (TrialStepResult result in stepResults)
            {
                wholeTarget.Add(At(result.StartS, Target(result)));
                if (Direct && result.Start is { } engineStart)
                {
                    wholeTarget.AddRange(DcMath.StartSetpoint(passport.StartProfile, Target(result),
                        engineStart.StartS, engineStart.StartS, engineStart.ProfileEndS,
                        engineStart.ProfileEndS).Select(point => At(point.Item1, point.Item2)));
                }
            }
            // The line holds the last step's set-point to the end of the run, or 0 when there are
            // no steps.
            wholeTarget.Add(At(whole, Target(stepResults.LastOrDefault())));
            ChartCaption = $"Весь прогон: {content.Seconds.Count} посекундных значений.";
            // Without step results no set-point line is drawn.
            SetCharts(content.Seconds, started, started, end, (null, null),
                stepResults.Count > 0 ? wholeTarget : null);
            ClearEnvelopes();
            return;
        }
        TrialFastWindow window = content.FastWindows[index];
        // A rated power of zero or less is replaced by 1 so that the level division never divides
        // by zero.
        double ratedKw = passport.RatedPowerKw > 0 ? passport.RatedPowerKw : 1d;
        // For example, 50 kW on a 200 kW unit gives a level of 25 %.
        double levelFrom = window.FromKw / ratedKw * 100d;
        double levelTo = window.ToKw / ratedKw * 100d;
        double level = levelFrom;
        // Only samples before the command feed the limits: the mean of finite frequencies, and the
        // mean direct voltage over the last second before the command.
        List<TrialSample> shown = window.Samples.Where(sample => sample.TimeS < window.CommandS).ToList();
        List<double> transient = shown.Where(sample => double.IsFinite(sample.F))
            .Select(sample => sample.F).ToList();
        List<double> voltage = shown.Where(sample => sample.IsDirect
            && sample.TimeS >= window.CommandS - 1d).Select(sample => sample.Udc).ToList();
        // Engine-start windows get no transient limits and no envelopes.
        bool start = window.Caption == "запуск двигателя";
        // Droop comes from the outcome's cross indicators, else from the prior droop in the
        // description, else stays null.
        double? droop = content.Completion?.Outcome.Cross.FirstOrDefault(
            item => item.Indicator == TrialIndicator.Droop)?.Value
            ?? description.PriorDroop?.Percent;
        (double? faHigh, double? faLow) = start
            ? (null, null)
            : TrialEvaluator.TransientLimits(description.Norms, passport, level, levelTo,
                transient.Count > 0 ? transient.Average() : null, droop,
                voltage.Count > 0 ? voltage.Average() : null);
        // The window spans its first to last sample; with no samples it runs from 2 s before the
        // command to 15 s later.
        DateTime first = window.Samples.Count > 0 ? started.AddSeconds(
            window.Samples[0].TimeS) : started.AddSeconds(window.CommandS - 2d);
        DateTime last = window.Samples.Count > 0 ? started.AddSeconds(
            window.Samples[^1].TimeS) : first.AddSeconds(15d);
        DateTime command = started.AddSeconds(window.CommandS);
        // The step result for this window is taken from the same source as the whole-run graph,
        // matched by step index.
        TrialStepResult? stepResult =
            (content.Completion?.Outcome.Steps.Count > 0 ? content.Completion.Outcome.Steps
            : content.StepResults).FirstOrDefault(item => item.StepIndex == window.StepIndex);
        double fromAmperage;
        double toAmperage;
        // On direct current the load levels are converted to amperes; otherwise the kilowatt
        // values are used as they are.
        if (Direct)
        {
            (fromAmperage, toAmperage) = (
                DcLoad.LevelCurrentA(passport, levelFrom),
                DcLoad.LevelCurrentA(passport, levelTo));
        }
        else
        {
            (fromAmperage, toAmperage) = (window.FromKw, window.ToKw);
        }
        // At engine start the set-point follows the start profile, ending where the step's start
        // record says, else at the command plus all stage durations. Otherwise it has three
        // points: the old level, a jump at the command, then the new level to the end.
        List<ChartPoint> target = start
            ? DcMath.StartSetpoint(passport.StartProfile, fromAmperage,
                (first - started).TotalSeconds, window.CommandS,
                stepResult?.Start?.ProfileEndS
                    ?? window.CommandS + passport.StartProfile.Sum(stage => stage.DurationS),
                (last - started).TotalSeconds).Select(point => At(point.Item1, point.Item2)).ToList()
            : [At(first, fromAmperage), At(command, toAmperage), At(last, toAmperage)];
        // The closing note of the caption depends on engine start, on whether the norms have an
        // envelope method, and on direct current.
        ChartCaption = $"{window.Caption}: {TextFormat.Count(window.Samples.Count, "опрос", "опроса", "опросов")}, "
            + $"окно {TrialText.Number((last - first).TotalSeconds, 1)} с; "
            + (start ? "напряжение при запуске — по уровням в результатах шага."
            : HasEnvelopeMethod(description.Norms)
                ? $"огибающ{(Direct ? "ая" : "ие")} ГОСТ Р 54073 — ниже."
                : "красная линия — граница нормы переходного отклонения.");
        SetCharts(window.Samples, started, first, last, (faHigh, faLow), target);
        if (start)
        {
            ClearEnvelopes();
            return;
        }
        // The response is searched up to the last sample, or up to 60 s after the command when
        // there are none.
        double responseEndS = window.Samples.Count > 0 ? window.Samples[^1].TimeS
            : window.CommandS + 60d;
        (TransientStats? stats, IndicatorResult? lowEnvelope, IndicatorResult? highEnvelope) =
            EnvelopeTransient(stepResult, window.CommandS - 1d, responseEndS);
        // The envelopes start at the transient's own start, else at the confirmed time, else at
        // the command.
        SetEnvelopes(description.Norms, window.Samples,
            stats?.StartS ?? window.ConfirmedS ?? window.CommandS,
            lowEnvelope, highEnvelope,
            $"шаг {window.StepIndex + 1}, {window.Caption}");
    }

    /// <summary>Set-point of a step: amperes on direct current, kilowatts otherwise.</summary>
    private double Target(TrialStepResult? result)
    {
        if (result is null)
        {
            return 0d;
        }
        // A direct-current step without an ampere target counts as 0.
        return Direct ? result.TargetA.GetValueOrDefault() : result.TargetKw;
    }

    /// <summary>
    /// Turns an offset in seconds into a point in time relative to the run's start.
    /// </summary>
    private ChartPoint At(double timeS, double value) => At(started.AddSeconds(timeS), value);

    /// <summary>
    /// The same value is passed in all three value slots of the point.
    /// </summary>
    private static ChartPoint At(DateTime time, double value) => new(time, value, value, value);
}
