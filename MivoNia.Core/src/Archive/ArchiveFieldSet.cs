using System;
using System.Collections.Generic;
using System.Linq;

namespace MivoNia.Core.Archive;

/// <summary>
/// One field of an archived row: its byte range, register type, scale and deadband rule.
/// </summary>
public sealed record ArchiveField(
    int Start, int Width, MivoNia.Core.Registers.RegisterType Type, double Scale,
    DeadbandRule Rule, string Title, double Step = 0, double Percent = 0, double Nominal = 0, int[]? Currents = null);

/// <summary>
/// The fields of an archived row, with the deadband checks and the counting of fields that are written too often.
/// </summary>
public abstract class ArchiveFieldSet
{
    /// <summary>
    /// A field is reported when written in at least half of at least 300 polls over a 10-minute
    /// window. For example, 210 writes in 400 polls gives 0.525.
    /// </summary>
    public const double ChatterShare = 0.5;
    public const int ChatterMinPolls = 300;
    public static readonly TimeSpan ChatterWindow = TimeSpan.FromMinutes(10);

    private int[] writes = Array.Empty<int>();
    private int polls;
    private DateTimeOffset windowStart = DateTimeOffset.MinValue;

    public abstract IReadOnlyList<ArchiveField> Fields { get; }

    public void Count(DateTimeOffset time, IReadOnlyList<int> written)
    {
        // A changed field count resizes the counters, and this also zeroes them.
        if (writes.Length != Fields.Count) writes = new int[Fields.Count];
        if (windowStart == DateTimeOffset.MinValue) windowStart = time;
        polls++;
        // Indices must lie within Fields, and a repeated index counts twice.
        foreach (var index in written) writes[index]++;
    }

    /// <summary>
    /// Once the chatter window has passed: the fields written in at least <see cref="ChatterShare"/> of the polls.
    /// The counters then start over.
    /// </summary>
    public List<(ArchiveField Field, double Share)> TakeChatter(DateTimeOffset now)
    {
        var result = new List<(ArchiveField, double)>();
        // Until the window has passed, the counters keep running and nothing is reported.
        if (windowStart == DateTimeOffset.MinValue || now - windowStart < ChatterWindow) return result;
        // With too few polls the window ends unreported but is still reset.
        if (polls >= ChatterMinPolls)
            for (var index = 0; index < writes.Length; index++)
            {
                var share = (double)writes[index] / polls;
                if (share >= ChatterShare) result.Add((Fields[index], share));
            }
        Array.Clear(writes);
        polls = 0;
        windowStart = now;
        return result;
    }

    /// <summary>
    /// For example, with 1 A and 2 %, a written current of 80 A needs a change of max(1, 1.6) = 1.6
    /// A. An unknown rule gives 0, so every finite value counts as changed.
    /// </summary>
    public static double Threshold(ArchiveField field, double written, MivoNia.Core.Site.ArchiveSettings settings) => field.Rule switch
    {
        DeadbandRule.Voltage => settings.VoltageThresholdV,
        DeadbandRule.Current => Math.Max(settings.CurrentThresholdA,
            Math.Abs(written) * settings.CurrentThresholdPercent / 100),
        DeadbandRule.Frequency => settings.FrequencyThresholdHz,
        DeadbandRule.PowerFactor => settings.PowerFactorThreshold,
        DeadbandRule.Power => Math.Max(settings.PowerThresholdKw,
            Math.Abs(written) * settings.CurrentThresholdPercent / 100),
        DeadbandRule.DcVoltage => field.Nominal * settings.DcVoltageThresholdPercent / 100,
        DeadbandRule.Relative => Math.Max(field.Step, Math.Abs(written) * field.Percent / 100),
        DeadbandRule.Thd => settings.ThdThresholdPercent,
        _ => 0d,
    };

    public static bool Exceeds(ArchiveField field, double current, double written, MivoNia.Core.Site.ArchiveSettings settings)
    {
        // A non-finite value means unavailable. A change between available and unavailable always
        // counts, while two unavailable values never do.
        var availableNow = double.IsFinite(current);
        var availableWritten = double.IsFinite(written);
        return availableNow != availableWritten
            || availableNow && Math.Abs(current - written) >= Threshold(field, written, settings);
    }

    /// <summary>
    /// Changed fields, grouped into contiguous runs, so the bytes of unchanged neighbours are never written.
    /// Runs no further apart than the join gap merge: the values that fit in one run header
    /// (<see cref="ArchiveFormat.RunHeaderSize"/> bytes) cost no more to write than the header.
    /// </summary>
    public List<(int Start, int Width)> Runs(IReadOnlyList<int> changed, int bytesPerValue)
    {
        var joinGap = ArchiveFormat.RunHeaderSize / bytesPerValue;
        // An empty list of changed fields gives no runs.
        var ranges = changed
            .Select(index => (Start: Fields[index].Start, Width: Fields[index].Width))
            .OrderBy(range => range.Start).ToList();
        var runs = new List<(int Start, int Width)>();
        foreach (var (start, width) in ranges)
        {
            if (runs.Count > 0)
            {
                var previous = runs[^1];
                // For example, fields (0,2), (2,2) and (8,4) with a gap of 4 become one run
                // (0,12). With a gap of 2 they become (0,4) and (8,4).
                if (start <= previous.Start + previous.Width + joinGap)
                {
                    // Max keeps a run from shrinking when a field lies inside it.
                    runs[^1] = (previous.Start, Math.Max(previous.Width, start + width - previous.Start));
                    continue;
                }
            }
            runs.Add((start, width));
        }
        return runs;
    }
}
