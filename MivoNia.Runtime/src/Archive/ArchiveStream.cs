using System.Globalization;
using MivoNia.Core.Archive;
using MivoNia.Core.Site;

namespace MivoNia.Runtime.Archive;

/// <summary>
/// One data stream.  It writes three files: the detail, the event summary
/// and the trend.  Each is rotated at the UTC day boundary and when it
/// grows past the configured size.
/// </summary>
internal sealed class ArchiveStream(string id, string root, string fileName,
                                    ArchiveHeader detailTemplate, ArchiveHeader summaryTemplate,
                                    ArchiveHeader trendTemplate, DetailCodec codec, IArchiveSink sink,
                                    ParameterTracker? parameters = null) : IDisposable
{
    private readonly record struct Pending(FileKind Kind, DateTimeOffset Time, byte[] Data, TrackedEvent? Event);

    private readonly record struct TrackedEvent(ArchiveEventKind Reason, string Key, string Text, IReadOnlyDictionary<string, string>? Fields);

    private enum FileKind
    {
        Detail = 0,
        Summary = 1,
        Trend = 2,
    }

    /// <summary>How long records are kept in memory while a file cannot be opened.</summary>
    public static readonly TimeSpan PendingLimit = TimeSpan.FromMinutes(10);
    private static readonly TimeSpan RetryInterval = TimeSpan.FromSeconds(10);

    /// <summary>Wall-clock moves smaller than this are polling jitter, not a jump.</summary>
    private static readonly TimeSpan ClockJumpTolerance = TimeSpan.FromSeconds(2);

    public string Id { get; } = id;
    public string Title => detailTemplate.Title;
    public IReadOnlyList<ArchiveChannel> TrendChannels => trendTemplate.Channels;
    public DateTimeOffset FastUntil { get; private set; } = DateTimeOffset.MinValue;

    /// <summary>Why the stream is in fast recording, for the status reader (ТЗ 7.5).</summary>
    public string FastReason { get; private set; } = "";

    /// <summary>The log file's own title names the connection it was written over (ТЗ 13.2).</summary>
    public void SetRole(string role)
    {
        detailTemplate.ConnectionRole = role;
        summaryTemplate.ConnectionRole = role;
        trendTemplate.ConnectionRole = role;
    }

    public int PendingCount => pending.Count;

    /// <summary>Every file this stream has open now.</summary>
    public IEnumerable<string> OpenFiles => new[] { detail?.Path, summary?.Path, trend?.Path }.OfType<string>();
    private DateTimeOffset clock = DateTimeOffset.MinValue;

    /// <summary>
    /// Samples from the last PreEventS seconds, trimmed on each Offer.
    /// </summary>
    private readonly LinkedList<DetailSample> recent = new();
    private readonly List<string> abandoned = new();
    private DateTimeOffset lastWritten = DateTimeOffset.MinValue;
    private DateTimeOffset lastFull = DateTimeOffset.MinValue;
    private DateTimeOffset lastQueuedFull = DateTimeOffset.MinValue;
    /// <summary>
    /// Starts true so the first record of the stream is full.
    /// </summary>
    private bool forceNext = true;
    /// <summary>
    /// long.MinValue means no second or minute is being built.
    /// </summary>
    private long trendSecond = long.MinValue, minute = long.MinValue;

    private ArchiveFileWriter? detail, summary, trend;
    private DateOnly detailDay, summaryDay, trendDay;
    private DateOnly? day;

    /// <summary>Conditions active now, replayed at the start of every new file.</summary>
    private readonly Dictionary<string, (string Text, IReadOnlyDictionary<string, string>? Fields)> active = new(StringComparer.Ordinal);

    private readonly Queue<Pending> pending = new();
    private readonly List<Pending> unflushed = new();
    private DateTimeOffset nextRetry;
    private long dropped;
    /// <summary>
    /// Set when a record of that kind was dropped by age, and cleared once the gap note is written.
    /// </summary>
    private bool detailGap, summaryGap;

    // One-second accumulators and the minute built from them.  The minute is
    // built from the closed seconds rather than by a second pass over the
    // samples.
    private readonly double[] min = new double[trendTemplate.Channels.Count],
                              max = new double[trendTemplate.Channels.Count],
                              sum = new double[trendTemplate.Channels.Count];
    private readonly int[] counts = new int[trendTemplate.Channels.Count];
    private int trendSamples;
    private readonly double[] minuteMin = new double[trendTemplate.Channels.Count],
                              minuteMax = new double[trendTemplate.Channels.Count],
                              minuteSum = new double[trendTemplate.Channels.Count];
    private readonly int[] minuteCounts = new int[trendTemplate.Channels.Count];
    private int minuteSeconds, minuteSamples;

    // ------------------------------------------------------------------
    // Samples
    // ------------------------------------------------------------------

    /// <summary>One observation second.</summary>
    public void Offer(DetailSample sample, double?[] trendValues)
    {
        var now = sample.Time;

        // The wall clock moved backwards: close the files and start again
        // at the new time.
        if (lastWritten != DateTimeOffset.MinValue && now < lastWritten - ClockJumpTolerance)
            ClockMovedBack(now);

        RollDay(now);
        Accumulate(now, trendValues);

        // Parameters see every sample, not only the ones that get written.
        // The first batch opens the summary, which carries the whole set at
        // its start; later changes are written as they come.
        if (parameters is { } watching && sample.Words is { } words)
        {
            var wasKnown = watching.Known;
            var changes = watching.Offer(words, now);
            // The full parameter set is written only when the summary opens now. If the summary is
            // open or records are queued, only the changes are written, in order.
            if (changes.Count > 0 && !wasKnown && summary is null && pending.Count == 0)
                OpenSummary(now);
            else if (changes.Count > 0)
                Write(FileKind.Summary, now, ArchiveFormat.EncodeParameters(now, changes));
        }

        // A sample older than the last written one is accumulated and kept for pre-event, but
        // never written, so the detail stays in time order.
        if (now >= lastWritten)
            Record(sample);

        // Keep enough history that "pre-event" has something to show.
        recent.AddLast(sample);
        var keepFrom = now - TimeSpan.FromSeconds(sink.Settings.PreEventS);
        while (recent.First is { } first && first.Value.Time < keepFrom)
            recent.RemoveFirst();
    }

    /// <summary>Writes the record this second calls for.</summary>
    private void Record(DetailSample sample)
    {
        var time = sample.Time;
        var settings = sink.Settings;

        // A new file, a gap or a codec that has written nothing needs a full frame before any
        // delta.
        if (forceNext || !codec.HasWritten)
            WriteFull(sample, ArchiveRecordKind.First);
        else if (time - lastFull >= TimeSpan.FromSeconds(settings.ControlIntervalS))
            WriteFull(sample, ArchiveRecordKind.Control);
        else if (time <= FastUntil)
            WriteDelta(sample, ArchiveRecordKind.Fast, settings, exact: true);
        else
            WriteDelta(sample, ArchiveRecordKind.Change, settings, exact: false);
    }

    public void OnEvent(DateTimeOffset time, ArchiveEventKind reason, string key, string text,
        bool fastWindow = true, IReadOnlyDictionary<string, string>? fields = null)
    {
        RollDay(time);

        var tracked = new TrackedEvent(reason, key, text, fields);
        var encoded = ArchiveFormat.EncodeEvent(time, reason, key, text, fields);
        if (fastWindow)
        {
            var settings = sink.Settings;

            // Pre-event: send what was recorded before the event as well, so
            // the seconds leading up to a fault are not lost behind the
            // normal idle interval.
            var preFrom = time - TimeSpan.FromSeconds(settings.PreEventS);
            foreach (var sample in recent)
            {
                // Pre-event samples that were already written, are outside the window or are older
                // than the last written record are skipped, so the detail never goes back in time.
                if (sample.Written || sample.Time < preFrom || sample.Time < lastWritten) continue;

                if (forceNext || !codec.HasWritten)
                    WriteFull(sample, ArchiveRecordKind.First);
                else
                    WriteDelta(sample, ArchiveRecordKind.FastBefore, settings, exact: true);
            }

            var until = time + TimeSpan.FromSeconds(settings.PostEventS);
            // Overlapping events only extend the window. The reason shown is that of the event
            // that set the latest end.
            if (until > FastUntil)
            {
                FastUntil = until;
                FastReason = FastReasonText(reason);
            }
        }

        Write(FileKind.Summary, time, encoded);

        // Events go to the detail as well, so the file can be read on its own.
        Write(FileKind.Detail, time, encoded, tracked);
    }

    /// <summary>Why the fast window was entered.</summary>
    private static string FastReasonText(ArchiveEventKind reason) => reason switch
    {
        ArchiveEventKind.StepsChanged => "переключение ступеней",
        ArchiveEventKind.AlarmRaised => "авария",
        ArchiveEventKind.AlarmCleared => "снятие аварии",
        ArchiveEventKind.ConnectionLost => "потеря связи",
        ArchiveEventKind.ConnectionRestored => "восстановление связи",
        ArchiveEventKind.OperatorAction => "действие оператора",
        ArchiveEventKind.TriggerRaised => "сработало своё условие",
        ArchiveEventKind.TriggerCleared => "снято своё условие",
        ArchiveEventKind.ApparatusChanged => "переключение аппарата",
        ArchiveEventKind.AutoSetpoint => "смена уставки АВТО",
        ArchiveEventKind.MeterStale => "показания измерителя не обновляются",
        ArchiveEventKind.MeterRefreshed => "показания измерителя снова обновляются",
        _ => "событие",
    };

    public void Note(DateTimeOffset time, string text)
    {
        RollDay(time);
        var encoded = ArchiveFormat.EncodeEvent(time, ArchiveEventKind.Note, "note", text);
        Write(FileKind.Detail, time, encoded);
        Write(FileKind.Summary, time, encoded);
    }

    /// <summary>
    /// A fast window asked for from outside, by default the «Быстрая запись»
    /// button.  Only extends an open one, never shortens it.
    /// </summary>
    public void KeepFast(DateTimeOffset until, string? reason = null)
    {
        if (until <= FastUntil) return;
        FastUntil = until;
        FastReason = reason ?? "кнопка «Быстрая запись»";
    }

    /// <summary>
    /// The wall clock has been set backwards (the operator's workstation, or
    /// a time source that steps rather than slews).  Complete the open files,
    /// start from the new time and say so in a note.
    /// </summary>
    private void ClockMovedBack(DateTimeOffset time)
    {
        // The jump is measured from the latest time seen. For example, a clock at 12:00:30 stepped
        // back to 11:58:00 gives 2 min 30 s, shown as "2 мин".
        var jumped = (clock > lastWritten ? clock : lastWritten) - time;
        EmitTrend();
        EmitMinute();
        CompleteFiles();
        trendSecond = long.MinValue;
        minute = long.MinValue;
        // Cleared so the earlier times pass the check before Record and the first record after the
        // jump is full.
        lastWritten = DateTimeOffset.MinValue;
        lastFull = DateTimeOffset.MinValue;
        FastUntil = DateTimeOffset.MinValue;
        clock = time;
        // The files were completed above, so RollDay must only set the day and not complete them
        // again.
        day = null;
        forceNext = true;
        codec.Reset();
        recent.Clear();
        // clock is the new time, so the note's file is named by it. If that name was used before
        // the jump, Open adds a suffix.
        Note(time, "Часы компьютера переведены назад на " + JumpText(jumped)
                 + ": дальше записи — по новому времени, прошедший интервал повторяется.");
    }

    /// <summary>
    /// Whole units only. For example, 90 s gives "1 мин" and 3725 s gives "1 ч 2 мин".
    /// </summary>
    private static string JumpText(TimeSpan span)
        => span.TotalMinutes < 1 ? $"{(int)span.TotalSeconds} с"
         : span.TotalHours < 1 ? $"{(int)span.TotalMinutes} мин"
         : $"{(int)span.TotalHours} ч {span.Minutes} мин";

    /// <summary>
    /// Anything after the gap must start from a full frame, and earlier samples cannot be used for
    /// pre-event.
    /// </summary>
    public void MarkGap()
    {
        EmitTrend();
        forceNext = true;
        codec.Reset();
        parameters?.Gap();
        recent.Clear();
    }

    /// <summary>Called every second.</summary>
    public void Tick(DateTimeOffset now)
    {
        // Tick closes a second that got no later sample, one second after it ends. For example,
        // second 100 is emitted at the first tick at or after 102.0 s.
        if (trendSamples > 0 && now.UtcTicks >= (trendSecond + 2) * TimeSpan.TicksPerSecond) EmitTrend();
        // Tick closes a minute two seconds after it ends. For example, minute 10 (600–659 s) is
        // emitted at the first tick at or after 662 s.
        if (minuteSeconds > 0 && now.UtcTicks >= (minute + 1) * TimeSpan.TicksPerMinute + 2 * TimeSpan.TicksPerSecond) EmitMinute();

        // While conditions are active, a new day opens its files at once so
        // they carry those conditions from the day's start.
        if (active.Count > 0 && pending.Count == 0 && this.day is DateOnly day
         && ArchiveFormat.UtcDay(now) != day)
        {
            RollDay(now);
            try { Detail(now); Summary(now); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException) { Fail(error); }
        }

        if (pending.Count > 0 && now >= nextRetry)
        {
            // The next retry is scheduled before trying, so a retry that fails waits the full
            // interval.
            nextRetry = now + RetryInterval;
            Retry();
        }

        var chatter = codec.FieldSet.TakeChatter(now);
        if (chatter.Count > 0) sink.Chatter(this, now, chatter);
    }

    /// <summary>Приводит .writing к согласию с диском (ТЗ 13.3).</summary>
    public void Flush(bool toDisk)
    {
        try
        {
            detail?.Flush(toDisk);
            summary?.Flush(toDisk);
            trend?.Flush(toDisk);
            // Everything appended so far is flushed, so nothing needs replaying.
            unflushed.Clear();
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { Fail(error); }
    }

    public void Close(DateTimeOffset now, string? note)
    {
        // clock only moves forward, so the closing note cannot name a file by an older time.
        if (now > clock) clock = now;

        EmitTrend();
        EmitMinute();

        if (note is not null) Note(now, note);

        // One last attempt to write queued records before the files are completed.
        if (pending.Count > 0) Retry();

        CompleteFiles();
    }

    public void Dispose() => CompleteFiles();

    // ------------------------------------------------------------------
    // Recording
    // ------------------------------------------------------------------

    private void WriteFull(DetailSample sample, ArchiveRecordKind kind)
    {
        forceNext = false;
        var data = codec.Full(kind, sample);
        Mark(sample, full: true);
        Write(FileKind.Detail, sample.Time, data);
    }

    private void WriteDelta(DetailSample sample, ArchiveRecordKind kind, ArchiveSettings settings, bool exact)
    {
        // The codec may return nothing for this second. The sample is then left unmarked and can
        // still be sent as pre-event.
        if (codec.Delta(kind, sample, settings, exact, force: exact) is not var (data, full))
            return;

        Mark(sample, full);
        Write(FileKind.Detail, sample.Time, data);
    }

    private void Mark(DetailSample sample, bool full)
    {
        sample.Written = true;
        lastWritten = sample.Time;
        if (full) lastFull = sample.Time;
    }

    /// <summary>
    /// Writes a record, or queues it if the file is not reachable.  Queued
    /// records older than <see cref="PendingLimit"/> are dropped, and the
    /// loss is noted once writing works again.
    /// </summary>
    private void Write(FileKind kind, DateTimeOffset time, byte[] data, TrackedEvent? tracked = null)
    {
        if (pending.Count > 0)
        {
            // Keep records in the order they were asked for.
            Enqueue(kind, time, data, tracked);
            return;
        }

        try
        {
            Append(kind, time, data, tracked);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            Fail(error);
            Enqueue(kind, time, data, tracked);
        }
    }

    private void Append(FileKind kind, DateTimeOffset time, byte[] data, TrackedEvent? tracked)
    {
        var writer = kind switch
        {
            FileKind.Summary => Summary(time),
            FileKind.Trend => Trend(time),
            _ => Detail(time),
        };

        writer.Append(data);
        // Kept until the next flush so a failure can replay it. The event is dropped here so a
        // replay does not update the active set a second time.
        unflushed.Add(new(kind, time, data, null));
        sink.Written(time, data.Length + 8);

        if (tracked is { } item) Track(item);

        // Rotation is decided after the record that crossed the limit, never
        // inside it, so a record is never torn between two files.
        // If completing the file fails, the caller queues this record again itself.
        if (writer.Length >= sink.Settings.MaxFileSizeMb * 1024L * 1024L)
        {
            unflushed.RemoveAt(unflushed.Count - 1);
            Rotate(kind);
        }
    }

    /// <summary>Files are rotated at the UTC day boundary.</summary>
    private ArchiveFileWriter Trend(DateTimeOffset time)
    {
        var day = ArchiveFormat.UtcDay(time);
        // A record for a new UTC day closes the old file before it is written.
        if (trend is not null && trendDay != day) Rotate(FileKind.Trend);
        if (trend is not null) return trend;

        trend = Open(FileKind.Trend, time);
        trendDay = day;
        return trend;
    }

    private ArchiveFileWriter Detail(DateTimeOffset time)
    {
        var day = ArchiveFormat.UtcDay(time);
        if (detail is not null && detailDay != day) Rotate(FileKind.Detail);
        if (detail is not null) return detail;

        detail = Open(FileKind.Detail, time);
        detailDay = day;
        // The trend file does not get the active conditions; only the detail and the summary do.
        WriteActive(detail, time);
        return detail;
    }

    private ArchiveFileWriter Summary(DateTimeOffset time)
    {
        var day = ArchiveFormat.UtcDay(time);
        if (summary is not null && summaryDay != day) Rotate(FileKind.Summary);
        if (summary is not null) return summary;

        summary = Open(FileKind.Summary, time);
        summaryDay = day;
        WriteActive(summary, time);

        // The summary starts with the full parameter set only once it is known. Later summaries in
        // the same day get it again.
        if (parameters is { Known: true })
        {
            var bytes = ArchiveFormat.EncodeParameters(time, parameters.All());
            summary.Append(bytes);
            sink.Written(time, bytes.Length + 8);
        }
        return summary;
    }

    /// <summary>
    /// A station that came up unconfigured writes its summary when the
    /// configuration arrives, not at the first event.
    /// </summary>
    private void OpenSummary(DateTimeOffset time)
    {
        try { Summary(time); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            Fail(error);
            // The parameter set is queued here so it is not lost while the summary cannot be
            // opened.
            if (parameters is { Known: true })
                Enqueue(FileKind.Summary, time, ArchiveFormat.EncodeParameters(time, parameters.All()), null);
        }
    }

    /// <summary>
    /// Conditions still active when a file opens are written at its start,
    /// so the file can be read on its own.
    /// </summary>
    private void WriteActive(ArchiveFileWriter writer, DateTimeOffset time)
    {
        foreach (var (id, (text, fields)) in active)
        {
            var data = ArchiveFormat.EncodeEvent(time, ArchiveEventKind.Active, id, text, fields);
            writer.Append(data);
            sink.Written(time, data.Length + 8);
        }
    }

    private void Track(TrackedEvent item)
    {
        switch (item.Reason)
        {
            // The active set is keyed by event key. A later start with the same key replaces the
            // text and fields.
            case ArchiveEventKind.AlarmRaised or ArchiveEventKind.ConnectionLost or ArchiveEventKind.TriggerRaised or ArchiveEventKind.MeterStale:
                active[item.Key] = (item.Text, item.Fields);
                break;
            case ArchiveEventKind.AlarmCleared or ArchiveEventKind.ConnectionRestored or ArchiveEventKind.TriggerCleared or ArchiveEventKind.MeterRefreshed:
                active.Remove(item.Key);
                break;
        }
    }

    private void Rotate(FileKind kind)
    {
        switch (kind)
        {
            case FileKind.Summary: summary?.Complete(); summary = null; break;
            case FileKind.Trend: trend?.Complete(); trend = null; break;
            default:
                detail?.Complete(); detail = null;
                // A new detail file must start with a full frame so it can be read on its own.
                forceNext = true;
                break;
        }
        // Complete has flushed this file, so its records no longer need replaying.
        unflushed.RemoveAll(item => item.Kind == kind);
    }

    private ArchiveFileWriter Open(FileKind kind, DateTimeOffset time)
    {
        var utc = time.ToUniversalTime();
        var folder = ArchiveFormat.DayFolder(root, utc);

        var (tag, header) = kind switch
        {
            FileKind.Detail => ("detail", detailTemplate),
            FileKind.Summary => ("summary", summaryTemplate),
            _ => ("trend", trendTemplate),
        };

        // A record older than the clock takes the clock's time for the name
        // while both fall on the same day.  A name already used, open or
        // completed, gets a numbered suffix so new records never land in an
        // old file.
        var stamp = clock > time && ArchiveFormat.UtcDay(clock) == ArchiveFormat.UtcDay(utc) ? clock.ToUniversalTime() : utc;
        var name = $"{fileName}.{tag}.{stamp.ToString("HHmmss", CultureInfo.InvariantCulture)}";
        var path = Path.Combine(folder, name);
        // Suffixes start at 2, giving name-2, name-3 and so on.
        for (var n = 2; File.Exists(path + ".writing") || File.Exists(path + ".archive"); n++)
            path = Path.Combine(folder, $"{name}-{n}");

        return ArchiveFileWriter.Create(path, header.ForFile(stamp, sink.Zone));
    }

    private void RollDay(DateTimeOffset time)
    {
        // clock never moves backwards here; only ClockMovedBack sets it lower.
        if (time > clock) clock = time;
        var day = ArchiveFormat.UtcDay(time);
        if (this.day == day) return;

        // A new day ends yesterday's file.  The first sample only starts one.
        if (this.day is not null)
        {
            EmitTrend();
            EmitMinute();
            CompleteFiles();
            forceNext = true;
        }
        this.day = day;
    }

    // ------------------------------------------------------------------
    // File handling
    // ------------------------------------------------------------------

    private void CompleteFiles()
    {
        foreach (var writer in new[] { detail, summary, trend })
        {
            if (writer is null) continue;
            try { writer.Complete(); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                // Left for FinalizeAbandoned to settle later.
                abandoned.Add(writer.Path);
                writer.Dispose();
            }
        }
        detail = null;
        summary = null;
        trend = null;
        unflushed.Clear();
    }

    private void Abandon()
    {
        foreach (var writer in new[] { detail, summary, trend })
        {
            if (writer is not null)
            {
                abandoned.Add(writer.Path);
                writer.Dispose();
            }
        }
        detail = null;
        summary = null;
        trend = null;
    }

    private void FinalizeAbandoned()
    {
        // The loop runs backwards so RemoveAt does not skip entries.
        for (var i = abandoned.Count - 1; i >= 0; i--)
        {
            try
            {
                // A path that no longer exists is simply dropped from the list.
                if (File.Exists(abandoned[i])) ArchiveRecovery.Recover(abandoned[i]);
                abandoned.RemoveAt(i);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                // Still unreachable; kept for the next attempt.
            }
        }
    }

    /// <summary>
    /// Puts the records not yet flushed to disk back at the head of the
    /// queue, ahead of those already pending, in their original order.
    /// </summary>
    private void RequeueUnflushed()
    {
        if (unflushed.Count == 0) return;

        // Unflushed records were asked for before anything in the queue, so they go first to keep
        // the original order.
        var floating = pending.ToArray();
        pending.Clear();
        foreach (var item in unflushed) pending.Enqueue(item);
        foreach (var item in floating) pending.Enqueue(item);
        unflushed.Clear();
    }

    private void Fail(Exception error)
    {
        // Every writer is dropped, not only the failing one, because the queue replays records of
        // all three kinds in order.
        Abandon();
        // Only the first failure, when nothing was queued yet, sets the retry time and reports.
        // Failures while records are already waiting stay silent.
        var wasDown = pending.Count == 0;
        // Records appended but not yet flushed may be lost with the abandoned writers, so they go
        // back to the queue.
        RequeueUnflushed();

        if (wasDown)
        {
            nextRetry = sink.Clock.GetUtcNow() + RetryInterval;
            sink.WriteFailed(this, error);
        }
    }

    private void Enqueue(FileKind kind, DateTimeOffset time, byte[] data, TrackedEvent? tracked)
    {
        pending.Enqueue(new(kind, time, data, tracked));

        // The first byte of a detail record is its record kind.
        if (kind == FileKind.Detail
         && data[0] is (byte)ArchiveRecordKind.First or (byte)ArchiveRecordKind.Control)
            lastQueuedFull = time;

        // Past the limit the oldest records go, and the gap marker says so
        // (ТЗ 9.16).  Only the kind that was actually dropped asks for it:
        // a parameter summary going past the limit has nothing in the detail
        // to lose.
        while (pending.TryPeek(out var old) && old.Time < time - PendingLimit)
        {
            pending.Dequeue();
            dropped++;
            // The dropped detail record may be the frame that later queued deltas depend on. If no
            // full record was queued at or after it, the next live record must be full and the
            // codec must start over.
            if (old.Kind == FileKind.Detail)
            {
                detailGap = true;
                // lastQueuedFull <= old.Time means the newest queued full record is this one or an
                // older one, so nothing still queued re-establishes a reference.
                if (lastQueuedFull <= old.Time)
                {
                    forceNext = true;
                    codec.Reset();
                }
            }
            else if (old.Kind == FileKind.Summary)
            {
                summaryGap = true;
                parameters?.Gap();
            }
        }
    }

    /// <summary>
    /// After dropped records, writes the gap note before the first record
    /// that can be read again (ТЗ 9.16); returns false for deltas that lost
    /// their reference frame.
    /// </summary>
    private bool AfterGap(Pending item)
    {
        // The gap note and the skipping of deltas apply only to the kind that actually lost
        // records.
        if (item.Kind == FileKind.Detail && detailGap)
        {
            var kind = (ArchiveRecordKind)item.Data[0];

            // Deltas depend on a frame that may have been dropped; skip them
            // until a full record comes.
            if (kind is ArchiveRecordKind.Change or ArchiveRecordKind.FastBefore or ArchiveRecordKind.Fast)
                return false;

            // The first full record after the gap gets the note before it.
            if (kind is ArchiveRecordKind.First or ArchiveRecordKind.Control)
            {
                Append(FileKind.Detail, item.Time, ArchiveFormat.EncodeEvent(item.Time,
                    ArchiveEventKind.Note, "note",
                    "Нет данных: часть записей не сохранена — ошибка записи архива длилась дольше 10 минут."), null);
                detailGap = false;
            }
        }
        else if (item.Kind == FileKind.Summary && summaryGap)
        {
            Append(FileKind.Summary, item.Time, ArchiveFormat.EncodeEvent(item.Time,
                ArchiveEventKind.Note, "note",
                "Нет данных: часть записей не сохранена — ошибка записи архива длилась дольше 10 минут."), null);
            summaryGap = false;
        }
        return true;
    }

    private void Retry()
    {
        var written = 0;
        try
        {
            while (pending.TryPeek(out var item))
            {
                // The item is dequeued only after its Append, so if Append throws it stays at the
                // head for the next retry.
                if (AfterGap(item)) { Append(item.Kind, item.Time, item.Data, item.Event); written++; }
                else dropped++;
                pending.Dequeue();
            }

            // Make the replayed records durable before they leave the
            // unflushed list (ТЗ 13.3).
            detail?.Flush(toDisk: true);
            summary?.Flush(toDisk: true);
            trend?.Flush(toDisk: true);
            unflushed.Clear();

            sink.WriteRecovered(this, written, dropped);
            // The count covers both records dropped by age and deltas skipped after a gap, and is
            // reported once.
            dropped = 0;
            FinalizeAbandoned();
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // nextRetry was already moved on by Tick, so a failed retry just waits for the next
            // interval without reporting again.
            Abandon();
            RequeueUnflushed();
        }
    }

    // ------------------------------------------------------------------
    // Trend
    // ------------------------------------------------------------------

    private void Accumulate(DateTimeOffset time, double?[] values)
    {
        var second = time.UtcTicks / TimeSpan.TicksPerSecond;
        if (second != trendSecond)
        {
            EmitTrend();
            trendSecond = second;
            Array.Fill(min, double.PositiveInfinity);
            Array.Fill(max, double.NegativeInfinity);
            Array.Clear(sum);
            Array.Clear(counts);
        }

        trendSamples++;
        // Extra values beyond the channel count are ignored. Channels without a value stay
        // undefined.
        for (var i = 0; i < Math.Min(values.Length, counts.Length); i++)
        {
            // Null, NaN and infinite values are left out of min, max and average.
            if (values[i] is not { } value || !double.IsFinite(value)) continue;
            if (value < min[i]) min[i] = value;
            if (value > max[i]) max[i] = value;
            sum[i] += value;
            counts[i]++;
        }
    }

    private void EmitTrend()
    {
        if (trendSamples == 0) return;

        var count = counts.Length;
        var mins = new double[count];
        var avgs = new double[count];
        var maxs = new double[count];

        for (var i = 0; i < count; i++)
        {
            var defined = counts[i] > 0;
            // A channel with no finite value in the second is written as NaN.
            mins[i] = defined ? min[i] : double.NaN;
            maxs[i] = defined ? max[i] : double.NaN;
            avgs[i] = defined ? sum[i] / counts[i] : double.NaN;
        }

        // The trend record is stamped at the start of its UTC second.
        var time = new DateTimeOffset(trendSecond * TimeSpan.TicksPerSecond, TimeSpan.Zero);
        var samples = trendSamples;
        // This must run before the next Accumulate refills min, max, sum and counts, because the
        // minute reads them.
        AccumulateMinute(samples);

        trendSamples = 0;
        Write(FileKind.Trend, time, ArchiveFormat.EncodeTrend(time, samples, mins, avgs, maxs));
        sink.TrendEmitted(this, time, samples, mins, avgs, maxs);
    }

    /// <summary>
    /// Folds the second that has just closed into the minute being built.
    /// Called once per second from <see cref="EmitTrend"/>, so the minute
    /// agrees with the seconds it was built from.
    /// </summary>
    private void AccumulateMinute(int samples)
    {
        // For example, second 125 falls in minute 2.
        var current = trendSecond / 60;
        if (current != minute)
        {
            EmitMinute();
            minute = current;
            Array.Fill(minuteMin, double.PositiveInfinity);
            Array.Fill(minuteMax, double.NegativeInfinity);
            Array.Clear(minuteSum);
            Array.Clear(minuteCounts);
        }

        minuteSeconds++;
        minuteSamples += samples;
        for (var i = 0; i < counts.Length; i++)
        {
            if (counts[i] == 0) continue;
            if (min[i] < minuteMin[i]) minuteMin[i] = min[i];
            if (max[i] > minuteMax[i]) minuteMax[i] = max[i];
            minuteSum[i] += sum[i];
            minuteCounts[i] += counts[i];
        }
    }

    private void EmitMinute()
    {
        if (minuteSeconds == 0) return;

        var count = minuteCounts.Length;
        var mins = new double[count];
        var avgs = new double[count];
        var maxs = new double[count];
        for (var i = 0; i < count; i++)
        {
            var defined = minuteCounts[i] > 0;
            mins[i] = defined ? minuteMin[i] : double.NaN;
            maxs[i] = defined ? minuteMax[i] : double.NaN;
            avgs[i] = defined ? minuteSum[i] / minuteCounts[i] : double.NaN;
        }

        // The minute record is stamped at the start of its UTC minute and written to the summary,
        // not the trend.
        var time = new DateTimeOffset(minute * TimeSpan.TicksPerMinute, TimeSpan.Zero);
        var seconds = minuteSeconds;
        var samples = minuteSamples;
        minuteSeconds = 0;
        minuteSamples = 0;

        Write(FileKind.Summary, time, ArchiveFormat.EncodeMinute(time, seconds, samples, mins, avgs, maxs));
    }
}
