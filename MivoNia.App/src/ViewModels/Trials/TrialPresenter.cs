/*
 * Turns recorded trial samples and transient statistics into chart data: point series, flat
 * reference levels, band exit and return marks, and an envelope panel with its verdict text. All
 * methods are static and keep no state. Each one takes the trial start time and places offsets
 * given in seconds on an absolute time axis by adding them to it. Points and Marks feed the time
 * charts, and Level draws a flat line between two times. Envelope cuts the samples to the envelope
 * window and pairs them with a toned verdict.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using System.Windows.Media;
using MivoNia.Core;
using MivoNia.Core.Trials;
using MivoNia.Presentation.Trials;
using MivoNia.Wpf.Controls;

namespace MivoNia.App.ViewModels.Trials;

public sealed record TrialIssueLine(string Text, Tone Tone)
{
    public string? ActionText { get; init; }

    public ICommand? Action { get; init; }

    /// <summary>
    /// True whenever Action is set, whether or not ActionText is given.
    /// </summary>
    public bool HasAction => Action != null;
}

public sealed record EnvelopeView(string Title, NormEnvelope Envelope, IReadOnlyList<EnvelopeSample> Samples, string Verdict, Tone Tone);

public static class TrialPresenter
{
    public static readonly Color VoltageColor = Color.FromRgb(55, 138, 221);
    public static readonly Color FrequencyColor = Color.FromRgb(29, 158, 117);
    public static readonly Color PowerColor = Color.FromRgb(136, 135, 128);
    public static readonly Color SetpointColor = Color.FromRgb(208, 138, 46);
    public static readonly Color NormColor = Color.FromRgb(226, 75, 74);
    public static readonly Color ExitColor = Color.FromRgb(224, 123, 0);
    public static readonly Color ReturnColor = Color.FromRgb(46, 157, 74);

    /// <summary>
    /// Exit and recovery times are offsets from the transient start, so both are shifted by
    /// stats.StartS before being added to started; the exit mark passes true as its last argument
    /// and the return mark passes false.
    /// </summary>
    private static void AddExit(List<ChartMark> marks, TransientStats stats, double? exit, double? recovery, DateTime started)
    {
        if (exit is { } exitS)
            marks.Add(new ChartMark(started.AddSeconds(stats.StartS + exitS),
                $"выход из полосы {TextFormat.Fixed(exitS, 2)} с", ExitColor, true));
        // A recovery of zero or less adds no return mark, while an exit of exactly zero is still
        // marked.
        if (recovery is { } recS && recS > 0)
            marks.Add(new ChartMark(started.AddSeconds(stats.StartS + recS),
                $"возврат в полосу {TextFormat.Fixed(recS, 2)} с", ReturnColor, false));
    }

    /// <summary>
    /// Voltage and frequency are handled independently, so one chart can get marks for a transient
    /// while the other gets none.
    /// </summary>
    public static (List<ChartMark> Voltage, List<ChartMark> Frequency) Marks(IEnumerable<TransientStats> transients, DateTime started)
    {
        var v = new List<ChartMark>();
        var f = new List<ChartMark>();
        foreach (var t in transients)
        {
            AddExit(v, t, t.VoltageExitS, t.VoltageRecoveryS, started);
            AddExit(f, t, t.FrequencyExitS, t.FrequencyRecoveryS, started);
        }
        return (v, f);
    }

    /// <summary>
    /// Each point holds a min, middle and max. In direct mode the lists hold Udc, Idc and P with
    /// all three equal. Otherwise the first list spreads the three line or phase voltages, and the
    /// second list carries F rather than a current.
    /// </summary>
    public static (List<ChartPoint> Voltage, List<ChartPoint> Current, List<ChartPoint> Power) Points(IReadOnlyList<TrialSample> samples, DateTime started, bool phase = false, bool direct = false)
    {
        var v = new List<ChartPoint>(samples.Count);
        var i = new List<ChartPoint>(samples.Count);
        var p = new List<ChartPoint>(samples.Count);
        foreach (var s in samples)
        {
            var time = started.AddSeconds(s.TimeS);
            if (direct)
            {
                v.Add(new ChartPoint(time, s.Udc, s.Udc, s.Udc));
                i.Add(new ChartPoint(time, s.Idc, s.Idc, s.Idc));
                p.Add(new ChartPoint(time, s.P, s.P, s.P));
                continue;
            }
            // Non-finite values are dropped before aggregating: 229, NaN and 231 give min 229,
            // average 230 and max 231. If none remain, a NaN point still fills the time slot, so
            // each list keeps one point per sample.
            var values = (phase ? new[] { s.PhaseVoltage(0), s.PhaseVoltage(1), s.PhaseVoltage(2) }
                : new[] { s.Uab, s.Ubc, s.Uca }).Where(double.IsFinite).ToArray();
            v.Add(values.Length == 0 ? new ChartPoint(time, double.NaN, double.NaN, double.NaN)
                : new ChartPoint(time, values.Min(), values.Average(), values.Max()));
            i.Add(new ChartPoint(time, s.F, s.F, s.F));
            p.Add(new ChartPoint(time, s.P, s.P, s.P));
        }
        return (v, i, p);
    }

    /// <summary>
    /// Two points at start and end with IsStep set draw a horizontal line at value.
    /// </summary>
    public static ChartSeries Level(string title, string unit, Color color, double value, DateTime start, DateTime end) => new()
    {
        Title = title,
        Unit = unit,
        Color = color,
        IsStep = true,
        Points = [new ChartPoint(start, value, value, value), new ChartPoint(end, value, value, value)],
    };

    public static EnvelopeView Envelope(NormEnvelope envelope, IEnumerable<TrialSample> samples, double startS, IndicatorResult? result, string caption, bool direct = false)
    {
        // The scale is built from the envelope alone with an empty list, so its End bounds the
        // window whatever the samples are.
        var scale = EnvelopeScale.For(envelope, []);
        // Samples are kept from startS, with 1e-6 slack for rounding, up to startS plus scale.End,
        // and are re-based so the window starts at zero. Those whose worst envelope value is not
        // finite are dropped after mapping.
        var visible = samples.Where(sample => sample.TimeS >= startS - 1e-6 && sample.TimeS - startS <= scale.End)
            .Select(sample => new EnvelopeSample(sample.TimeS - startS, EnvelopeMath.Worst(envelope, sample))).Where(sample => double.IsFinite(sample.Value)).ToList();
        var quantity = envelope.Quantity != EnvelopeQuantity.Voltage ? "f, Гц"
            : direct ? "U, В" : "U фазное, В";
        // A blank Reference falls back to a generic envelope word.
        var title = $"{quantity} · {(string.IsNullOrWhiteSpace(envelope.Reference) ? "огибающая" : envelope.Reference)} · {caption}";
        // Conforms and NotConforms get the annex wording. With no result, the text tells an empty record
        // apart from a step still running.
        var (verdict, tone) = result switch
        {
            { Verdict: TrialVerdict.Conforms } => ("Приложение А: в пределах огибающей. " + result.Note, Tone.Success),
            { Verdict: TrialVerdict.NotConforms } => ("Приложение А: " + (result.Note ?? "выход за огибающую."), Tone.Danger),
            not null => (TrialText.Verdict(result.Verdict) + (string.IsNullOrWhiteSpace(result.Note) ? "." : ": " + result.Note), TrialLooks.ToneOf(result.Verdict)),
            _ when visible.Count == 0 => ("Переход ещё не записан.", Tone.Info),
            _ => ("Итог по приложению А — когда шаг закончится.", Tone.Info),
        };
        // Trim removes the trailing space left when a Conforms result has a null or empty Note.
        return new EnvelopeView(title, envelope, visible, verdict.Trim(), tone);
    }
}
