using System.Diagnostics.CodeAnalysis;
using MivoNia.Core.Archive;
using MivoNia.Presentation.Archive;

namespace MivoNia.Presentation.Charts;

public sealed class ArchiveCharts
{
    /// <summary>
    /// By default Build reads single records only for ranges up to this span. A forced detail
    /// request raises the limit to DetailRequestLimit, and detail false always uses minute
    /// summaries.
    /// </summary>
    public static readonly TimeSpan DetailLimit = TimeSpan.FromHours(6);
    public static readonly TimeSpan DetailRequestLimit = TimeSpan.FromHours(13);
    private static readonly TimeSpan MinuteStep = TimeSpan.FromMinutes(1);
    private static readonly TimeSpan PairingLookBack = TimeSpan.FromDays(1);
    private readonly System.TimeProvider _time;

    public ArchiveCharts(System.TimeProvider time) => _time = time;

    /// <summary>
    /// Thin and HoldLast reduce a series only when it has more than twice this many points, that
    /// is, more than 3200.
    /// </summary>
    public const int Buckets = 1600;

    /// <summary>
    /// The event list keeps only this many of the newest rows, but Events still reports the full
    /// total.
    /// </summary>
    public const int MaxRows = 500;

    private static readonly string[] Palette =
        { "--accent", "--info", "--warn", "--danger", "--ok", "--text-muted" };

    public static IReadOnlyList<ChannelOption> Options(ArchiveHeader? header)
    {
        if (header == null)
            return new List<ChannelOption>();
        return header.Channels
            .Select(channel =>
            {
                // The text after the last " · " becomes the title and the text before it becomes
                // the part. For example, "A · Задано" gives part "A" and title InstalledTitle. A
                // title without the separator gets an empty part.
                var separator = channel.Title.LastIndexOf(" · ", StringComparison.Ordinal);
                return new ChannelOption(channel.Key,
                    separator >= 0 ? channel.Title[..separator] : string.Empty,
                    Caption(separator >= 0 ? channel.Title[(separator + 3)..] : channel.Title),
                    channel.Unit);
            })
            .Concat((header.Parameters ?? new List<ArchiveParameterInfo>()).DistinctBy(parameter => parameter.Key)
                .Select(parameter => new ChannelOption(parameter.Key, parameter.Group, parameter.Title,
                        parameter.Unit)
                    { Parameter = parameter }))
            .ToList();

        static string Caption(string title) => title switch
        {
            "Задано" => InstalledTitle,
            "Задано Q" => "Включено ступеней Q",
            _ => title
        };
    }

    /// <summary>
    /// Stored picks take two forms. "N:+id" or "N:-id" restores or hides default line id of window
    /// N. "N:key" or a bare key adds an option, and a bare key goes to the window chosen by its
    /// unit. Several picks are dropped: unknown keys, keys a default line of that window already
    /// draws on its own, keys picked earlier in any window, and picks beyond MaxPerWindow in one
    /// window. Hidden defaults come first in the result.
    /// </summary>
    public static IReadOnlyList<ChartPick> Picks(
        IEnumerable<string> raw, IReadOnlyList<ChannelOption> options)
    {
        // Default lines come from panels built without picks, so toggles are checked against the
        // unmodified set.
        var panels = Windows(options);
        var picks = new List<ChartPick>();
        var hidden = new List<ChartPick>();
        var restored = new HashSet<(int Window, string Key)>();
        foreach (var item in raw ?? Array.Empty<string>())
        {
            if (string.IsNullOrWhiteSpace(item))
                continue;
            // Only windows 1 to 3 are recognised, and at least one character must follow the
            // colon.
            var inWindow = item.Length > 2 && item[1] == ':' && item[0] is >= '1' and <= '3';
            var rest = inWindow ? item[2..] : item;
            var window = inWindow ? item[0] - '0' : 0;
            if (inWindow && rest.Length > 1 && rest[0] is '+' or '-')
            {
                var defaultId = rest[1..];
                // A toggle is ignored when its id is not a default line of that window.
                if (panels[window - 1].Lines.Any(line => line.Id == defaultId))
                {
                    if (rest[0] == '+')
                        restored.Add((window, defaultId));
                    else if (!hidden.Any(pick => pick.Window == window && pick.Key == defaultId))
                        hidden.Add(new ChartPick(window, defaultId, true));
                }
                continue;
            }
            var option = options.FirstOrDefault(option => option.Key == rest);
            if (option == null)
                continue;
            if (window == 0)
                window = WindowOf(option.Unit);
            if (panels[window - 1].Lines.Any(line => line.Key == rest)
                || picks.Any(pick => pick.Key == rest)
                || picks.Count(pick => pick.Window == window) >= MaxPerWindow)
                continue;
            picks.Add(new ChartPick(window, rest, false));
        }
        var merged = new List<ChartPick>();
        // A "+" cancels a "-" for the same window and id, wherever it stands in the input.
        merged.AddRange(hidden.Where(pick => !restored.Contains((pick.Window, pick.Key))));
        merged.AddRange(picks);
        return merged;
    }

    public static IReadOnlyList<ChartWindow> Windows(IReadOnlyList<ChannelOption> options)
        => Panels(options, Array.Empty<ChartPick>())
            .Select(spec => new ChartWindow(spec.Title, spec.Lines.Select(line =>
                    new ChartDefault(line.Default, line.Name, line.Keys.Count == 1 ? line.Keys[0] : null))
                .ToList()))
            .ToList();

    /// <summary>
    /// Power units go to window 1 and voltage units to window 2. Anything else, including an empty
    /// unit, goes to window 3.
    /// </summary>
    private static int WindowOf(string unit) => unit switch
    {
        "кВт" or "кВА" or "МВт" or "МВА" or "квар" or "Мвар" => 1,
        "В" or "кВ" => 2,
        _ => 3
    };

    /// <summary>
    /// Takes the first summary whose header is current and of the requested kind. Returns null when
    /// none matches.
    /// </summary>
    public static ArchiveHeader? Header(IEnumerable<string> summaries,
        ArchiveStreamKind kind = ArchiveStreamKind.DeviceSummary)
        => summaries.Select(ArchiveTrendReader.Header)
            .FirstOrDefault(header => header is { IsCurrent: true } && header.Kind == kind);

    public ChartView Build(Func<SourceSegment, ArchiveFiles> files,
        IReadOnlyList<SourceSegment> plan, ArchiveHeader? header, string? streamId,
        DateTimeOffset from, DateTimeOffset to, IReadOnlyList<ChartPick> picks,
        ViewScope scope, CancellationToken token = default, bool? detail = null,
        Func<string, string?>? caption = null)
    {
        var options = Options(header);
        var specs = Panels(options, picks);
        var numericKeys = Keys(false);
        var parameterKeys = Keys(true);
        // Null detail means automatic, with records used up to DetailLimit. True widens the limit
        // to DetailRequestLimit. False forces minute data.
        var byRecords = detail != false && to - from <= (detail == true ? DetailRequestLimit : DetailLimit);
        var (series, minutesUsed, fine, coarse) = Read(files, plan, streamId,
            numericKeys, from, to, byRecords, token);
        var parameterSeries = ReadParameters(files, plan, streamId, parameterKeys, from, to, token);
        // Clipping runs after the full read, so points outside the rental windows stay in the
        // series as NaN breaks instead of being removed.
        if (scope.Windows != null)
        {
            foreach (var key in numericKeys)
                series[key] = Clip(series[key], scope.Windows, from, to);
            foreach (var key in parameterKeys)
                parameterSeries[key] = Clip(parameterSeries[key], scope.Windows, from, to);
        }
        var panels = specs.Select((spec, index) => Panel(spec.Title, spec.Height, spec.Lines.Select(line =>
        {
            var parameter = line.Parameter;
            // A line is drawn as steps only in record mode, and only when none of its keys had to
            // be filled from minute data.
            var chartLine = parameter == null
                ? Line(line, line.Keys.Select(key => series[key]).ToList(), from, to,
                    byRecords && !line.Keys.Any(minutesUsed.Contains))
                : ParameterLine(line, parameterSeries[line.Keys[0]], from, to, parameter);
            return chartLine with
            {
                Unit = line.Unit,
                Pick = line.Pick,
                Hide = line.Default == null ? null : new ChartPick(index + 1, line.Default, true).Token
            };
        }).ToList())).ToList();
        // Milliseconds per bucket. For example, a 6-hour range gives 21,600,000 / 1600 = 13,500.
        var step = (long)((to - from).TotalMilliseconds / Buckets);
        var thinned = panels.SelectMany(panel => panel.Lines).Any(line => line.Thinned);
        // In record mode the step is 0 unless some line was thinned. In minute mode it is at least
        // 60,000 ms, so a thinned 6-hour range still reports 60,000.
        var viewStep = byRecords ? thinned ? step : 0 : Math.Max((long)MinuteStep.TotalMilliseconds,
            thinned ? step : 0);
        if (scope.Windows != null)
        {
            // Verified and filled ranges are cut to the rental windows, so no coverage is marked
            // outside them.
            fine = Within(fine, scope.Windows);
            coarse = Within(coarse, scope.Windows);
        }
        var (lanes, rows, total) = Events(files, plan, from, to, scope, token, filter: null);
        var segments = new List<ChartSegment>(plan.Count);
        // With rental windows, workplaces are shown as "ноутбук N", numbered from 1 per distinct
        // workplace. The caption callback is used only without windows.
        var names = scope.Windows == null ? null
            : plan.Where(segment => segment.Workplace.Length > 0).Select(segment => segment.Workplace)
                .Distinct().Select((name, index) => (Name: name, Number: index + 1))
                .ToDictionary(item => item.Name, item => $"ноутбук {item.Number}");
        foreach (var segment in plan.Where(segment => segment.Workplace.Length > 0))
        {
            var label = (names?[segment.Workplace]) ?? caption?.Invoke(segment.Workplace)
                        ?? segment.Workplace;
            var workplace = label + (segment.Outside ? OutsideMark : string.Empty);
            var start = segment.From.ToUnixTimeMilliseconds();
            var end = segment.To.ToUnixTimeMilliseconds();
            // Consecutive segments with the same label are joined when the next one starts no
            // later than the previous end. Only the last added segment is compared, so plan order
            // decides what joins.
            if (segments.Count > 0 && segments[^1].Workplace == workplace && segments[^1].To >= start)
                segments[^1] = segments[^1] with { To = end };
            else
                segments.Add(new ChartSegment(workplace, start, end));
        }
        var view = new ChartView(from.ToUnixTimeMilliseconds(), to.ToUnixTimeMilliseconds(),
            byRecords, panels, lanes, rows, total, new List<string>(), segments)
        {
            Step = viewStep,
            Fine = new List<ChartRange>(fine.Select(range =>
                new ChartRange(range.From.ToUnixTimeMilliseconds(), range.To.ToUnixTimeMilliseconds()))),
            Coarse = new List<ChartRange>(coarse.Select(range =>
                new ChartRange(range.From.ToUnixTimeMilliseconds(), range.To.ToUnixTimeMilliseconds())))
        };
        return view;

        // Keys are collected once per kind, so a channel shared by several lines is read only
        // once.
        List<string> Keys(bool parameters) => specs
            .SelectMany(spec => spec.Lines.Where(line => (line.Parameter != null) == parameters)
                .SelectMany(line => line.Keys))
            .Distinct(StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// Intersects every range with every window and returns the non-empty pieces sorted by start,
    /// without merging them. Windows are read as UTC.
    /// </summary>
    private static List<(DateTimeOffset From, DateTimeOffset To)> Within(
        IReadOnlyList<(DateTimeOffset From, DateTimeOffset To)> ranges,
        IReadOnlyList<(DateTime From, DateTime To)> windows)
        => ranges.SelectMany(range => windows.Select(window => (
            From: range.From > new DateTimeOffset(window.From, TimeSpan.Zero) ? range.From : new DateTimeOffset(window.From, TimeSpan.Zero),
            To: range.To < new DateTimeOffset(window.To, TimeSpan.Zero) ? range.To : new DateTimeOffset(window.To, TimeSpan.Zero))))
            .Where(range => range.To > range.From)
            .OrderBy(range => range.From).ToList();

    /// <summary>
    /// Empty and reversed ranges are dropped, and touching ranges join. For example, (0,5), (5,8),
    /// (10,12) become (0,8), (10,12).
    /// </summary>
    internal static List<(DateTimeOffset From, DateTimeOffset To)> Merge(
        IEnumerable<(DateTimeOffset From, DateTimeOffset To)> ranges)
    {
        var merged = new List<(DateTimeOffset From, DateTimeOffset To)>();
        foreach (var range in ranges.Where(range => range.To > range.From).OrderBy(range => range.From))
        {
            if (merged.Count > 0 && range.From <= merged[^1].To)
                merged[^1] = (merged[^1].From, range.To > merged[^1].To ? range.To : merged[^1].To);
            else
                merged.Add(range);
        }
        return merged;
    }

    /// <summary>
    /// Sums every "meter:…:p" channel into one line clipped to the windows, and returns null when
    /// the header has no such channel. An empty window list turns every point into NaN.
    /// </summary>
    public ChartLine? PowerLine(Func<SourceSegment, ArchiveFiles> files,
        IReadOnlyList<SourceSegment> plan, ArchiveHeader? header, string? streamId,
        DateTimeOffset from, DateTimeOffset to, bool byRecords,
        IReadOnlyList<(DateTime From, DateTime To)> windows, string name, string color,
        CancellationToken token = default)
    {
        var powers = Options(header).Where(option => option.Key.StartsWith("meter:", StringComparison.Ordinal)
            && option.Key.EndsWith(":p", StringComparison.Ordinal)).ToList();
        if (powers.Count == 0)
            return null;
        var keys = powers.Select(option => option.Key).ToList();
        var (series, minutesUsed, _, _) = Read(files, plan, streamId, keys, from, to, byRecords, token);
        var parts = keys.Select(key => Clip(series[key], windows, from, to)).ToList();
        return Line(new LineSpec(name, color, false, keys, powers[0].Unit), parts, from, to,
                byRecords && !keys.Any(minutesUsed.Contains))
            with
        { Unit = powers[0].Unit };
    }

    /// <summary>
    /// Returns, per key, the series across all plan segments. It also returns the keys that took
    /// minute data in record mode, the ranges covered by records, and the ranges filled only from
    /// minute summaries.
    /// </summary>
    private (Dictionary<string, List<TrendPoint>> Series, HashSet<string> Minutes,
        List<(DateTimeOffset From, DateTimeOffset To)> Verified,
        List<(DateTimeOffset From, DateTimeOffset To)> Holes) Read(
        Func<SourceSegment, ArchiveFiles> files, IReadOnlyList<SourceSegment> plan,
        string? streamId, IReadOnlyList<string> keys, DateTimeOffset from,
        DateTimeOffset to, bool detail, CancellationToken token)
    {
        var series = keys.ToDictionary(key => key, _ => new List<TrendPoint>(), StringComparer.Ordinal);
        var minutes = new HashSet<string>(StringComparer.Ordinal);
        var verified = new List<(DateTimeOffset From, DateTimeOffset To)>();
        var holes = new List<(DateTimeOffset From, DateTimeOffset To)>();
        if (keys.Count == 0)
            return (series, minutes, verified, holes);
        foreach (var segment in plan)
        {
            var list = files(segment);
            var stream = segment.Stream ?? streamId;
            // Without detail, records stay null and every key is read from minute summaries.
            var records = detail
                ? ArchiveDetailSeries.Read(list, stream, keys, segment.From, segment.To, token, _time)
                : null;
            IReadOnlyDictionary<string, List<TrendPoint>>? minute = null;
            // Minute summaries are read lazily, at most once per segment.
            IReadOnlyDictionary<string, List<TrendPoint>> Minutes() => minute
                ??= ArchiveSummaryReader.Minutes(list, stream, keys, segment.From, segment.To, token);
            List<TrendPoint> Records(List<TrendPoint> read)
            {
                // Последняя запись до начала сегмента переносится на его левую границу,
                // чтобы линия не начиналась с пропуска.
                var picked = read
                    .Where(point => point.Time >= segment.From && point.Time <= to)
                    .ToList();
                var start = read.FindLastIndex(point => point.Time < segment.From);
                if (start >= 0 && read[start].HasValue && (picked.Count == 0 || picked[0].Time > segment.From))
                {
                    var boundary = read[start] with { Time = segment.From };
                    picked.Insert(0, boundary);
                }
                return picked;
            }
            var covered = false;
            var unverified = new List<(DateTimeOffset From, DateTimeOffset To)>();
            foreach (var key in keys)
            {
                List<TrendPoint>? part = null;
                if (records != null && records.TryGetValue(key, out var read))
                {
                    var raw = Records(read);
                    // A key counts as covered by records only when at least one record holds a
                    // value. Otherwise it falls back to minute data below.
                    if (raw != null && raw.Any(point => point.HasValue))
                    {
                        part = raw;
                        covered = true;
                        var segmentHoles = Holes(raw, segment.From, segment.To);
                        // Verified ranges are the segment minus its record holes.
                        verified.AddRange(Gaps(segment.From, segment.To, segmentHoles));
                        if (segmentHoles.Count > 0)
                        {
                            // В интервалах без записей ставятся точки из минутных итогов.
                            var minuteRecords = BreakGaps(Minutes().TryGetValue(key, out var minuteRead)
                                ? minuteRead : new List<TrendPoint>(), MinuteStep)
                                .Where(point => segmentHoles.Any(hole =>
                                    point.Time >= hole.From && point.Time < hole.To)).ToList();
                            var mixed = Fill(raw, minuteRecords, segmentHoles);
                            // When no valued minute point falls into a hole, the record series
                            // stays as it is and the key is not marked as minute-filled.
                            if (mixed != null)
                            {
                                part = mixed;
                                minutes.Add(key);
                                // Only minute coverage inside record holes is reported as filled.
                                holes.AddRange(Covered(minuteRecords));
                            }
                        }
                    }
                }
                if (part == null)
                {
                    part = BreakGaps(Minutes().TryGetValue(key, out var fallback) ? fallback : new List<TrendPoint>(), MinuteStep);
                    // In record mode, a key read wholly from minutes is marked, and its coverage
                    // is kept as unverified.
                    if (records != null && part.Any(point => point.HasValue))
                    {
                        minutes.Add(key);
                        unverified.AddRange(Covered(part));
                    }
                }
                var target = series[key];
                // When a segment starts after the last valued point, a NaN point at the segment
                // start keeps the line from bridging the two segments.
                if (target.Count > 0 && target[^1].HasValue && part.Count > 0
                    && part[0].Time > target[^1].Time)
                    target.Add(new TrendPoint(segment.From, float.NaN, float.NaN, float.NaN));
                target.AddRange(part);
            }
            // Unverified minute coverage becomes a reported hole only when no key in the segment
            // had records.
            if (!covered)
                holes.AddRange(unverified);
        }
        return (series, minutes, Merge(verified), Merge(holes));
    }

    /// <summary>
    /// Reads parameter values per plan segment, limited to the overlap of the segment and the
    /// requested range. It inserts the same break between segments as Read.
    /// </summary>
    private Dictionary<string, List<ParameterPoint>> ReadParameters(
        Func<SourceSegment, ArchiveFiles> files, IReadOnlyList<SourceSegment> plan,
        string? streamId, IReadOnlyList<string> keys, DateTimeOffset from,
        DateTimeOffset to, CancellationToken token)
    {
        var series = keys.ToDictionary(key => key, _ => new List<ParameterPoint>(), StringComparer.Ordinal);
        if (keys.Count == 0)
            return series;
        foreach (var segment in plan)
        {
            var read = ArchiveSummaryReader.Parameters(files(segment), segment.Stream ?? streamId, keys,
                Later(segment.From, from), Earlier(segment.To, to), token, _time);
            foreach (var key in keys)
            {
                var part = read.TryGetValue(key, out var points) ? points : new List<ParameterPoint>();
                var target = series[key];
                if (target.Count > 0 && target[^1].HasValue && part.Count > 0
                    && part[0].Time > target[^1].Time)
                    target.Add(new ParameterPoint(segment.From, double.NaN));
                target.AddRange(part);
            }
        }
        return series;

        static DateTimeOffset Later(DateTimeOffset left, DateTimeOffset right) => left > right ? left : right;

        static DateTimeOffset Earlier(DateTimeOffset left, DateTimeOffset right) => left < right ? left : right;
    }

    /// <summary>
    /// A valued record covers time up to the next record of any kind, and the last one covers only
    /// its own instant. For example, values at 0 s and 10 s, NaN at 20 s and a value at 40 s, over
    /// 0–60 s, give holes (20,40) and (40,60).
    /// </summary>
    internal static List<(DateTimeOffset From, DateTimeOffset To)> Holes(
        IReadOnlyList<TrendPoint> records, DateTimeOffset from, DateTimeOffset to)
    {
        var holes = new List<(DateTimeOffset From, DateTimeOffset To)>();
        var cursor = from;
        for (var index = 0; index < records.Count; index++)
        {
            if (!records[index].HasValue)
                continue;
            if (records[index].Time > cursor)
                holes.Add((cursor, records[index].Time));
            var end = index + 1 < records.Count ? records[index + 1].Time : records[index].Time;
            if (end > cursor)
                cursor = end;
        }
        if (to > cursor)
            holes.Add((cursor, to));
        return holes;
    }

    /// <summary>
    /// Returns null when no valued minute point lies inside a hole, so the caller keeps the records
    /// alone.
    /// </summary>
    internal static List<TrendPoint>? Fill(IReadOnlyList<TrendPoint> records,
        IReadOnlyList<TrendPoint> minutes, IReadOnlyList<(DateTimeOffset From, DateTimeOffset To)> holes)
    {
        var inserted = minutes.Where(point => holes.Any(hole =>
            point.Time >= hole.From && point.Time < hole.To)).ToList();
        if (!inserted.Any(point => point.HasValue))
            return null;
        var result = new List<TrendPoint>(records.Count * 2 + inserted.Count);
        for (var index = 0; index < records.Count; index++)
        {
            var previous = index > 0 ? records[index - 1] : default;
            // Before each record whose predecessor held a value more than 1 ms earlier, the
            // predecessor is repeated 1 ms before it. This holds the previous value as a step
            // until the change.
            if (index > 0 && previous.HasValue
                && records[index].Time - previous.Time > TimeSpan.FromMilliseconds(1))
            {
                var held = previous with { Time = records[index].Time.AddMilliseconds(-1) };
                result.Add(held);
            }
            result.Add(records[index]);
        }
        // OrderBy is stable, so at equal times records stay before minute points.
        return result.Concat(inserted).OrderBy(point => point.Time).ToList();
    }

    /// <summary>
    /// After a valued point followed by a gap of more than three steps, a NaN point one step later
    /// breaks the line. With a 1-minute step, points at 10:00 and 10:05 get a break at 10:01, while
    /// a 3-minute gap stays joined.
    /// </summary>
    internal static List<TrendPoint> BreakGaps(IReadOnlyList<TrendPoint> points, TimeSpan step)
    {
        var result = new List<TrendPoint>(points.Count + 8);
        for (var index = 0; index < points.Count; index++)
        {
            result.Add(points[index]);
            if (index + 1 < points.Count && points[index].HasValue
                && points[index + 1].Time - points[index].Time > step * 3)
                result.Add(new TrendPoint(points[index].Time + step, float.NaN, float.NaN, float.NaN));
        }
        return result;
    }

    /// <summary>
    /// Each valued minute point stands for the span from t to t + 1 min.
    /// </summary>
    internal static IEnumerable<(DateTimeOffset From, DateTimeOffset To)> Covered(IEnumerable<TrendPoint> minutes)
        => minutes.Where(point => point.HasValue)
            .Select(point => (point.Time, point.Time + MinuteStep));

    /// <summary>
    /// Complement of the holes within from..to. Holes may be unsorted or overlapping, so 0–60 with
    /// holes (10,20) and (15,30) yields (0,10) and (30,60).
    /// </summary>
    internal static IEnumerable<(DateTimeOffset From, DateTimeOffset To)> Gaps(
        DateTimeOffset from, DateTimeOffset to,
        IReadOnlyList<(DateTimeOffset From, DateTimeOffset To)> holes)
    {
        var cursor = from;
        foreach (var hole in holes.OrderBy(hole => hole.From))
        {
            if (hole.From > cursor)
                yield return (cursor, hole.From);
            if (hole.To > cursor)
                cursor = hole.To;
        }
        if (to > cursor)
            yield return (cursor, to);
    }

    private static ChartPanel Panel(string title, int height, IReadOnlyList<ChartLine> lines)
    {
        // A panel keeps a unit only when all its lines share one. Integer needs at least one line,
        // with coded values on every line.
        var units = lines.Select(line => line.Unit).Distinct(StringComparer.Ordinal).ToList();
        return new ChartPanel(title, units.Count == 1 ? units[0] : string.Empty, height, lines)
        {
            Integer = lines.Count > 0 && lines.All(line => line.Codes != null)
        };
    }

    /// <summary>
    /// Existing lines keep their colours. Each added line takes the next colour after those already
    /// used, including colours of lines added earlier in the same call.
    /// </summary>
    public static ChartPanel WithLines(ChartPanel panel, IEnumerable<ChartLine> added)
    {
        var lines = panel.Lines.ToList();
        foreach (var line in added)
        {
            var (color, dash) = NextColor(lines.Select(item => item.Color).ToList());
            lines.Add(line with { Color = color, Dash = dash });
        }
        return Panel(panel.Title, panel.Height, lines);
    }

    /// <summary>
    /// The first unused palette colour is drawn solid. Once all six are used, colours repeat by
    /// count and are dashed, so seven used colours give Palette[1] dashed.
    /// </summary>
    private static (string Color, bool Dash) NextColor(IReadOnlyList<string> used)
    {
        var free = Palette.FirstOrDefault(color => !used.Contains(color));
        return free == null ? (Palette[used.Count % Palette.Length], true) : (free, false);
    }

    public const int MaxPerWindow = 5;

    private sealed record PanelSpec(string Title, int Height, List<LineSpec> Lines);

    private const string GroupMeasure = "measure:";
    private const string GroupInstalled = "installed";

    /// <summary>
    /// Builds the three default panels, then appends picked lines. Meter channels are grouped by
    /// the second ":" field of their key. Without meter channels, all "measure:" channels form one
    /// group. Power sums the ":p" channel of each group. Installed stages sum every "input:…:on"
    /// channel, or use the single "installed" one.
    /// </summary>
    private static List<PanelSpec> Panels(IReadOnlyList<ChannelOption> options, IReadOnlyList<ChartPick> picks)
    {
        var meters = options.Where(option => option.Key.StartsWith("meter:", StringComparison.Ordinal))
            .GroupBy(option => option.Key.Split(':')[1]).ToList();
        var independent = meters.Count == 0 && options.Any(option => option.Key.StartsWith(GroupMeasure, StringComparison.Ordinal));
        if (independent)
            meters = options.Where(option => option.Key.StartsWith(GroupMeasure, StringComparison.Ordinal))
                .GroupBy(_ => "measure").ToList();
        var meterPower = meters.Select(meter => meter.FirstOrDefault(option => option.Key.EndsWith(":p", StringComparison.Ordinal))?.Key)
            .OfType<string>().ToList();
        var installed = independent
            ? options.Where(option => option.Key == GroupInstalled).Select(option => option.Key).ToList()
            : options.Where(option => option.Key.StartsWith("input:", StringComparison.Ordinal)
                && option.Key.EndsWith(":on", StringComparison.Ordinal)).Select(option => option.Key).ToList();
        var powers = new List<LineSpec>();
        if (meterPower.Count > 0)
            powers.Add(new LineSpec(meterPower.Count > 1 || independent ? "P (сумма измерителей)" : "P",
                "--accent", false, meterPower, UnitOf(meterPower[0]), Default: "p"));
        if (installed.Count > 0)
            powers.Add(new LineSpec(InstalledTitle, "--text-muted", true, installed, UnitOf(installed[0]),
                Default: GroupInstalled));
        // The power title reads "P мощность" only when every group lacks a line-voltage channel
        // and has a volt channel.
        var phase = meters.Count > 0 && meters.All(meter =>
            !meter.Any(option => option.Key.EndsWith(":uLine", StringComparison.Ordinal))
            && meter.Any(option => option.Unit == "В"));
        var voltages = new List<LineSpec>();
        var frequencies = new List<LineSpec>();
        var complete = false;
        foreach (var (meter, index) in meters.Select((meter, index) => (meter, index)))
        {
            // Line names use the meter part only when there is more than one meter.
            var part = meters.Count > 1 ? meter.First().Part : string.Empty;
            // Meter colours start one past the power accent, so the first meter does not share it.
            var color = Palette[(index + 1) % Palette.Length];
            var line = meter.FirstOrDefault(option => option.Key.EndsWith(":uLine", StringComparison.Ordinal));
            if (line != null)
            {
                voltages.Add(new LineSpec(part.Length > 0 ? part : "Uл", color,
                    false, new[] { line.Key }, line.Unit, Default: line.Key));
            }
            else
            {
                // Without line voltage, the first volt channel is used and the panel is titled as
                // plain voltage.
                var phaseOption = meter.FirstOrDefault(option => option.Unit == "В");
                if (phaseOption != null)
                {
                    complete = true;
                    voltages.Add(new LineSpec(part.Length > 0 ? part : phaseOption.Title, color,
                        false, new[] { phaseOption.Key }, phaseOption.Unit, Default: phaseOption.Key));
                }
            }
            var frequency = meter.FirstOrDefault(option => option.Key.EndsWith(":f", StringComparison.Ordinal));
            if (frequency != null)
                frequencies.Add(new LineSpec(part.Length > 0 ? part : "f", color,
                    false, new[] { frequency.Key }, frequency.Unit, Default: frequency.Key));
        }
        var specs = new[]
            {
                (Title: phase ? "P мощность" : "P активная мощность", Height: 190, Lines: powers),
                (Title: complete ? "U напряжение" : "U линейное", Height: 120, Lines: voltages),
                (Title: "f частота", Height: 120, Lines: frequencies)
            }
            .Select((window, index) =>
            {
                // Hidden picks remove default lines, and a panel left empty is titled "Окно N".
                var lines = window.Lines.Where(line => !picks.Any(pick =>
                    pick.Hidden && pick.Window == index + 1 && pick.Key == line.Default)).ToList();
                return new PanelSpec(lines.Count > 0 ? window.Title : $"Окно {index + 1}", window.Height, lines);
            })
            .ToList();
        foreach (var pick in picks)
        {
            if (pick.Hidden)
                continue;
            var option = options.FirstOrDefault(option => option.Key == pick.Key);
            if (option == null)
                continue;
            // Pick windows must be 1 to 3, which is all that Picks yields.
            var lines = specs[pick.Window - 1].Lines;
            var (color, dash) = NextColor(lines.Select(line => line.Color).ToList());
            lines.Add(new LineSpec(option.Part.Length > 0 ? $"{option.Title} · {option.Part}" : option.Title,
                color, dash, new[] { option.Key }, option.Unit, option.Parameter, pick.Token));
        }
        return specs;

        string UnitOf(string key) => options.FirstOrDefault(option => option.Key == key)?.Unit ?? string.Empty;
    }

    public const string OutsideMark = " · вне окна аренды";

    public const int WindowCount = 3;

    public const string InstalledTitle = "Включено ступеней";

    private sealed record LineSpec(string Name, string Color, bool Dash, IReadOnlyList<string> Keys,
        string Unit, ArchiveParameterInfo? Parameter = null, string? Pick = null, string? Default = null);

    private static ChartLine ParameterLine(LineSpec spec, List<ParameterPoint> points,
        DateTimeOffset from, DateTimeOffset to, ArchiveParameterInfo parameter)
    {
        var (times, values) = HoldLast(points, from, to, Buckets);
        return new ChartLine(spec.Name, spec.Color, spec.Dash, true, times, values)
        {
            Codes = parameter.Codes,
            Decimals = parameter.Codes == null ? parameter.Decimals : null
        };
    }

    /// <summary>
    /// When there are more than twice as many points as buckets, a valued point is dropped if the
    /// next point also has a value in the same bucket. Each bucket therefore keeps its last value.
    /// Values are rounded to 4 decimals, and non-finite ones become null breaks.
    /// </summary>
    internal static (long[] Times, double?[] Values) HoldLast(
        IReadOnlyList<ParameterPoint> points, DateTimeOffset from, DateTimeOffset to, int buckets)
    {
        var times = new List<long>(Math.Min(points.Count, buckets * 2 + 2));
        var values = new List<double?>(times.Capacity);
        var thin = points.Count > buckets * 2;
        // At least one tick, so a zero-length range cannot divide by zero.
        var bucket = Math.Max(1, (to - from).Ticks / buckets);
        for (var index = 0; index < points.Count; index++)
        {
            var point = points[index];
            if (thin && point.HasValue && index + 1 < points.Count && points[index + 1].HasValue
                && (points[index + 1].Time - from).Ticks / bucket == (point.Time - from).Ticks / bucket)
                continue;
            times.Add(point.Time.ToUnixTimeMilliseconds());
            values.Add(double.IsFinite(point.Value) ? Math.Round(point.Value, 4) : null);
        }
        return (times.ToArray(), values.ToArray());
    }

    /// <summary>
    /// Order matters, because LaneOf returns indexes into this array. Dashed lanes are shown only
    /// in technical scope.
    /// </summary>
    private static readonly (string Name, string Color, bool Dash)[] Lanes =
    {
        ("Ступени", "--accent", true),
        ("Аварии", "--danger", true),
        ("Условия", "--warn", true),
        ("Оператор", "--info", false),
        ("Испытания", "--text", false),
        ("Связь", "--text-muted", true)
    };

    public static IReadOnlyList<string> LaneTitles { get; } = Lanes.Select(lane => lane.Name).ToArray();

    private static ChartLine Line(LineSpec spec, IReadOnlyList<List<TrendPoint>> parts,
        DateTimeOffset from, DateTimeOffset to, bool steps)
    {
        var summed = Sum(parts);
        var (times, values, low, high, thinned) = Thin(summed, from, to, Buckets,
            band: !steps);
        // Steps are dropped once thinning has averaged the points. A band is requested only for
        // non-step lines, but Thin also keeps a band for any thinned line.
        return new ChartLine(spec.Name, spec.Color, spec.Dash, steps && !thinned, times, values,
            low, high) { Thinned = thinned };
    }

    /// <summary>
    /// A single part is returned as the same list. Otherwise, at each time in the union, every part
    /// adds its latest point at or before that time. A part whose latest point is NaN is left out,
    /// and the result is NaN only when no part has a value. For example, A = 10 at 0 s and B = 3 at
    /// 5 s give 10 at 0 s and 13 at 5 s.
    /// </summary>
    internal static List<TrendPoint> Sum(IReadOnlyList<List<TrendPoint>> parts)
    {
        if (parts.Count == 1)
            return parts[0];
        var times = parts.SelectMany(part => part.Select(point => point.Time)).Distinct().Order().ToList();
        var cursors = new int[parts.Count];
        var current = new TrendPoint?[parts.Count];
        var total = new List<TrendPoint>(times.Count);
        foreach (var time in times)
        {
            for (var index = 0; index < parts.Count; index++)
                while (cursors[index] < parts[index].Count && parts[index][cursors[index]].Time <= time)
                    current[index] = parts[index][cursors[index]++];
            double min = 0, avg = 0, max = 0;
            var present = false;
            foreach (var point in current)
                if (point is { HasValue: true } value)
                {
                    min += value.Min;
                    avg += value.Avg;
                    max += value.Max;
                    present = true;
                }
            total.Add(present ? new TrendPoint(time, (float)min, (float)avg, (float)max)
                : new TrendPoint(time, float.NaN, float.NaN, float.NaN));
        }
        return total;
    }

    internal static (long[] Times, double?[] Values, double?[]? Low, double?[]? High, bool Thinned) Thin(
        IReadOnlyList<TrendPoint> points, DateTimeOffset from, DateTimeOffset to, int buckets, bool band)
    {
        var times = new List<long>();
        var values = new List<double?>();
        var lows = new List<double?>();
        var highs = new List<double?>();
        // Up to 2 × buckets points pass through unchanged. Above that, valued points in one bucket
        // merge into their mean, with the bucket's min and max, stamped at the first point's time.
        // A 6-hour range uses 13.5 s buckets.
        var thin = points.Count > buckets * 2;
        if (!thin)
        {
            foreach (var point in points)
            {
                times.Add(point.Time.ToUnixTimeMilliseconds());
                values.Add(Value(point.Avg));
                lows.Add(Value(point.Min));
                highs.Add(Value(point.Max));
            }
        }
        else
        {
            var bucket = Math.Max(1, (to - from).Ticks / buckets);
            long current = long.MinValue;
            long start = 0;
            double sum = 0, min = double.MaxValue, max = double.MinValue;
            var count = 0;
            void Flush()
            {
                if (count == 0)
                    return;
                times.Add(start);
                values.Add(sum / count);
                lows.Add(min);
                highs.Add(max);
                count = 0;
                sum = 0;
                min = double.MaxValue;
                max = double.MinValue;
            }
            foreach (var point in points)
            {
                var number = (point.Time - from).Ticks / bucket;
                // A NaN point flushes the group, emits a null break and resets the bucket, so a
                // later point in the same bucket starts a new group.
                if (!point.HasValue)
                {
                    Flush();
                    times.Add(point.Time.ToUnixTimeMilliseconds());
                    values.Add(null);
                    lows.Add(null);
                    highs.Add(null);
                    current = long.MinValue;
                    continue;
                }
                if (number != current)
                {
                    Flush();
                    current = number;
                    start = point.Time.ToUnixTimeMilliseconds();
                }
                sum += point.Avg;
                // A missing min or max falls back to the average.
                min = Math.Min(min, float.IsNaN(point.Min) ? point.Avg : point.Min);
                max = Math.Max(max, float.IsNaN(point.Max) ? point.Avg : point.Max);
                count++;
            }
            Flush();
        }
        // Low and high arrays are returned only when some pair differs by more than 1e-6.
        band = (band || thin) && lows.Zip(highs).Any(pair => pair.First is { } value && pair.Second is { } high
            && high - value > 1e-6);
        return (times.ToArray(), values.ToArray(),
            band ? lows.ToArray() : null, band ? highs.ToArray() : null, thin);

        static double? Value(float value) => double.IsFinite(value) ? Math.Round(value, 4) : null;
    }

    /// <summary>
    /// Points outside every window keep their time but become NaN. A NaN point is also placed at
    /// each window end strictly inside (from, to), so the line breaks there even without a point at
    /// that time. Windows are read as UTC.
    /// </summary>
    internal static List<TrendPoint> Clip(List<TrendPoint> points,
        IReadOnlyList<(DateTime From, DateTime To)> windows, DateTimeOffset from, DateTimeOffset to)
    {
        var result = new List<TrendPoint>(points.Count + windows.Count);
        var ends = windows.Select(window => new DateTimeOffset(window.To, TimeSpan.Zero))
            .Where(end => end > from && end < to).Order().ToList();
        var next = 0;
        foreach (var point in points)
        {
            while (next < ends.Count && ends[next] <= point.Time)
                result.Add(new TrendPoint(ends[next++], float.NaN, float.NaN, float.NaN));
            var inside = windows.Any(window => window.From <= point.Time.UtcDateTime
                && point.Time.UtcDateTime < window.To);
            result.Add(inside ? point : new TrendPoint(point.Time, float.NaN, float.NaN, float.NaN));
        }
        while (next < ends.Count)
            result.Add(new TrendPoint(ends[next++], float.NaN, float.NaN, float.NaN));
        return result;
    }

    /// <summary>
    /// Same clipping as above, applied to parameter points.
    /// </summary>
    internal static List<ParameterPoint> Clip(List<ParameterPoint> points,
        IReadOnlyList<(DateTime From, DateTime To)> windows, DateTimeOffset from, DateTimeOffset to)
    {
        var result = new List<ParameterPoint>(points.Count + windows.Count);
        var ends = windows.Select(window => new DateTimeOffset(window.To, TimeSpan.Zero))
            .Where(end => end > from && end < to).Order().ToList();
        var next = 0;
        foreach (var point in points)
        {
            while (next < ends.Count && ends[next] <= point.Time)
                result.Add(new ParameterPoint(ends[next++], double.NaN));
            var inside = windows.Any(window => window.From <= point.Time.UtcDateTime
                && point.Time.UtcDateTime < window.To);
            result.Add(inside ? point : new ParameterPoint(point.Time, double.NaN));
        }
        while (next < ends.Count)
            result.Add(new ParameterPoint(ends[next++], double.NaN));
        return result;
    }

    public (IReadOnlyList<ChartLane> Lanes, IReadOnlyList<ChartRow> Rows, int Total) Events(
        Func<SourceSegment, ArchiveFiles> files, IReadOnlyList<SourceSegment> plan,
        DateTimeOffset from, DateTimeOffset to, ViewScope scope, CancellationToken token,
        Func<string, string, bool>? filter = null)
    {
        var records = new List<ArchiveEventRecord>();
        for (var index = 0; index < plan.Count; index++)
        {
            var segment = plan[index];
            var list = files(segment);
            // The first segment is read from one day before its start, so events begun earlier
            // reach the timeline. That segment keeps only events before its end, and later
            // segments keep only events from their own start.
            var start = index == 0 ? segment.From - PairingLookBack : segment.From;
            records.AddRange(ArchiveEventReader.Read(list, start, segment.To, token)
                .Where(item => !ArchiveEventReader.IsService(item.Reason)
                    && (index == 0 ? item.Time < segment.To : item.Time >= segment.From)));
        }
        var timeline = ArchiveTimeline.Build(ArchiveEventReader.Distinct(records), from, to);
        var laneItems = Lanes.Select(lane => (lane.Name, lane.Color, lane.Dash,
            Marks: new List<ChartMark>())).ToArray();
        var rows = new List<ChartRow>();
        foreach (var (record, mark) in timeline)
        {
            // Marks lying wholly outside the range are skipped.
            if (mark.Last < from || mark.Start > to)
                continue;
            var lane = LaneOf(record, mark);
            // A negative lane means an unknown kind. Dashed lanes appear only in technical scope.
            if (lane < 0 || laneItems[lane].Dash && !scope.Technical)
                continue;
            // In windowed scope, a mark is kept when its start or its end lies in a window.
            if (scope.Windows != null && !scope.Contains(mark.Start)
                && (mark.End is not { } outsideEnd || !scope.Contains(outsideEnd)))
                continue;
            if (filter != null && !filter(laneItems[lane].Name, ArchiveTimeline.RowText(mark)))
                continue;
            var items = laneItems[lane].Marks;
            items.Add(new ChartMark(mark.Start.ToUnixTimeMilliseconds(),
                mark.End?.ToUnixTimeMilliseconds(), mark.Text, mark.OpenStart, mark.OpenEnd));
            // Rows with an open start are dated at the range start.
            rows.Add(new ChartRow((mark.OpenStart ? from : mark.Start).ToUnixTimeMilliseconds(),
                laneItems[lane].Name, ArchiveTimeline.RowText(mark)));
        }
        var lanes = laneItems
            .Where(lane => scope.Technical ? lane.Name != "Условия" || lane.Marks.Count > 0 : !lane.Dash)
            .Select(lane => new ChartLane(lane.Name, lane.Color, lane.Marks)).ToList();
        // Newest rows come first, and the total counts all rows before truncation.
        var list2 = rows.OrderByDescending(row => row.T).ToList();
        return (lanes, list2.Take(MaxRows).ToList(), list2.Count);
    }

    private static int LaneOf(ArchiveEventRecord record, ArchiveMark mark)
    {
        // Keys starting with "trial:" always go to the "Испытания" lane, whatever the mark's lane.
        if (record.Key.StartsWith("trial:", StringComparison.Ordinal))
            return 4;
        return mark.Lane switch
        {
            ArchiveTimeline.StepsLane => 0,
            ArchiveTimeline.AlarmsLane => 1,
            ArchiveTimeline.TriggersLane => 2,
            ArchiveTimeline.OperatorLane => 3,
            ArchiveTimeline.LinkLane => 5,
            _ => -1
        };
    }
}
