/*
 * Caches chart points for three kinds of data: trend streams that can follow live samples, archive
 * reads kept per stream and ArchiveLevel, and parameter summaries. Callers ask for a window with
 * Ensure, EnsureArchive or EnsureParameters; if the cached keys and window fall short, a read runs
 * on the thread pool and its continuation runs on the scheduler captured at construction, replaces
 * the cached points, replays any request queued meanwhile and raises Loaded. Live samples may
 * arrive on any thread but are only queued until DrainLive applies them. The constructor needs a
 * current SynchronizationContext, as FromCurrentSynchronizationContext throws without one.
 */
using System.Collections.Concurrent;
using MivoNia.Runtime.Archive;

namespace MivoNia.App.ViewModels.Graphs;

// Trend windows already loaded from the archive are not fetched again just
// because a graph appears: they live here and only extend or shrink as the
// window changes. A graph switched off keeps its data - turning it back on is
// instant. Live samples are appended while the window still holds the live
// edge; when it does not, the next time such a window is loaded it is read
// from the archive.
internal sealed class TrendStore : IDisposable
{
    /// <summary>
    /// Recent samples are kept for this long, measured back from the newest sample, so a reload can
    /// replay what arrived after its archive read.
    /// </summary>
    private static readonly TimeSpan RecentLimit = TimeSpan.FromMinutes(15);
    /// <summary>
    /// Lower bound for how old a RangeData load may be before a window reaching past that load
    /// triggers another read; see NeedsLoad.
    /// </summary>
    private static readonly TimeSpan ArchiveReload = TimeSpan.FromSeconds(3);

    private readonly ArchiveService archive;
    /// <summary>
    /// Load continuations run here, so the dictionaries and data objects are mutated on this
    /// context only if the public methods are called on it too.
    /// </summary>
    private readonly TaskScheduler ui;
    private readonly Dictionary<string, StreamData> streams = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keyed by stream and level so each level of a stream is cached on its own and ReleaseArchive
    /// can drop one level.
    /// </summary>
    private readonly Dictionary<(string Stream, ArchiveLevel Level), RangeData> archived = new();
    private readonly Dictionary<string, RangeData> parameters = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The only collection written from other threads; OnTrendAppended fills it and DrainLive
    /// empties it.
    /// </summary>
    private readonly ConcurrentQueue<ArchiveTrendSample> live = new();

    public TrendStore(ArchiveService archive)
    {
        this.archive = archive;
        ui = TaskScheduler.FromCurrentSynchronizationContext();
        archive.TrendAppended += OnTrendAppended;
    }

    public event Action? Loaded;

    /// <summary>
    /// True while any read in any of the three caches is still outstanding.
    /// </summary>
    public bool IsLoading
        => streams.Values.Any(data => data.Loading)
        || archived.Values.Any(data => data.Loading)
        || parameters.Values.Any(data => data.Loading);

    /// <summary>
    /// Loads still running see their data object missing through ContainsValue and drop their
    /// result and pending request; the live queue is not cleared.
    /// </summary>
    public void Reset()
    {
        streams.Clear();
        archived.Clear();
        parameters.Clear();
    }

    /// <summary>
    /// Returns the cached list itself, which later loads, DrainLive and Trim change in place.
    /// </summary>
    public IReadOnlyList<MivoNia.Wpf.Controls.ChartPoint> Points(string stream, string key)
        => streams.TryGetValue(stream, out var data) && data.Points.TryGetValue(key, out var points)
            ? points
            : [];

    // Ensures [from, to] is loaded for every required channel. The window is
    // enlarged while reading so a small pan does not need another file read.
    public void Ensure(string stream, IReadOnlyCollection<string> keys, DateTime from, DateTime to)
    {
        // A new StreamData has From = MaxValue and To = MinValue, so the coverage check below
        // fails on the first call.
        if (!streams.TryGetValue(stream, out var data))
            streams[stream] = data = new();
        // The end is checked only for windows without the live edge, as those with it grow through
        // DrainLive; with 10:00-11:00 loaded and no live edge, a request for 10:10-11:05 is not
        // covered.
        bool covered = keys.All(data.Keys.Contains) && from >= data.From
            && (data.LiveEdge || to <= data.To);
        if (covered)
            return;
        if (data.Loading)
        {
            // Keys are merged with any earlier pending request, but the window is replaced by the
            // latest one.
            data.Pending = (keys.Union(data.Pending?.Keys ?? Array.Empty<string>()).ToArray(), from, to);
            return;
        }
        Load(stream, data, keys, from, to);
    }

    // Applies samples that arrived since the last call: they extend the loaded
    // window while it holds the live edge.
    public bool DrainLive()
    {
        bool appended = false;
        while (live.TryDequeue(out var sample))
        {
            // Samples for streams never passed to Ensure are discarded.
            if (!streams.TryGetValue(sample.StreamId, out var data))
                continue;
            data.Recent.Enqueue(sample);
            // Newest sample at 12:20 drops one at 12:04:59 but keeps 12:05:00, since exactly 15
            // minutes is not over the limit.
            while (data.Recent.TryPeek(out var peek) && sample.Time - peek.Time > RecentLimit)
                data.Recent.Dequeue();
            appended |= Append(data, sample);
        }
        return appended;
    }

    // Old points are dropped once the visible window moved away from them.
    public void Trim(DateTime keepFrom, DateTime keepTo)
    {
        foreach (var data in streams.Values)
        {
            // Loading streams are skipped; their points are replaced when the read completes.
            if (data.Loading)
                continue;
            foreach (var (key, points) in data.Points)
            {
                // Points are in time order, so only the leading run before keepFrom is removed.
                int first = 0;
                while (first < points.Count && points[first].Time < keepFrom)
                    first++;
                if (first > 0)
                    points.RemoveRange(0, first);
            }
            // Raising From makes a later Ensure that starts before keepFrom read again.
            if (data.From < keepFrom)
                data.From = keepFrom;
            // Only a live-edge window is cut at keepTo; it then loses the live edge, so DrainLive
            // stops appending and Ensure checks the end again.
            if (data.LiveEdge && data.To > keepTo)
            {
                foreach (var (key, points) in data.Points)
                {
                    int last = points.Count;
                    while (last > 0 && points[last - 1].Time > keepTo)
                        last--;
                    if (last < points.Count)
                        points.RemoveRange(last, points.Count - last);
                }
                data.To = keepTo;
                data.LiveEdge = false;
            }
        }
    }

    public void EnsureArchive(string stream, IReadOnlyCollection<string> keys, DateTime from, DateTime to, ArchiveLevel level)
    {
        // An empty key set returns at once without creating an entry.
        if (keys.Count == 0)
            return;
        if (!archived.TryGetValue((stream, level), out var data))
            archived[(stream, level)] = data = new();
        if (!NeedsLoad(data, keys, from, to))
            return;
        if (data.Loading)
        {
            data.Pending = (keys.Union(data.Pending?.Keys ?? Array.Empty<string>()).ToArray(), from, to);
            return;
        }
        LoadArchive(stream, level, data, keys, from, to);
    }

    public IReadOnlyList<MivoNia.Wpf.Controls.ChartPoint> ArchivePoints(string stream, string key, ArchiveLevel level)
        => archived.TryGetValue((stream, level), out var data) && data.Points.TryGetValue(key, out var points)
            ? points
            : [];

    public void ReleaseArchive(ArchiveLevel level)
    {
        // Keys are copied with ToArray so entries can be removed while iterating; entries still
        // loading are kept so their continuation can store.
        foreach (var item in archived.Where(pair => pair.Key.Level == level && !pair.Value.Loading).Select(pair => pair.Key).ToArray())
            archived.Remove(item);
    }

    public void EnsureParameters(string stream, IReadOnlyCollection<string> keys, DateTime from, DateTime to)
    {
        if (keys.Count == 0)
            return;
        if (!parameters.TryGetValue(stream, out var data))
            parameters[stream] = data = new();
        if (!NeedsLoad(data, keys, from, to))
            return;
        if (data.Loading)
        {
            data.Pending = (keys.Union(data.Pending?.Keys ?? Array.Empty<string>()).ToArray(), from, to);
            return;
        }
        LoadParameters(stream, data, keys, from, to);
    }

    public IReadOnlyList<MivoNia.Wpf.Controls.ChartPoint> ParameterPoints(string stream, string key)
        => parameters.TryGetValue(stream, out var data) && data.Points.TryGetValue(key, out var points)
            ? points
            : [];

    /// <summary>
    /// Samples already queued stay in the live queue.
    /// </summary>
    public void Dispose()
        => archive.TrendAppended -= OnTrendAppended;

    /// <summary>
    /// May run on any thread; it only enqueues.
    /// </summary>
    internal void OnTrendAppended(ArchiveTrendSample sample)
        => live.Enqueue(sample);

    private sealed class StreamData
    {
        public HashSet<string> Keys { get; } = new(StringComparer.Ordinal);
        public Dictionary<string, List<MivoNia.Wpf.Controls.ChartPoint>> Points { get; } = new(StringComparer.Ordinal);
        public DateTime From { get; set; } = DateTime.MaxValue;
        public DateTime To { get; set; } = DateTime.MinValue;
        public bool Loading { get; set; }
        public bool LiveEdge { get; set; }
        /// <summary>
        /// One slot only; a newer request overwrites the window but keeps the union of keys.
        /// </summary>
        public (string[] Keys, DateTime From, DateTime To)? Pending { get; set; }
        public Queue<ArchiveTrendSample> Recent { get; } = new();
    }

    private sealed class RangeData
    {
        public HashSet<string> Keys { get; } = new(StringComparer.Ordinal);
        public Dictionary<string, List<MivoNia.Wpf.Controls.ChartPoint>> Points { get; } = new(StringComparer.Ordinal);
        public DateTime From { get; set; } = DateTime.MaxValue;
        public DateTime To { get; set; } = DateTime.MinValue;
        public bool Loading { get; set; }
        public (string[] Keys, DateTime From, DateTime To)? Pending { get; set; }
        /// <summary>
        /// Set when a read starts, not when it finishes; NeedsLoad compares the requested end and
        /// the current time against it.
        /// </summary>
        public DateTime LoadedAt { get; set; } = DateTime.MinValue;
    }

    private static bool NeedsLoad(
        RangeData data,
        IReadOnlyCollection<string> keys,
        DateTime from,
        DateTime to)
    {
        // Timeout grows with the window: one day gives 432 s, one hour 18 s, five minutes 1.5 s
        // raised to the 3 s floor.
        var timeout = TimeSpan.FromTicks(Math.Max(ArchiveReload.Ticks, (to - from).Ticks / 200));
        // A window ending before the last load started, or a load younger than the timeout, does
        // not force a reload, so a window ending at the present is read again at most once per
        // timeout.
        bool closed = to <= data.LoadedAt || DateTime.Now - data.LoadedAt < timeout;
        return !keys.All(data.Keys.Contains) || from < data.From || to > data.To || !closed;
    }

    private void Load(string stream, StreamData data, IReadOnlyCollection<string> keys, DateTime from, DateTime to)
    {
        // Half the span is added on each side: a request for 10:00-11:00 reads 09:30-11:30.
        var span = to - from;
        var loadFrom = from - span / 2;
        var loadTo = to + span / 2;
        var now = DateTime.Now;
        // If the enlarged end reaches the present it is capped at five seconds ahead and the
        // window follows live samples.
        bool liveEdge = loadTo >= now;
        if (liveEdge)
            loadTo = now.AddSeconds(5);
        // Already loaded keys are read again because the result replaces all points, and other
        // graphs may still use those channels.
        var requested = keys.Union(data.Keys).ToArray();
        data.Loading = true;
        Task.Run(() => archive.ReadTrend(stream, requested, loadFrom, loadTo))
            .ContinueWith(task =>
            {
                data.Loading = false;
                // An entry removed by Reset is left alone: no pending request is run and Loaded is
                // not raised.
                if (!streams.ContainsValue(data))
                    return;
                // On a failed read the old points and keys stay, but the pending request still
                // runs and Loaded is still raised.
                if (task.IsCompletedSuccessfully)
                {
                    data.Keys.Clear();
                    data.Keys.UnionWith(requested);
                    data.Points.Clear();
                    foreach (var (key, values) in task.Result)
                        data.Points[key] = values.Select(p => new MivoNia.Wpf.Controls.ChartPoint(p.Time.LocalDateTime, p.Min, p.Avg, p.Max)).ToList();
                    data.From = loadFrom;
                    data.To = loadTo;
                    data.LiveEdge = liveEdge;
                    // Replaying recent samples fills the gap after the read; Append skips samples
                    // not newer than a key's last point, so none are doubled.
                    foreach (var sample in data.Recent)
                        Append(data, sample);
                }
                var pending = data.Pending;
                data.Pending = null;
                if (pending is { } next)
                    Ensure(stream, next.Keys, next.From, next.To);
                Loaded?.Invoke();
            }, CancellationToken.None, TaskContinuationOptions.None, ui);
    }

    private void LoadArchive(string stream, ArchiveLevel level, RangeData data, IReadOnlyCollection<string> keys, DateTime from, DateTime to)
    {
        var span = to - from;
        // Minutes reads add half the span on each side, other levels a quarter.
        var margin = level == ArchiveLevel.Minutes ? span / 2 : span / 4;
        var loadFrom = from - margin;
        var loadTo = to + margin;
        var requested = keys.Union(data.Keys).ToArray();
        data.Loading = true;
        data.LoadedAt = DateTime.Now;
        // The directory is read on the calling thread before the work moves to the pool.
        var directory = archive.Directory;
        Task.Run(() => level == ArchiveLevel.Minutes
                ? MivoNia.Core.Archive.ArchiveSummaryReader.Minutes(directory, stream, requested, loadFrom, loadTo)
                : archive.ReadDetail(stream, requested, loadFrom, loadTo))
            .ContinueWith(task =>
            {
                data.Loading = false;
                if (!archived.ContainsValue(data))
                    return;
                if (task.IsCompletedSuccessfully)
                    Store(data, requested, task.Result, loadFrom, loadTo);
                var pending = data.Pending;
                data.Pending = null;
                if (pending is { } next)
                    EnsureArchive(stream, next.Keys, next.From, next.To, level);
                Loaded?.Invoke();
            }, CancellationToken.None, TaskContinuationOptions.None, ui);
    }

    private void LoadParameters(string stream, RangeData data, IReadOnlyCollection<string> keys, DateTime from, DateTime to)
    {
        var span = to - from;
        var loadFrom = from - span / 2;
        var loadTo = to + span / 2;
        var requested = keys.Union(data.Keys).ToArray();
        data.Loading = true;
        data.LoadedAt = DateTime.Now;
        var root = archive.Directory;
        Task.Run(() => MivoNia.Core.Archive.ArchiveSummaryReader.Parameters(root, stream, requested, loadFrom, loadTo))
            .ContinueWith(task =>
            {
                data.Loading = false;
                if (!parameters.ContainsValue(data))
                    return;
                if (task.IsCompletedSuccessfully)
                    Store(data, requested, task.Result, loadFrom, loadTo);
                var pending = data.Pending;
                data.Pending = null;
                if (pending is { } next)
                    EnsureParameters(stream, next.Keys, next.From, next.To);
                Loaded?.Invoke();
            }, CancellationToken.None, TaskContinuationOptions.None, ui);
    }

    private static void Store(RangeData data, string[] requested, IReadOnlyDictionary<string, List<MivoNia.Core.Archive.TrendPoint>> result, DateTime from, DateTime to)
        => Store(data, requested, result.ToDictionary(item => item.Key, item => item.Value.Select(point => new MivoNia.Wpf.Controls.ChartPoint(point.Time.LocalDateTime, point.Min, point.Avg, point.Max)).ToList()), from, to);

    /// <summary>
    /// Parameter values become flat points with min, avg and max all equal to the value.
    /// </summary>
    private static void Store(RangeData data, string[] requested, IReadOnlyDictionary<string, List<MivoNia.Core.Archive.ParameterPoint>> result, DateTime from, DateTime to)
        => Store(data, requested, result.ToDictionary(item => item.Key, item => item.Value.Select(point => new MivoNia.Wpf.Controls.ChartPoint(point.Time.LocalDateTime, point.Value, point.Value, point.Value)).ToList()), from, to);

    /// <summary>
    /// All points are replaced; a requested key missing from the result gets no list and reads as
    /// empty.
    /// </summary>
    private static void Store(RangeData data, string[] requested, Dictionary<string, List<MivoNia.Wpf.Controls.ChartPoint>> points, DateTime from, DateTime to)
    {
        data.Keys.Clear();
        data.Keys.UnionWith(requested);
        data.Points.Clear();
        foreach (var (key, values) in points)
            data.Points[key] = values;
        data.From = from;
        data.To = to;
    }

    private static bool Append(StreamData data, ArchiveTrendSample sample)
    {
        // Without the live edge nothing is appended and false is returned.
        if (!data.LiveEdge)
            return false;
        bool appended = false;
        var time = sample.Time.LocalDateTime;
        foreach (var key in data.Keys)
        {
            // The index selects the same channel in the parallel Min, Avg and Max arrays.
            int index = IndexOf(sample.Channels, key);
            if (index < 0)
                continue;
            if (!data.Points.TryGetValue(key, out var points))
                data.Points[key] = points = [];
            // Samples not newer than a key's last point are skipped, keeping each list in time
            // order.
            if (points.Count > 0 && points[^1].Time >= time)
                continue;
            points.Add(new MivoNia.Wpf.Controls.ChartPoint(time, sample.Min[index], sample.Avg[index], sample.Max[index]));
            appended = true;
        }
        // The window end is kept one second past the newest sample.
        var end = time.AddSeconds(1);
        if (end > data.To)
            data.To = end;
        return appended;
    }

    /// <summary>
    /// Linear search with ordinal string equality; -1 when the sample has no such channel.
    /// </summary>
    private static int IndexOf(IReadOnlyList<MivoNia.Core.Archive.ArchiveChannel> channels, string key)
    {
        for (int i = 0; i < channels.Count; i++)
            if (channels[i].Key == key)
                return i;
        return -1;
    }
}
