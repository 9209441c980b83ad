using System;
using System.Collections.Generic;
using System.Linq;

namespace MivoNia.Core.Trials;

/// <summary>
/// Ein Stand der Messgröße auf einer Seite der Hülle. Er enthält die summierte
/// Dauer, in der die Messgröße diesen Stand erreicht oder überschritten hat,
/// und die Grenze der Hülle für diese Dauer.
/// </summary>
public sealed record EquivalentPoint(double DurationS, double Level, bool Above, int Channel, double Limit, bool Inside)
{
    /// <summary>
    /// Abstand zur Grenze in derselben Einheit: positiv innerhalb der Hülle,
    /// negativ außerhalb.
    /// </summary>
    public double Margin => Above ? Limit - Level : Level - Limit;
}

/// <summary>
/// Eine abgetastete Messgröße gegen die näher liegende Grenze der Hülle.
/// <see cref="TimeS"/> zählt in Sekunden ab Beginn der Messzeit.
/// </summary>
public sealed record CurvePoint(double TimeS, double Value, bool Above, double Limit, bool Inside)
{
    public double Margin => Above ? Limit - Value : Value - Limit;
}

/// <summary>Bewertung der Messgröße gegen die Hülle.</summary>
/// <param name="Evaluated">
/// Ob eine Bewertung stattfand. Der Wert ist <c>false</c>, wenn die Hülle kein
/// Endstück hat oder kein Kanal einen gültigen Messwert liefert. In diesem Fall
/// hat <see cref="Inside"/> keine Bedeutung.
/// </param>
/// <param name="Inside">Ob alle verglichenen Punkte innerhalb der Hülle liegen.</param>
/// <param name="Points">Die je Stand, Seite und Kanal verglichenen Punkte.</param>
public sealed record EnvelopeCheck(
    bool Evaluated,
    bool Inside,
    IReadOnlyList<EquivalentPoint> Points,
    EquivalentPoint? Worst,
    double StepS)
{
    /// <summary>Keine Hülle bekannt: die Bewertung entfällt.</summary>
    public static EnvelopeCheck NotEvaluated { get; } = new(false, false, Array.Empty<EquivalentPoint>(), null, 0);

    /// <summary>Der ungünstigste Punkt des zeitgetreuen Verlaufs, falls dieser geprüft wurde.</summary>
    public CurvePoint? Curve { get; init; }
}

public static class EnvelopeMath
{
    private const double GapSteps = 3;
    private const double Epsilon = 1e-9;

    /// <summary>
    /// Prüft die Messgröße ab <paramref name="startS"/> je Kanal gegen die Hülle.
    /// Wenn <paramref name="curve"/> gesetzt ist, wird zusätzlich der zeitgetreue
    /// Verlauf geprüft.
    /// </summary>
    public static EnvelopeCheck Check(
        NormEnvelope envelope,
        IReadOnlyList<TrialSample> samples,
        double startS,
        Func<TrialSample, int, double> value,
        int channels,
        bool curve = false)
    {
        EnvelopePoint? tail = envelope.Tail;
        if (tail is null)
        {
            return EnvelopeCheck.NotEvaluated;
        }

        // Epsilon keeps the sample stamped at startS despite rounding.
        List<TrialSample> buildup = samples.Where(sample => sample.TimeS >= startS - Epsilon).ToList();
        // One step is shared by all channels and is taken from every sample from startS on,
        // including those whose reading is not finite.
        double step = Step(buildup);
        var points = new List<EquivalentPoint>();
        CurvePoint? worstCurve = null;
        var seen = false;
        for (var channel = 0; channel < channels; channel++)
        {
            var series = new List<(double Time, double Value)>(buildup.Count);
            foreach (TrialSample sample in buildup)
            {
                double reading = value(sample, channel);
                if (double.IsFinite(reading))
                {
                    series.Add((sample.TimeS, reading));
                }
            }

            // A channel without a finite reading adds no points. If every channel is like this,
            // the result is NotEvaluated.
            if (series.Count == 0)
            {
                continue;
            }

            seen = true;
            points.AddRange(Side(envelope, series, step, tail.Upper, above: true, channel));
            points.AddRange(Side(envelope, series, step, tail.Lower, above: false, channel));
            if (curve)
            {
                CurvePoint? point = Curve(envelope, series, startS);
                // Across channels only the curve point with the smallest margin is kept.
                if (point is not null && (worstCurve is null || point.Margin < worstCurve.Margin))
                {
                    worstCurve = point;
                }
            }
        }

        if (!seen)
        {
            return EnvelopeCheck.NotEvaluated;
        }

        // Points stay empty when no reading lies beyond steady on either side. Worst is then null,
        // and the run counts as inside unless the curve fails.
        EquivalentPoint? worst = points.Count == 0 ? null : points.MinBy(point => point.Margin);
        bool inside = points.All(point => point.Inside) && (worstCurve is null || worstCurve.Inside);
        return new EnvelopeCheck(true, inside, points, worst, step) { Curve = worstCurve };
    }

    /// <summary>Spannung der angegebenen Phase.</summary>
    public static double PhaseVoltage(TrialSample sample, int phase) => sample.PhaseVoltage(phase);

    /// <summary>
    /// Frequenz: eine gemeinsame Größe für alle Kanäle.
    /// Der Kanal ändert sie nicht.
    /// </summary>
    public static double Frequency(TrialSample sample, int channel) => sample.F;

    /// <summary>
    /// Gleichspannung: eine gemeinsame Größe für alle Kanäle.
    /// Der Kanal ändert sie nicht.
    /// </summary>
    public static double DirectVoltage(TrialSample sample, int channel) => sample.Udc;

    /// <summary>
    /// Die Punkte einer Seite: jeder Stand jenseits des stationären Werts mit der
    /// summierten Dauer, in der die Messgröße ihn erreicht oder überschritten hat.
    /// Diese Dauer wird gegen die Grenze der Hülle verglichen. Eine Lücke von mehr
    /// als <see cref="GapSteps"/> Abtastschritten beendet einen Lauf.
    /// </summary>
    private static IEnumerable<EquivalentPoint> Side(
        NormEnvelope envelope,
        List<(double Time, double Value)> series,
        double step,
        double steady,
        bool above,
        int channel)
    {
        // Every distinct reading beyond steady is a threshold, so the work grows with distinct
        // levels times samples.
        List<double> levels = series
            .Where(item => above ? item.Value > steady + Epsilon : item.Value < steady - Epsilon)
            .Select(item => item.Value)
            .Distinct()
            .ToList();

        foreach (double level in levels)
        {
            var excess = 0.0;
            double? runStart = null;
            var runEnd = 0.0;
            var previous = double.NaN;
            foreach ((double time, double value) in series)
            {
                // A sample equal to the level within Epsilon counts as reaching it.
                bool beyond = above ? value >= level - Epsilon : value <= level + Epsilon;
                // A jump of more than three steps ends the current run even if both samples are
                // beyond the level. With a 0.02 s step, any jump over 0.06 s splits the run.
                bool gap = double.IsFinite(previous) && time - previous > step * GapSteps + Epsilon;
                if (!beyond || gap)
                {
                    if (runStart is { } start)
                    {
                        // Each run counts its span plus one step, so a lone sample still counts as
                        // one step. With a step of 0.02 s and samples at 0.00, 0.02 and 0.04, the
                        // run adds 0.04 + 0.02 = 0.06 s.
                        excess += runEnd - start + step;
                    }

                    runStart = null;
                }

                if (beyond)
                {
                    runStart ??= time;
                    runEnd = time;
                }

                previous = time;
            }

            // Closes a run that is still open at the last sample.
            if (runStart is { } last)
            {
                excess += runEnd - last + step;
            }

            (double startTime, double endTime) = envelope.At(excess);
            // The above side is checked against the first bound returned by At, the below side
            // against the second.
            double limit = above ? startTime : endTime;
            bool inside = above ? level <= limit + Epsilon : level >= limit - Epsilon;
            yield return new EquivalentPoint(excess, level, above, channel, limit, inside);
        }
    }

    /// <summary>
    /// Der zeitgetreue Verlauf gegen die Hülle. Jeder Wert wird mit der näheren
    /// Grenze verglichen; zurückgegeben wird der Punkt mit dem kleinsten Abstand.
    /// Die Zeiten zählen in Sekunden ab Beginn der Messzeit.
    /// </summary>
    private static CurvePoint? Curve(NormEnvelope envelope, List<(double Time, double Value)> series, double startS)
    {
        CurvePoint? worst = null;
        foreach ((double time, double value) in series)
        {
            // Samples just before startS are kept by the Epsilon tolerance, so elapsed is clamped
            // to zero rather than going negative.
            double elapsed = Math.Max(0, time - startS);
            (double startTime, double endTime) = envelope.At(elapsed);
            // The value counts as above when it exceeds the mean of the two bounds, so it is
            // always compared with the nearer bound.
            bool above = value - startTime > endTime - value;
            double limit = above ? startTime : endTime;
            var point = new CurvePoint(elapsed, value, above, limit, above ? value <= startTime + Epsilon : value >= endTime - Epsilon);
            if (worst is null || point.Margin < worst.Margin)
            {
                worst = point;
            }
        }

        return worst;
    }

    /// <summary>Der mittlere (Median-)Abstand aufeinanderfolgender Aufzeichnungen.</summary>
    public static double Step(IReadOnlyList<TrialSample> samples)
    {
        var gaps = new List<double>(samples.Count);
        for (var index = 1; index < samples.Count; index++)
        {
            double dt = samples[index].TimeS - samples[index - 1].TimeS;
            // Repeated timestamps give no gap and are skipped.
            if (dt > Epsilon)
            {
                gaps.Add(dt);
            }
        }

        if (gaps.Count == 0)
        {
            // Fewer than two distinct timestamps fall back to 0.02 s.
            return 0.02;
        }

        gaps.Sort();
        // Upper median, so a few long pauses do not widen the step. Gaps 0.01, 0.02, 0.02, 0.05
        // give index 2, which is 0.02.
        return gaps[gaps.Count / 2];
    }

    /// <summary>
    /// Die maßgebliche Messgröße einer Aufzeichnung. Bei einer Frequenzhülle ist
    /// es die Frequenz und bei Gleichspannung die Gleichspannung. Sonst ist es
    /// die Phasenspannung mit dem größten Abstand zur Mitte der Hülle.
    /// </summary>
    public static double Worst(NormEnvelope envelope, TrialSample sample)
    {
        if (envelope.Quantity == EnvelopeQuantity.Frequency)
        {
            return sample.F;
        }

        if (sample.IsDirect)
        {
            return sample.Udc;
        }

        EnvelopePoint? tail = envelope.Tail;
        // The centre is the midpoint of the tail bounds, or 0 without a tail.
        double nominal = tail is null ? 0 : (tail.Upper + tail.Lower) / 2;
        var worst = double.NaN;
        for (var phase = 0; phase < 3; phase++)
        {
            double value = sample.PhaseVoltage(phase);
            if (double.IsFinite(value) && (double.IsNaN(worst) || Math.Abs(value - nominal) > Math.Abs(worst - nominal)))
            {
                worst = value;
            }
        }

        // NaN when no phase gives a finite value.
        return worst;
    }
}
