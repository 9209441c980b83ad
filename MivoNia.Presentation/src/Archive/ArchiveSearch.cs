/*
 * Searches archived activity for periods when a condition held, in two ways. Scan checks a trigger
 * condition over several keys. It first narrows the period with per-minute summaries, whose minima
 * and maxima bound every value, then confirms each candidate against second-level detail series,
 * and it treats the last minutes before now as a candidate because they have no summary yet.
 * ScanParameter walks the activity records in order and pulls one field from each, building runs
 * of matching records or listing each change of value. Both turn the local range into archive
 * moments and clamp its end to the given current time; if the list reaches MaxResults during the
 * scan, they stop and return Clipped as true.
 */
using MivoNia.Core.Archive;
using MivoNia.Core.Registers;
using MivoNia.Core.Site;

namespace MivoNia.Presentation.Archive;

/// <summary>Search over the archived activity in the files: the same conditions as on the live image, over the period.</summary>
public static class ArchiveSearch
{
    /// <summary>Cap on the number of results.</summary>
    public const int MaxResults = 2000;

    /// <summary>Over the local time range, with the local zone and the current time.</summary>
    public static (List<ArchiveSearchResult> Found, bool Clipped) Scan(
        string root, string stream, string[] keys,
        DateTime from, DateTime to,
        (TriggerCondition Condition, TriggerPhases Phases, double Low, double High, TimeSpan Duration) criteria,
        string unit, CancellationToken token,
        Action<DateTime>? progress = null) =>
        Scan(ArchiveFiles.Folder(root), stream, keys, from, to, criteria, unit,
            TimeZoneInfo.Local, DateTimeOffset.Now, token, progress);

    /// <summary>Two passes. The minute summaries, checked with their minima and maxima, pick candidate minutes: the value always lies inside them, so a minute outside cannot contain a result. Candidates are then checked second by second. A candidate without seconds is reported from the summaries.</summary>
    public static (List<ArchiveSearchResult> Found, bool Clipped) Scan(
        ArchiveFiles files, string stream, string[] keys,
        DateTime from, DateTime to,
        (TriggerCondition Condition, TriggerPhases Phases, double Low, double High, TimeSpan Duration) criteria,
        string unit, TimeZoneInfo zone, DateTimeOffset now, CancellationToken token,
        Action<DateTime>? progress = null)
    {
        // Culture and suffix only shape the displayed text; an empty unit leaves the suffix empty,
        // so values get no trailing space.
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        var suffix = unit.Length > 0 ? " " + unit : string.Empty;
        var found = new List<ArchiveSearchResult>();
        var windowStart = ArchiveTime.Moment(from, zone);
        var windowEnd = ArchiveTime.Moment(to, zone);
        // Clamping to now keeps the window out of the future; a window that is then empty or
        // reversed returns no results and is not clipped.
        if (windowEnd > now) windowEnd = now;
        if (windowEnd <= windowStart) return (found, false);
        // Search bundles the per-scan values that Report needs, so each report passes them in one
        // argument by ref.
        var search = new Search
        {
            windowStart = windowStart,
            windowEnd = windowEnd,
            criteria = criteria,
            zone = zone,
            found = found,
            culture = culture,
            suffix = suffix,
        };
        // Start to End is the range checked second by second. Coverage is where the summary-backed
        // part ends and is used only if no second matches. Worst is the worst value across the
        // merged minutes.
        var candidates = new List<(DateTimeOffset Start, DateTimeOffset End, DateTimeOffset Coverage, double Worst)>();
        var minima = new double[keys.Length];
        var maxima = new double[keys.Length];
        // Truncates the window start to a whole minute, e.g. 10:05:37.2 becomes 10:05:00, and
        // reading then begins one minute earlier at 10:04:00.
        var floor = new DateTimeOffset(windowStart.Ticks - windowStart.Ticks % TimeSpan.TicksPerMinute, windowStart.Offset);
        var previousMinute = floor.AddMinutes(-1);
        // Tracks the end of the latest minute that has a summary; it stays null when no summary
        // was read, which the tail check below relies on.
        DateTimeOffset? coveredTo = null;
        foreach (var summaries in ArchiveSummaryReader.Scan(files, stream, keys, previousMinute, windowEnd, token))
        {
            progress?.Invoke(ArchiveTime.Local(summaries.Time, zone));
            floor = summaries.Time;
            var endOfMinute = floor.AddMinutes(1);
            coveredTo = endOfMinute;
            // The arrays are reused for every minute and overwritten in place.
            for (var index = 0; index < keys.Length; index++)
            {
                minima[index] = summaries.Min[index];
                maxima[index] = summaries.Max[index];
            }
            // A minute whose bounds cannot meet the condition cannot meet it for any second inside
            // it, so both false and null results skip the minute.
            var summaryMatch = TriggerMath.Evaluate(criteria.Condition, criteria.Phases,
                criteria.Low, criteria.High, minima, maxima, out var summaryValue);
            if (summaryMatch is not true) continue;
            // Adjacent matching minutes merge into one candidate: matches at 10:05 and 10:06 give
            // 10:05–10:07, while a non-matching minute between them starts a new candidate.
            if (candidates.Count > 0 && candidates[^1].End == summaries.Time)
            {
                var last = candidates[^1];
                candidates[^1] = (last.Start, endOfMinute, endOfMinute,
                    TriggerMath.IsWorse(criteria.Condition, criteria.Low, criteria.High, summaryValue, last.Worst)
                        ? summaryValue
                        : last.Worst);
            }
            else
                candidates.Add((summaries.Time, endOfMinute, endOfMinute, summaryValue));
        }
        // Near the present the latest minutes have no summary yet, so the uncovered tail is checked by seconds.
        if (windowEnd >= now - LiveTail)
        {
            // The first moment in the window that no summary covers; the window start is used when
            // no summarized minute reached past it.
            DateTimeOffset uncovered;
            if (coveredTo is { } end && end > windowStart) uncovered = end;
            else uncovered = windowStart;
            if (windowEnd > uncovered)
            {
                // A candidate touching the tail is stretched to the window end but keeps its
                // Coverage, so a summary fallback reports only summarized minutes. A new tail
                // candidate has Coverage equal to Start and a NaN worst, so it is dropped below
                // when no second matches.
                if (candidates.Count > 0 && candidates[^1].End >= uncovered)
                {
                    var last = candidates[^1];
                    candidates[^1] = (last.Start, windowEnd, last.Coverage, last.Worst);
                }
                else candidates.Add((uncovered, windowEnd, uncovered, double.NaN));
            }
        }
        foreach (var candidate in candidates)
        {
            token.ThrowIfCancellationRequested();
            progress?.Invoke(ArchiveTime.Local(candidate.Start, zone));
            // Candidates built from the minute before the window, or otherwise outside it, are
            // skipped without reading details.
            if (Min(candidate.End, windowEnd) <= Max(candidate.Start, windowStart)) continue;
            var exact = ExactRuns(files, stream, keys, candidate.Start, candidate.End, criteria, token);
            // Null means no second matched at all; otherwise the list holds at least one run.
            if (exact is null)
            {
                // No matching seconds: the candidate is reported over the minutes the summaries covered; a tail without summaries is skipped.
                if (candidate.Coverage > candidate.Start
                    && Report(candidate.Start, candidate.Coverage, candidate.Worst, true, ref search))
                    return (found, true);
                continue;
            }
            // Runs are cut to the candidate here and then to the window by Report; e.g. run
            // 10:04:50–10:05:40 in a candidate starting 10:05 becomes 10:05:00–10:05:40.
            foreach (var run in exact)
                if (Report(Max(run.Start, candidate.Start), Min(run.End, candidate.End), run.Worst, false, ref search))
                    return (found, true);
        }
        return (found, false);

        // Second-by-second runs over a candidate; null when no moment matches.
        static List<(DateTimeOffset Start, DateTimeOffset End, double Worst)>? ExactRuns(
            ArchiveFiles files, string stream, string[] keys,
            DateTimeOffset from, DateTimeOffset to,
            (TriggerCondition Condition, TriggerPhases Phases, double Low, double High, TimeSpan Duration) criteria,
            CancellationToken token)
        {
            var untilExact = to.AddMinutes(1);
            // Details are read one minute beyond each end of the candidate; runs reaching into
            // that margin are later cut back to the candidate.
            var series = ArchiveDetailSeries.Read(files, stream, keys, from.AddMinutes(-1), untilExact, token);
            // Flattens every key's points into one time-ordered list tagged with the key's index;
            // keys absent from the series add nothing, and the stable sort keeps key order among
            // points of the same moment.
            var points = keys.SelectMany((key, index) => series.TryGetValue(key, out var items)
                ? items.Select(point => (point.Time, Index: index, Average: (double)point.Avg))
                : Array.Empty<(DateTimeOffset Time, int Index, double Average)>())
                .OrderBy(point => point.Time)
                .ToList();
            // Each column holds the last known value of its key, NaN until its first point.
            // Columns are not cleared between moments, so a key with no point at a moment keeps
            // its earlier value.
            var columns = new double[keys.Length];
            Array.Fill(columns, double.NaN);
            // Runs of matching moments, each with its worst value.
            var runs = new List<(DateTimeOffset Start, DateTimeOffset End, double Worst)>();
            DateTimeOffset? runStart = null;
            double running = double.NaN;
            bool anyMatch = false;
            var index = 0;
            while (index < points.Count)
            {
                var moment = points[index].Time;
                // A moment carries one value per field, so all at that moment are taken together.
                while (index < points.Count && points[index].Time == moment)
                {
                    columns[points[index].Index] = points[index].Average;
                    index++;
                }
                // The same array is passed as minima and maxima because each key has a single
                // value at this moment.
                if (TriggerMath.Evaluate(criteria.Condition, criteria.Phases,
                        criteria.Low, criteria.High, columns, columns, out var current) is true)
                {
                    anyMatch = true;
                    runStart ??= moment;
                    if (TriggerMath.IsWorse(criteria.Condition, criteria.Low, criteria.High, current, running))
                        running = current;
                }
                else if (runStart is { } started)
                {
                    // A run closes at the first non-matching moment, which becomes its End:
                    // matches at :10, :11 and :12 followed by a miss at :13 give :10–:13.
                    runs.Add((started, moment, running));
                    runStart = null;
                    running = double.NaN;
                }
            }
            // A run still open after the last point ends at that point's time.
            if (runStart is { } open) runs.Add((open, points[^1].Time, running));
            return anyMatch ? runs : null;
        }
    }

    /// <summary>
    /// Larger and smaller of two moments, used to clip runs to candidates and to the window.
    /// </summary>
    private static DateTimeOffset Max(DateTimeOffset left, DateTimeOffset right) => left > right ? left : right;
    private static DateTimeOffset Min(DateTimeOffset left, DateTimeOffset right) => left < right ? left : right;

    /// <summary>Parameter search: wherever the picked field of the activity record, directly or as a device parameter read from the image, meets the condition over the period. Runs of matching records shorter than the minimum duration are dropped unless cut by the window.</summary>
    public static (List<ArchiveSearchResult> Found, bool Clipped) ScanParameter(
        string root, string stream, ArchiveParameter target, RecordMatch condition,
        double low, double high, int bit, TimeSpan minimum,
        DateTime from, DateTime to, CancellationToken token,
        Action<DateTime>? progress = null) =>
        ScanParameter(ArchiveFiles.Folder(root), stream, target, condition, low, high, bit, minimum,
            from, to, TimeZoneInfo.Local, DateTimeOffset.Now, token, progress);

    public static (List<ArchiveSearchResult> Found, bool Clipped) ScanParameter(
        ArchiveFiles files, string stream, ArchiveParameter target, RecordMatch condition,
        double low, double high, int bit, TimeSpan minimum,
        DateTime from, DateTime to, TimeZoneInfo zone, DateTimeOffset now,
        CancellationToken token, Action<DateTime>? progress = null)
    {
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        var found = new List<ArchiveSearchResult>();
        var windowStart = ArchiveTime.Moment(from, zone);
        var windowEnd = ArchiveTime.Moment(to, zone);
        if (windowEnd > now) windowEnd = now;
        // Starting with no header forces the first record to set the byte order and resolve the
        // channel.
        ArchiveHeader? header = null;
        ArchiveParameter resolved = target;
        var single = ArchiveDetailReader.IsSingle(target);
        var order = ByteOrder.Order3412;
        // Run state shared with the local EndRun: where the open run began, whether it began
        // before the window, its worst value and its first value.
        DateTimeOffset? runStart = null;
        var runBefore = false;
        double worst = double.NaN;
        double? runValue = null;
        // The last value and time seen, used by Changed and for detecting silences; both are
        // cleared by gaps.
        double? previousValue = null;
        DateTimeOffset? previousTime = null;
        // Reading starts LeadingLookBack before the window so the state at its start is known.
        foreach (var item in ArchiveStateReader.Read(files, stream, windowStart, ArchiveTime.Moment(to, zone), LeadingLookBack, token))
        {
            var record = item.Record;
            // The leading look-back only establishes the value the period starts with.
            if (record.Time < windowStart && windowStart - record.Time > MaxSilence) continue;
            // Headers are compared by identity, so byte order and channel are recomputed only when
            // a record comes with a different header.
            if (!ReferenceEquals(item.Header, header))
            {
                header = item.Header;
                order = ArchiveDetailReader.ByteOrderOf(header);
                // For these kinds the channel is looked up by the target's key in each header.
                resolved = target is { Kind: ArchiveParameterKind.Channel or ArchiveParameterKind.OnlineFlags }
                    ? target with { Channel = header.Channels.FindIndex(channel => channel.Key == target.Key) is var channelOfHost and >= 0 ? channelOfHost : int.MaxValue }
                    : target;
            }
            progress?.Invoke(ArchiveTime.Local(record.Time, zone));
            // Records from the look-back count as the window start, so a run already under way is
            // shown as starting there.
            var moment = record.Time < windowStart ? windowStart : record.Time;
            // A silence longer than MaxSilence ends the run at the last record before it, not at
            // the current one, and forgets the previous value so Changed does not compare across
            // the silence.
            if (previousTime is { } previous && record.Time - previous > MaxSilence)
            {
                if (EndRun(previous < windowStart ? windowStart : previous, false))
                    return (found, true);
                previousValue = null;
            }
            previousTime = record.Time;
            // Non-data records other than gaps are passed over and do not break a run.
            if (!item.IsData)
            {
                if (ArchiveDetailReader.IsGap(record))
                {
                    if (EndRun(moment, false)) return (found, true);
                    previousValue = null;
                }
                continue;
            }
            var number = ArchiveDetailReader.Number(resolved, item.Map, item.Values, order);
            // Each change inside the window becomes a point result whose start and end are the
            // same moment, e.g. 3 then 5 shows "3 → 5"; look-back records only seed the earlier
            // value, and a null number resets it.
            if (condition == RecordMatch.Changed)
            {
                if (record.Time >= windowStart && previousValue is {} before && number is {} value
                    && Math.Abs(value - before) > 1e-9)
                {
                    var when = ArchiveTime.Local(record.Time, zone);
                    found.Add(new ArchiveSearchResult(when, when, when.ToString("dd.MM.yyyy HH:mm:ss.fff", culture), string.Empty,
                        DetailText(before) + " → " + DetailText(value)));
                    if (found.Count >= MaxResults) return (found, true);
                }
                previousValue = number;
                continue;
            }
            // A null number never meets a condition. Above compares with low, and only Outside
            // uses high. Bit tests truncate to long: 6 with bit 1 is set, and with bit 0 it is
            // clear.
            var met = number is { } current && condition switch
            {
                RecordMatch.Below => current < low,
                RecordMatch.Above => current > low,
                RecordMatch.Outside => current < low || current > high,
                RecordMatch.Equal => ArchiveDetailReader.SameValue(current, low, single),
                RecordMatch.NotEqual => !ArchiveDetailReader.SameValue(current, low, single),
                RecordMatch.BitSet => ((long)current >> bit & 1) == 1,
                RecordMatch.BitClear => ((long)current >> bit & 1) == 0,
                _ => false,
            };
            if (!met)
            {
                if (EndRun(moment, false)) return (found, true);
                continue;
            }
            // The first matching record opens the run and keeps its value for display when no
            // worst value is tracked.
            if (runStart is null)
            {
                runStart = moment;
                runBefore = record.Time < windowStart;
                runValue = number;
                worst = double.NaN;
            }
            // Threshold conditions keep the run's worst value; bit and equality conditions have none.
            if (condition is RecordMatch.Below or RecordMatch.Above or RecordMatch.Outside)
            {
                // Maps the record condition onto the trigger condition that IsWorse understands.
                var kind = condition switch { RecordMatch.Below => TriggerCondition.Below, RecordMatch.Above => TriggerCondition.Above, _ => TriggerCondition.Outside };
                if (TriggerMath.IsWorse(kind, low, high, number!.Value, worst)) worst = number.Value;
            }
        }
        // Running past the end of the files: the match may continue after the archived data.
        if (previousTime is { } lastSeen)
        {
            // After the last record, a run within MaxSilence of the window end counts as
            // continuing to that end; otherwise it ends at the last record. EndRun's result is not
            // used here.
            if (windowEnd - lastSeen <= MaxSilence)
                EndRun(windowEnd > lastSeen ? windowEnd : lastSeen, true);
            else
                EndRun(lastSeen, false);
        }
        return (found, false);

        // Closes any open run and adds it as a result unless it is dropped; returns true when the
        // result list has reached MaxResults.
        bool EndRun(DateTimeOffset end, bool continues)
        {
            if (runStart is not { } start) return false;
            runStart = null;
            var span = end - start;
            // With a 30 s minimum, a 10 s run that began and ended inside the window is dropped;
            // the same run begun before the window is kept and flagged as unconfirmed.
            if (span < minimum)
            {
                // A short run is kept only when it began before the window or is still running.
                if (span <= TimeSpan.Zero || (!runBefore && !continues)) return false;
            }
            // The run's extreme for a threshold condition, otherwise the value the run began with.
            var showing = double.IsFinite(worst) ? worst : runValue ?? double.NaN;
            // The unit comes from the resolved parameter of the current header.
            var suffix = resolved.Unit.Length > 0 ? " " + resolved.Unit : string.Empty;
            var shown = ArchiveTime.Local(start, zone);
            found.Add(new ArchiveSearchResult(shown, ArchiveTime.Local(end, zone), shown.ToString("dd.MM.yyyy HH:mm:ss.fff", culture),
                DurationText(span, runBefore, continues, span < minimum),
                double.IsFinite(showing) ? DetailText(showing) + suffix : "—"));
            return found.Count >= MaxResults;
        }
        // Bit fields show as eight hex digits of the value cast to uint; other values use the
        // detail reader's number text.
        string DetailText(double value) => resolved.IsBits
            ? "0x" + ((uint)value).ToString("X8", System.Globalization.CultureInfo.InvariantCulture)
            : ArchiveDetailReader.NumberText(value, single, culture);
    }

    // A gap in the records longer than this ends a run; a run this close to the end of the window counts as continuing.
    public static readonly TimeSpan MaxSilence = TimeSpan.FromSeconds(200);
    /// <summary>
    /// How far before the window start records are read to learn the starting state.
    /// </summary>
    private static readonly TimeSpan LeadingLookBack = TimeSpan.FromMinutes(5);
    /// <summary>
    /// How close the window end must be to now for the tail without summaries to be checked.
    /// </summary>
    private static readonly TimeSpan LiveTail = TimeSpan.FromMinutes(2);

    /// <summary>
    /// Per-scan values that Report reads; the list inside it is shared, so results added through it
    /// land in the caller's list.
    /// </summary>
    private struct Search
    {
        public DateTimeOffset windowStart;
        public DateTimeOffset windowEnd;
        public (TriggerCondition Condition, TriggerPhases Phases, double Low, double High, TimeSpan Duration) criteria;
        public TimeZoneInfo zone;
        public List<ArchiveSearchResult> found;
        public System.Globalization.CultureInfo culture;
        public string suffix;
    }

    /// <summary>Adds a run clipped to the window; true when the cap makes the scan stop.</summary>
    private static bool Report(DateTimeOffset start, DateTimeOffset end, double worst, bool byMinutes, ref Search search)
    {
        // The end counts as cut whenever it reaches the window end, including a run that ends
        // exactly there.
        var clippedStart = start < search.windowStart;
        var clippedEnd = end >= search.windowEnd;
        start = Max(start, search.windowStart);
        end = Min(end, search.windowEnd);
        var shown = end - start;
        // With a 1 minute minimum, a 40 s run inside the window is dropped, while the same run
        // touching either window edge is kept with the unconfirmed note.
        if (shown <= TimeSpan.Zero || (shown < search.criteria.Duration && !clippedStart && !clippedEnd)) return false;
        var text = DurationText(shown, clippedStart, clippedEnd, shown < search.criteria.Duration);
        var local = ArchiveTime.Local(start, search.zone);
        search.found.Add(new ArchiveSearchResult(local, ArchiveTime.Local(end, search.zone),
            local.ToString(byMinutes ? "dd.MM.yyyy HH:mm" : "dd.MM.yyyy HH:mm:ss.fff", search.culture),
            byMinutes ? "≈ " + text + ", по минутной сводке" : text,
            double.IsFinite(worst) ? TriggerMath.Format(worst) + search.suffix : "—"));
        return search.found.Count >= MaxResults;
    }

    /// <summary>
    /// Appends a phrase for a run cut at the start, the end or both, and an unconfirmed note when
    /// the run is shorter than the minimum.
    /// </summary>
    public static string DurationText(TimeSpan duration, bool startsBefore, bool continues, bool unconfirmed)
    {
        var text = Duration(duration);
        text = (startsBefore, continues) switch
        {
            (true, true) => text + ", весь интервал поиска",
            (true, false) => text + ", началось раньше",
            (false, true) => text + " и дальше",
            _ => text,
        };
        return unconfirmed ? text + " (длительность не подтверждена)" : text;
    }

    /// <summary>
    /// Negative spans show as zero. Examples: 12.4 s gives "12.4 с", with the culture's decimal
    /// separator; 125 s gives "2 мин 5 с"; 3725 s gives "1 ч 2 мин", dropping the seconds.
    /// </summary>
    public static string Duration(TimeSpan span)
    {
        if (span < TimeSpan.Zero) span = TimeSpan.Zero;
        if (span < TimeSpan.FromMinutes(1))
            return span.TotalSeconds.ToString("0.#", System.Globalization.CultureInfo.CurrentCulture) + " с";
        if (span < TimeSpan.FromHours(1))
            return $"{(int)span.TotalMinutes} мин {span.Seconds} с";
        return $"{(int)span.TotalHours} ч {span.Minutes} мин";
    }
}
