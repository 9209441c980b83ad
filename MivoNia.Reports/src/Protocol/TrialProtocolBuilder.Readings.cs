/*
 * Appends the per-step sections of a trial protocol to the shared report document. These sections
 * are a direct-current load transition with its trend, envelope chart, value table and fields; the
 * timed readings of a step; and the event journal. Every method reads the shared Context
 * (passport, norms, step results, recorded content, options) and appends blocks to
 * context.Document.Blocks in call order, so the order of calls fixes the order of sections. Charts
 * are added only when Options.Graphics is set and the renderer returns an image; a null image just
 * leaves the chart out.
 */
namespace MivoNia.Reports.Protocol;

using MivoNia.Core;
using MivoNia.Core.Trials;

/// <summary>
/// Builds the toolkit-independent protocol of a generator trial (DTU Table 2.9 / Table 3.7).
/// The sections mirror the paper protocol: results of the trial per run, the table 2.9 acceptance
/// verdict, the load-reduction checks (Q ≤ 2 %, Q ≤ 6 %), the table 3.7 check when the elimination of
/// the 110 % overload was measured, the output power quality (IEC 61000-4-30, α = 95 %), the journal
/// of events, and the per-time-point readings of the pauses and the load changes themselves (sliding
/// window). Where the report builder has set particulars of a step and graphics, a representative trend
/// of the step is added to that section.
/// </summary>
public static partial class TrialProtocolBuilder
{
    /// <summary>
    /// Writes one direct-current load transition: a level-2 heading, optional transition and
    /// envelope charts, a table of voltage and current before, during and after, and a list of
    /// fields. When stats is null, the table cells fall back to NaN and a warning field replaces
    /// the evaluation.
    /// </summary>
    private static void AddDirectTransition(Context context, TrialFastWindow window, TransientStats stats)
    {
        // Averages only finite values; DefaultIfEmpty gives NaN instead of the exception Average
        // throws on an empty sequence. For example, {1, NaN, 3} gives 2, and {} gives NaN.
        double Mean(IEnumerable<double> values) => values.Where(double.IsFinite).DefaultIfEmpty(double.NaN).Average();

        IReadOnlyList<TrialSample> samples = window.Samples;
        GensetPassport pass = context.Description.Passport;
        NormSet norms = context.Description.Norms;
        // When several results share the step index, the last one is used; the result is null when
        // the step has no result.
        TrialStepResult? step = context.Steps.LastOrDefault(candidate => candidate.StepIndex == window.StepIndex);
        // Step indices are zero-based, so StepIndex 2 prints as "Шаг 3". The window caption is
        // repeated only when it differs from the step caption after trimming and a
        // case-insensitive compare.
        string caption = step is null
            ? Capitalize(window.Caption)
            : string.Equals(step.Caption.Trim(), window.Caption.Trim(), StringComparison.CurrentCultureIgnoreCase)
                ? $"Шаг {window.StepIndex + 1}. {step.Caption}"
                : $"Шаг {window.StepIndex + 1} «{step.Caption}»: {window.Caption}";
        context.Document.Blocks.Add(new ReportHeading(caption, 2));
        // A rating that is not positive is replaced by 1, which avoids division by zero; the
        // percentages then equal the raw kW values.
        double rated = pass.RatedPowerKw > 0 ? pass.RatedPowerKw : 1;
        // For example, FromKw 50 with a rated 200 kW gives 25 %.
        double fromPercent = window.FromKw / rated * 100, toPercent = window.ToKw / rated * 100;
        double idcBefore = DcLoad.LevelCurrentA(pass, fromPercent), idcAfter = DcLoad.LevelCurrentA(pass, toPercent);
        // Holds the step's After steady statistics; it fills the "Установившееся после" column of
        // the table.
        SteadyStats? voltageBefore = step?.After;
        (double? low, _) = ProtocolText.HasNorms(norms)
            ? TrialEvaluator.TransientLimits(norms, pass, fromPercent, toPercent, null, null, stats?.InitialUdc)
            : (null, null);
        (double Low, double High)? band = stats?.BandLowV is double lo && stats?.BandHighV is double hi ? ((lo + hi) / 2, (hi - lo) / 2) : null;
        // IndexOf returns -1 when stats is not among the step's transients, so both a missing step
        // or stats and an unknown transition give -1.
        int index = step is null || stats is null ? -1 : step.Transients.IndexOf(stats);
        // The index-th result of that indicator on the step belongs to this transition; null when
        // the step has fewer.
        IndicatorResult? TransientIndicator(TrialIndicator indicator) => index < 0 ? null
            : step!.Indicators.Where(item => item.Indicator == indicator).ElementAtOrDefault(index);
        // A chart needs at least two samples to draw a line.
        if (context.Options.Graphics is { } graphics && samples.Count > 1)
        {
            // The dip or overshoot limit is drawn only when norms produced one and Near accepts
            // the Udc samples against it.
            double? limit = low is double value && Near(samples.Select(sample => sample.Udc), value) ? value : null;
            byte[]? image = graphics.Transition(new TransitionChartData
            {
                Title = caption,
                Samples = samples,
                Direct = true,
                CommandS = window.CommandS,
                FromKw = window.FromKw,
                ToKw = window.ToKw,
                FromA = idcBefore,
                ToA = idcAfter,
                RatedU = pass.SetpointVoltageV,
                VoltageLimit = limit,
                VoltageBand = band,
                VoltageMarks = stats is null ? null : BandMarks.Of(stats, window.CommandS, stats.VoltageExitS, stats.VoltageRecoveryS)
            }, ChartWidthCm, TransitionChartHeightCm);
            // The note is built only for an image that was actually rendered, and each sentence
            // matches an overlay drawn on it.
            if (image is not null)
            {
                string note = "Время — от команды на изменение нагрузки, с; оранжевая линия — заданный ток (при напряжении уставки).";
                if (limit is not null) note += " Красный пунктир — граница нормы провала или выброса.";
                if (band is not null) note += " Зелёная полоса — полоса возврата напряжения.";
                if (stats is not null && HasBandMarks(stats.VoltageRecoveryS)) note += " Вертикальные отметки — выход из полосы и возврат в неё.";
                context.Document.Blocks.Add(new ReportImage(image, ChartWidthCm, TransitionChartHeightCm, note));
            }

            // The envelope chart depends on norms defining a normal-mode voltage envelope,
            // independently of whether the transition chart rendered.
            NormEnvelope? envelope = norms.Envelope(EnvelopeQuantity.Voltage, abnormal: false);
            if (envelope is not null)
            {
                // The time origin is the detected start, else the PLC confirmation, else the
                // command time.
                double start = stats?.StartS ?? window.ConfirmedS ?? window.CommandS;
                // The 1e-6 tolerance keeps a sample lying exactly at the start despite rounding;
                // times are rebased, so with start 10.0 a sample at 10.4 plots at 0.4.
                List<(double TimeS, double Value)> points = [.. samples.Where(sample => sample.TimeS >= start - 1e-6 && sample.IsDirect).Select(sample => (sample.TimeS - start, sample.Udc))];
                byte[]? chart = graphics.Envelope(new EnvelopeChartData { Title = $"{caption}: {Lower(envelope.Describe())}", Envelope = envelope, Points = points, Direct = true }, ChartWidthCm, 6.2);
                if (chart is not null)
                    context.Document.Blocks.Add(new ReportImage(chart, ChartWidthCm, 6.2, $"{Capitalize(envelope.Describe())}. Время — от начала перехода, с; красным — огибающая, точки — опросы комплекта Щ01П."));
            }
        }

        // Pre-transition samples reach 0.5 s past the command; with the command at 12.0, samples
        // up to 12.5 are included.
        List<TrialSample> before = [.. samples.Where(sample => sample.TimeS <= window.CommandS + 0.5)];
        // After-transition currents start only once the voltage settle window has passed since the
        // transition start. This list is empty when no statistics exist.
        List<TrialSample> after = stats is null ? [] : [.. samples.Where(sample => sample.TimeS >= stats.StartS + TrialMath.SettleWindowS)];
        // The voltage row comes from stats, while the current row is computed from the before and
        // after sample lists; a missing source prints through ProtocolText.Fixed as NaN.
        context.Document.Blocks.Add(new ReportTable(new ReportColumn[]
        {
            new("Величина", 1.4, ReportAlign.Left),
            new("До перехода", 1, ReportAlign.Right),
            new("Наименьшее", 1, ReportAlign.Right),
            new("Наибольшее", 1, ReportAlign.Right),
            new("Установившееся после", 1.3, ReportAlign.Right)
        }, new IReadOnlyList<ReportCell>[]
        {
            new ReportCell[] { new("U, В"), new(ProtocolText.Fixed(stats?.InitialUdc ?? double.NaN, 2)), new(ProtocolText.Fixed(stats?.MinUdc ?? double.NaN, 2)), new(ProtocolText.Fixed(stats?.MaxUdc ?? double.NaN, 2)), new(ProtocolText.Fixed(voltageBefore?.MeanUdc ?? double.NaN, 2)) },
            new ReportCell[] { new("I, А"), new(ProtocolText.Fixed(Mean(before.Select(sample => sample.Idc)), 1)), new(ProtocolText.Fixed(FiniteMin(after.Select(sample => sample.Idc)), 1)), new(ProtocolText.Fixed(FiniteMax(after.Select(sample => sample.Idc)), 1)), new(ProtocolText.Fixed(voltageBefore?.MeanIdc ?? double.NaN, 1)) }
        }));

        // The currents are the levels DcLoad gives for the from and to percentages at the setpoint
        // voltage, not measured values.
        List<ReportField> fields = [new("Нагрузка", $"{ProtocolText.Number(idcBefore, 1)} → {ProtocolText.Number(idcAfter, 1)} А ({ProtocolText.Number(fromPercent, 1)} → {ProtocolText.Number(toPercent, 1)} % I ном) при напряжении уставки")];
        if (stats is not null)
        {
            // The band range is appended only when both band bounds are known.
            fields.Add(new("Время возврата в полосу", Recovery(stats.VoltageRecoveryS) + (stats is not null && stats.BandLowV is double lowV && stats.BandHighV is double highV ? $" (полоса {ProtocolText.Fixed(lowV, 2)}…{ProtocolText.Fixed(highV, 2)} В)" : string.Empty)));
            IndicatorResult? envelopeUdc = TransientIndicator(TrialIndicator.VoltageEnvelope);
            // The field is highlighted as danger only when the verdict tone is danger; other tones
            // print without highlight.
            if (envelopeUdc is not null) fields.Add(new("Огибающая напряжения", $"{ProtocolText.Value(envelopeUdc)}, {ProtocolText.Verdict(envelopeUdc)}{(string.IsNullOrWhiteSpace(envelopeUdc.Note) ? string.Empty : ". " + envelopeUdc.Note)}", ProtocolText.VerdictTone(envelopeUdc.Verdict) == Tone.Danger ? Tone.Danger : Tone.None));
            // A positive offset means the transition started after the command; Detected chooses
            // whether the text credits the power change or the confirmation or command.
            fields.Add(new("Момент перехода", TrialText.Signed(stats.StartS - window.CommandS, 2) + " с от команды " + (stats.Detected ? "(по изменению P)" : "(по подтверждению ПЛК или команде)")));
            fields.Add(WindowSamples(context, window, stats));
        }
        else
            fields.Add(new("Оценка перехода", "не выполнялась (недостоверно — см. сводную таблицу)", Tone.Warning));
        context.Document.Blocks.Add(new ReportFields(fields));
    }

    /// <summary>
    /// Readings of one step: a per-second trend of the step when graphics are set, then a row per
    /// time point with the power, the power factor, the voltages, the currents and the frequency reduced
    /// to the generator. Direct-current sources get their own grid.
    /// </summary>
    private static void AddTableReadings(Context context, int stepIndex, IReadOnlyList<TrialTableRow> rows)
    {
        // Blocks are appended to this list in order, so the title paragraph always precedes any
        // chart or table.
        List<ReportBlock> blocks = context.Document.Blocks;
        GensetPassport pass = context.Description.Passport;
        TrialStepResult? step = context.Steps.LastOrDefault(item => item.StepIndex == stepIndex);
        string title = step is null ? $"Шаг {stepIndex + 1}" : $"Шаг {stepIndex + 1} «{step.Caption}»";
        blocks.Add(new ReportParagraph(title, Tone.None, true, false));

        // Direct-current sources return after their own grid, and the title paragraph added above
        // stays in place before it.
        if (pass.IsDcSource)
        {
            AddDirectTableReadings(context, step, title, rows);
            return;
        }

        // Aerodrome units show phase voltages and their rated phase voltage; other units show line
        // voltages.
        bool aerodrome = pass.IsAerodrome;
        IProtocolGraphics? graphics = context.Options.Graphics;
        if (graphics is not null && step is not null)
        {
            // Uses per-second samples whose time lies inside the step, bounds included, reduced
            // along the passport reduction line.
            IReadOnlyList<TrialSample> line = TrialMath.ReduceToGenerator([.. context.Content.Seconds.Where(sample => sample.TimeS >= step.StartS && sample.TimeS <= step.EndS)], pass.ReductionLine);
            if (line.Count > 1)
            {
                byte[]? image = graphics.Trend(new TrendChartData
                {
                    Title = title,
                    Samples = line,
                    PhaseVoltages = aerodrome,
                    StartS = step.StartS,
                    TargetKw = step.TargetKw,
                    RatedU = aerodrome ? pass.RatedPhaseVoltageV : pass.RatedVoltageV,
                    RatedF = pass.RatedFrequencyHz
                }, ChartWidthCm, TrendChartHeightCm);
                if (image is not null)
                    blocks.Add(new ReportImage(image, ChartWidthCm, TrendChartHeightCm, "Время — от начала шага, мин; посекундные значения."));
            }
        }

        // A row stored without values gives an all-NaN sample, so its cells print as dashes.
        IReadOnlyList<TrialSample> reduced = TrialMath.ReduceToGenerator([.. rows.Select(row => row.Values ?? TrialSample.FromValues(row.TimeS, []))], pass.ReductionLine);
        // Rows at every requested time point; the power factor is computed from the reduced values.
        string[] voltageHeaders = aerodrome ? ["U A, В", "U B, В", "U C, В"] : ["U AB, В", "U BC, В", "U CA, В"];
        // The lambda reads reduced[index], which relies on ReduceToGenerator returning one sample
        // per row in the same order.
        blocks.Add(new ReportTable(new ReportColumn[]
        {
            new("Время", 0.95, ReportAlign.Left),
            new("P, кВт", 0.85, ReportAlign.Right),
            new("Q, квар", 0.85, ReportAlign.Right),
            new("cos φ", 0.7, ReportAlign.Right),
            new(voltageHeaders[0], 0.8, ReportAlign.Right),
            new(voltageHeaders[1], 0.8, ReportAlign.Right),
            new(voltageHeaders[2], 0.8, ReportAlign.Right),
            new("I A, А", 0.8, ReportAlign.Right),
            new("I B, А", 0.8, ReportAlign.Right),
            new("I C, А", 0.8, ReportAlign.Right),
            new("f, Гц", 0.75, ReportAlign.Right)
        }, [.. rows.Select((row, index) =>
        {
            TrialSample sample = reduced[index];
            // cos φ is P divided by apparent power; for P 80 and Q 60, S is 100 and the cell reads
            // 0.800. A near-zero S prints a dash instead of dividing.
            double apparent = Math.Sqrt(sample.P * sample.P + sample.Q * sample.Q);
            return (IReadOnlyList<ReportCell>)new ReportCell[]
            {
                new(ProtocolText.Time(row.Time)),
                new(ProtocolText.Fixed(sample.P, 1)),
                new(ProtocolText.Fixed(sample.Q, 1)),
                new(apparent > 1e-9 ? ProtocolText.Fixed(sample.P / apparent, 3) : "—"),
                new(ProtocolText.Fixed(aerodrome ? sample.PhaseVoltage(0) : sample.Uab, 1)),
                new(ProtocolText.Fixed(aerodrome ? sample.PhaseVoltage(1) : sample.Ubc, 1)),
                new(ProtocolText.Fixed(aerodrome ? sample.PhaseVoltage(2) : sample.Uca, 1)),
                new(ProtocolText.Fixed(sample.Ia, 1)),
                new(ProtocolText.Fixed(sample.Ib, 1)),
                new(ProtocolText.Fixed(sample.Ic, 1)),
                new(ProtocolText.Fixed(sample.F, 2))
            };
        })], true));
    }

    private static void AddDirectTableReadings(Context context, TrialStepResult? step, string title, IReadOnlyList<TrialTableRow> rows)
    {
        List<ReportBlock> blocks = context.Document.Blocks;
        if (context.Options.Graphics is { } graphics && step is not null)
        {
            List<TrialSample> samples = [.. context.Content.Seconds.Where(sample => sample.TimeS >= step.StartS && sample.TimeS <= step.EndS)];
            if (samples.Count > 1)
            {
                // A missing target current is passed as 0 by GetValueOrDefault.
                byte[]? image = graphics.Trend(new TrendChartData { Title = title, Samples = samples, Direct = true, StartS = step.StartS, TargetKw = step.TargetKw, TargetA = step.TargetA.GetValueOrDefault(), RatedU = context.Description.Passport.SetpointVoltageV }, ChartWidthCm, TrendChartHeightCm);
                if (image is not null) blocks.Add(new ReportImage(image, ChartWidthCm, TrendChartHeightCm, "Время — от начала шага, мин; посекундные значения комплекта Щ01П."));
            }
        }
        // A row without Values prints NaN inputs for all three measured cells.
        blocks.Add(new ReportTable(new ReportColumn[] { new("Время", 1.2, ReportAlign.Left), new("U, В", 1, ReportAlign.Right), new("I, А", 1, ReportAlign.Right), new("P, кВт", 1, ReportAlign.Right) }, [.. rows.Select(row => (IReadOnlyList<ReportCell>)new ReportCell[] { new(ProtocolText.Time(row.Time)), new(ProtocolText.Fixed(row.Values?.Udc ?? double.NaN, 2)), new(ProtocolText.Fixed(row.Values?.Idc ?? double.NaN, 1)), new(ProtocolText.Fixed(row.Values?.P ?? double.NaN, 2)) })], true));
    }

    /// <summary>
    /// Writes the event journal as a numbered level-1 heading followed by a table, or by a one-line
    /// note when there are no events.
    /// </summary>
    private static void AddEvents(Context context)
    {
        List<ReportBlock> blocks = context.Document.Blocks;
        // The heading text is passed through context.Next before it is added.
        blocks.Add(new ReportHeading(context.Next("Журнал событий испытания"), 1));
        if (context.Content.Events.Count == 0)
        {
            blocks.Add(new ReportParagraph("Событий нет.", Tone.Neutral, false, false));
            return;
        }
        // Kinds "interrupt" and "alarm" are marked danger, "warning" and "dropout" warning, and
        // every other kind unmarked.
        blocks.Add(new ReportTable(new ReportColumn[] { new("Время", 0.9, ReportAlign.Left), new("От начала", 0.8, ReportAlign.Left), new("Вид", 1.4, ReportAlign.Left), new("Событие", 6, ReportAlign.Left) }, [.. context.Content.Events.Select(item => (IReadOnlyList<ReportCell>)new ReportCell[] { new(ProtocolText.Time(item.Time)), new(ProtocolText.Elapsed(item.TimeS)), new(TrialText.EventKind(item.Kind), item.Kind is "interrupt" or "alarm" ? Tone.Danger : item.Kind is "warning" or "dropout" ? Tone.Warning : Tone.None), new(item.Text) })], true));
    }
}
