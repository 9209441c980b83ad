using MivoNia.Core.Archive;

namespace MivoNia.Tests.Archive;

/// <summary>
/// Archive files written through ArchiveFileWriter and the codec, then read back by the readers.
/// </summary>
public sealed class ArchiveCodecTests : IDisposable
{
    private const string Device = "device:123";
    private const string Group = "group:g1";
    private static readonly DateTimeOffset T0 = new(2026, 3, 5, 10, 0, 0, TimeSpan.Zero);
    private readonly string root = Directory.CreateTempSubdirectory("mivo-archive-").FullName;

    public void Dispose() => Directory.Delete(root, true);

    private string DeviceArea => ArchiveAreas.ModuleRoot(root, "123");

    private static DateTimeOffset At(double seconds) => T0.AddSeconds(seconds);

    /// <summary>
    /// Each channel key is also its name; the third field is left empty.
    /// </summary>
    private static ArchiveHeader Header(ArchiveStreamKind kind, string streamId, params string[] channels) => new()
    {
        Kind = kind, StreamId = streamId, Title = "Модуль",
        Channels = [.. channels.Select(key => new ArchiveChannel(key, key, ""))],
    };

    /// <summary>
    /// The time suffix 100000 matches T0's time of day, 10:00:00. The file goes in T0's day folder.
    /// </summary>
    private static ArchiveFileWriter Create(string area, string kind, ArchiveHeader header) =>
        ArchiveFileWriter.Create(Path.Combine(ArchiveFormat.DayFolder(area, T0), $"m.{kind}.100000"),
            header.ForFile(T0, TimeZoneInfo.Utc));

    /// <summary>
    /// Returns the finished path that Complete gives, so tests can reopen the file.
    /// </summary>
    private static string Write(string area, string kind, ArchiveHeader header, params byte[][] records)
    {
        using var writer = Create(area, kind, header);
        foreach (var record in records) writer.Append(record);
        return writer.Complete();
    }

    [Fact]
    public void DeviceDetailStateIsRebuiltFromFullAndRunRecords()
    {
        var header = Header(ArchiveStreamKind.DeviceDetail, Device);
        // Blocks (0,4) and (10,2) cover registers 0–3 and 10–11. These are exactly the non-zero
        // words below, so a full record carries every value.
        header.RegisterCount = 12;
        header.Blocks = [new(0, 4), new(10, 2)];
        ushort[] words = [1, 2, 3, 4, 0, 0, 0, 0, 0, 0, 11, 12];
        ushort[] later = [1, 2, 30, 4, 0, 0, 0, 0, 0, 0, 11, 120];
        // The first run comes before any full record. The last run lists only the changed words:
        // index 2 (3 to 30) and index 11 (12 to 120).
        Write(DeviceArea, "detail", header,
            ArchiveFormat.EncodeDeviceRuns(ArchiveRecordKind.Change, At(0), TimeSpan.Zero, words, [(2, 1)]),
            ArchiveFormat.EncodeDeviceFull(ArchiveRecordKind.First, At(1), TimeSpan.FromTicks(123456), words, header.Blocks),
            ArchiveFormat.EncodeEvent(At(2), ArchiveEventKind.ConnectionLost, "link:123", "нет связи"),
            ArchiveFormat.EncodeDeviceRuns(ArchiveRecordKind.Change, At(3), TimeSpan.Zero, later, [(2, 1), (11, 1)]));

        var items = ArchiveStateReader.Read(root, Device, At(0), At(10), TimeSpan.Zero).ToList();

        // A run before any full record has no known state to apply to.
        Assert.Equal(new[] { false, true, true, true }, items.Select(item => item.Known));
        Assert.Null(items[0].Map);
        Assert.Equal(words, items[1].Map);
        // 123456 ticks at 10,000 ticks a millisecond is 12.3456 ms.
        Assert.Equal(12.3456, items[1].Record.ReadDuration.TotalMilliseconds, 6);
        // A lost connection is read as a gap in the detail stream.
        Assert.True(items[2].Record.IsEvent && ArchiveDetailReader.IsGap(items[2].Record));
        Assert.Equal((ArchiveEventKind.ConnectionLost, "link:123", "нет связи"), items[2].Record.Event());
        Assert.Equal(later, items[3].Map);
        Assert.False(items[3].Record.IsFullDevice);
    }

    [Fact]
    public void TrendSummaryAndEventsReadBack()
    {
        Write(DeviceArea, "trend", Header(ArchiveStreamKind.DeviceTrend, Device, "p", "u"),
            ArchiveFormat.EncodeTrend(At(0), 2, [1, 10], [2, 20], [3, 30]),
            ArchiveFormat.EncodeTrend(At(1), 1, [4, 40], [5, 50], [6, 60]));
        var summary = Header(ArchiveStreamKind.DeviceSummary, Device, "p", "u");
        summary.Parameters = [new("mode", "Режим", "", ""), new("limit", "Предел", "", "")];
        var fields = new Dictionary<string, string> { [ArchiveEventFields.Code] = "7" };
        Write(DeviceArea, "summary", summary,
            ArchiveFormat.EncodeParameters(At(0), [(0, 5), (1, 7)]),
            ArchiveFormat.EncodeEvent(At(20), ArchiveEventKind.AlarmRaised, "alarm:7", "Авария 7", fields),
            ArchiveFormat.EncodeParameters(At(30), [(1, 8)]),
            ArchiveFormat.EncodeMinute(At(0), 60, 120, [1, 10], [2, 20], [3, 30]));

        var trend = ArchiveTrendReader.Read(root, Device, ["u"], At(0), At(2));
        var minutes = ArchiveSummaryReader.Minutes(root, Device, ["u", "p"], At(0), At(60));
        var parameters = ArchiveSummaryReader.Parameters(root, Device, ["limit"], At(10), At(600));
        // The event reader takes no stream id. It finds the alarm by scanning the whole root and
        // takes its title from the summary header.
        var events = ArchiveEventReader.Read(root, At(0), At(60));

        // Each of the three arrays holds one value per channel in header order (p, u). So "u" gets
        // the second element of each: 10, 20, 30.
        Assert.Equal(new TrendPoint[] { new(At(0), 10, 20, 30), new(At(1), 40, 50, 60) }, trend["u"]);
        Assert.Equal(new TrendPoint[] { new(At(0), 10, 20, 30) }, minutes["u"]);
        Assert.Equal(new TrendPoint[] { new(At(0), 1, 2, 3) }, minutes["p"]);
        // The value in force at from, the change, and the end of the minute that covers it.
        Assert.Equal(new ParameterPoint[] { new(At(10), 7), new(At(30), 8), new(At(60), 8) }, parameters["limit"]);
        var alarm = Assert.Single(events);
        Assert.Equal((ArchiveEventKind.AlarmRaised, "alarm:7", "Авария 7", "7", "Модуль"),
            (alarm.Reason, alarm.Key, alarm.Text, alarm.Field(ArchiveEventFields.Code), alarm.StreamTitle));
    }

    [Fact]
    public void GroupDetailSeriesEndsAtGap()
    {
        var header = Header(ArchiveStreamKind.GroupDetail, Group, "installed", "available");
        // The stop note at 10 s is a gap. The null at 20 s gives "installed" no point, so that
        // series ends at the gap.
        Write(ArchiveAreas.ObjectRoot(root), "detail", header,
            ArchiveFormat.EncodeGroupFull(ArchiveRecordKind.First, At(0), [1.5, 2]),
            ArchiveFormat.EncodeGroupRuns(ArchiveRecordKind.Change, At(5), [1.5, 3], [(1, 1)]),
            ArchiveFormat.EncodeEvent(At(10), ArchiveEventKind.Note, "note", ModuleEventTexts.Stopped),
            ArchiveFormat.EncodeGroupFull(ArchiveRecordKind.First, At(20), [null, 4]));

        var series = ArchiveDetailSeries.Read(root, Group, ["installed", "available"], At(0), At(60));

        Assert.Equal(new[] { (At(0), 1.5f), (At(10), float.NaN) }, series["installed"].Select(point => (point.Time, point.Avg)));
        // After the gap the last value is not held: the file is complete and nothing follows.
        Assert.Equal(new[] { (At(0), 2f), (At(5), 3f), (At(10), float.NaN), (At(20), 4f) },
            series["available"].Select(point => (point.Time, point.Avg)));
    }

    [Fact]
    public void RecoveryKeepsWholeRecordsAndSetsAsideBadHeaders()
    {
        // Disposed without Complete, this file stays unfinished, which is what recovery looks for.
        var writer = Create(DeviceArea, "summary", Header(ArchiveStreamKind.DeviceSummary, Device));
        writer.Append(ArchiveFormat.EncodeEvent(At(1), ArchiveEventKind.Note, "note", "один"));
        writer.Append(ArchiveFormat.EncodeEvent(At(2), ArchiveEventKind.Note, "note", "два"));
        writer.Dispose();
        // A record torn by the stop: a length and half a payload.
        using (var tail = new FileStream(writer.Path, FileMode.Append)) tail.Write([40, 0, 0, 0, 30, 1, 2]);
        var broken = Path.Combine(root, "x.detail.100000.writing");
        // Thirteen bytes with no valid header cannot be recovered, so the file is set aside as
        // damaged.
        File.WriteAllBytes(broken, [1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13]);

        // Ordering by Damaged puts the recovered file first and the damaged one second.
        var recovered = ArchiveRecovery.FinalizeIncomplete(root).OrderBy(file => file.Damaged).ToList();

        Assert.Equal(2, recovered.Count);
        // The seven torn bytes appended above are exactly what gets dropped.
        Assert.Equal((7L, false), (recovered[0].DroppedBytes, recovered[0].Damaged));
        Assert.EndsWith(".archive", recovered[0].Path);
        Assert.True(recovered[1].Damaged && recovered[1].Path.EndsWith(".damaged"));
        using var reader = ArchiveFileReader.Open(recovered[0].Path);
        Assert.Equal(new[] { "один", "два" }, reader.ReadRecords().Select(record => record.Event().Text));
    }

    [Fact]
    public void FieldsEventCarriesWordsOfItsRanges()
    {
        // Only indices 1, 2 and 5 are covered by the ranges. The rest are zero, so mapping six
        // words back gives the same array.
        ushort[] words = [0, 0xBEEF, 2, 0, 0, 0xFFFF];
        var data = ArchiveFormat.EncodeEvent(At(0), ArchiveEventKind.FieldsChanged, "fields:1", "",
            FieldEvents.Encode(words, [(1, 2), (5, 1)], FieldMarks.First));

        // The first byte of an encoded record is its record kind.
        var (reason, _, _, fields) = ArchiveRecord.ParseEvent((ArchiveRecordKind)data[0], data);

        Assert.Equal(ArchiveEventKind.FieldsChanged, reason);
        Assert.Equal(FieldMarks.First, fields["mark"]);
        Assert.Equal(words, FieldEvents.Map(6, fields));
    }

    [Fact]
    public void RunsJoinWhereTheGapCostsNoMoreThanARunHeader()
    {
        var fields = new GroupFields([.. Enumerable.Range(0, 8).Select(index => new ArchiveChannel($"c{index}", "", ""))], null);

        // Two bytes a value bridge a gap of two; four bytes a value only a gap of one.
        Assert.Equal(new[] { (0, 4), (7, 1) }, fields.Runs([0, 3, 7], bytesPerValue: 2));
        // With 4 bytes a value, even a two-value gap costs 8 bytes, so every index stays its own
        // run.
        Assert.Equal(new[] { (0, 1), (3, 1), (6, 1) }, fields.Runs([0, 3, 6], bytesPerValue: 4));
    }
}
