using MivoNia.Core.Archive;
using MivoNia.Core.Site;
using MivoNia.Presentation.Archive;

namespace MivoNia.Tests.Presentation;

/// <summary>
/// Search and CSV export over a group archive written through ArchiveFileWriter and the codec:
/// P is 50 kW, 150 kW from 10:01:20 to 10:01:50 and for a spike of 5 s at 10:03:20.
/// </summary>
public sealed class ArchivePresentationTests : IDisposable
{
    private const string Group = "group:g1";
    private const string Key = "measure:p";
    private static readonly TimeZoneInfo Zone = TimeZoneInfo.Local;
    /// <summary>Wall time of the device; the export writes local times, as the App does.</summary>
    private static readonly DateTime L0 = new(2026, 3, 5, 10, 0, 0);
    /// <summary>
    /// The device's wall time as a moment in the local zone, so the export's local times read back
    /// as L0.
    /// </summary>
    private static readonly DateTimeOffset T0 = ArchiveTime.Moment(L0, Zone);
    /// <summary>
    /// Above 100 kW on any phase, lasting at least 10 s.
    /// </summary>
    private static readonly (TriggerCondition, TriggerPhases, double, double, TimeSpan) Above100 =
        (TriggerCondition.Above, TriggerPhases.Any, 100, 100, TimeSpan.FromSeconds(10));
    private readonly string root = Directory.CreateTempSubdirectory("mivo-presentation-").FullName;

    public ArchivePresentationTests()
    {
        string area = ArchiveAreas.ObjectRoot(root);
        // P changes to 150 kW at 80 s, back to 50 at 110 s, to 150 at 200 s and to 50 at 205 s: a
        // 30 s run and a 5 s spike.
        Write(area, "detail", ArchiveStreamKind.GroupDetail,
            Full(0, 50), Full(80, 150), Full(110, 50), Full(200, 150), Full(205, 50), Full(260, 50));
        // The CSV reads each minute back as average, minimum and maximum; for 10:01 that is 75, 50
        // and 150.
        Write(area, "summary", ArchiveStreamKind.GroupSummary,
            ArchiveFormat.EncodeMinute(At(0), 60, 60, [50], [50], [50]),
            ArchiveFormat.EncodeEvent(At(80), ArchiveEventKind.AlarmRaised, "alarm:1", "Перегрузка; P > 100 кВт"),
            ArchiveFormat.EncodeMinute(At(60), 60, 60, [50], [75], [150]),
            ArchiveFormat.EncodeEvent(At(150), ArchiveEventKind.Note, "note", "Нет данных: запись прервана"),
            ArchiveFormat.EncodeMinute(At(120), 60, 60, [50], [50], [50]),
            ArchiveFormat.EncodeMinute(At(180), 60, 60, [50], [58], [150]));

        static byte[] Full(double seconds, double kw) => ArchiveFormat.EncodeGroupFull(ArchiveRecordKind.First, At(seconds), [kw]);
    }

    public void Dispose() => Directory.Delete(root, true);

    private static DateTimeOffset At(double seconds) => T0.AddSeconds(seconds);

    private static void Write(string area, string kind, ArchiveStreamKind stream, params byte[][] records)
    {
        var header = new ArchiveHeader
        {
            Kind = stream, StreamId = Group, Title = "Группа 1", Channels = [new ArchiveChannel(Key, "P", "кВт")],
        };
        // One file per stream kind in the day folder of T0.
        using var writer = ArchiveFileWriter.Create(Path.Combine(ArchiveFormat.DayFolder(area, T0), $"g.{kind}.100000"),
            header.ForFile(T0, Zone));
        foreach (var record in records) writer.Append(record);
        writer.Complete();
    }

    private (List<ArchiveSearchResult> Found, bool Clipped) Scan(DateTime from) => ArchiveSearch.Scan(
        ArchiveFiles.Folder(root), Group, [Key], from, L0.AddMinutes(5), Above100, "кВт", Zone, T0.AddDays(1),
        CancellationToken.None);

    [Fact]
    public void ScanFindsTheCrossingToTheSecond()
    {
        var (found, clipped) = Scan(L0);

        // The spike is shorter than the 10 s minimum.
        Assert.False(clipped);
        var result = Assert.Single(found);
        // 80 s to 110 s is the 30 s shown in DurationText.
        Assert.Equal((L0.AddSeconds(80), L0.AddSeconds(110)), (result.Start, result.End));
        Assert.Equal(("30 с", "150 кВт"), (result.DurationText, result.ValueText));
    }

    [Fact]
    public void ARunShorterThanTheMinimumIsKeptOnlyWhereTheWindowCutsIt()
    {
        // Five seconds of the 10:01:20 run lie in the window; it began earlier, so it stays.
        var result = Assert.Single(Scan(L0.AddSeconds(105)).Found);

        // The window starting at 105 s cuts the run down to its last 5 s.
        Assert.Equal((L0.AddSeconds(105), L0.AddSeconds(110)), (result.Start, result.End));
        Assert.Equal("5 с, началось раньше (длительность не подтверждена)", result.DurationText);
    }

    [Fact]
    public void CustomerCsvHasPreambleStatisticsColumnsAndQuotedEvents()
    {
        var values = new StringWriter();
        var events = new StringWriter();

        // Three one-minute rows from 10:00 to 10:03.
        int rows = ArchiveExport.WriteValues(values, root, [(Group, Key, "Группа 1 · P, кВт")], L0, L0.AddMinutes(3),
            TimeSpan.FromMinutes(1), CancellationToken.None, ["Объект;Стенд"], [1]);
        int written = ArchiveExport.WriteEvents(events, root, L0, L0.AddMinutes(3), CancellationToken.None);

        // The count covers data rows only, not the preamble or header lines.
        Assert.Equal(3, rows);
        Assert.Equal(
        [
            "Объект;Стенд",
            "Дата;Время;Группа 1 · P, кВт · среднее;Группа 1 · P, кВт · минимум;Группа 1 · P, кВт · максимум",
            "05.03.2026;10:00:00;50,0;50,0;50,0",
            "05.03.2026;10:01:00;75,0;50,0;150,0",
            "05.03.2026;10:02:00;50,0;50,0;50,0",
        ], Lines(values));
        Assert.Equal(2, written);
        // The alarm text holds the ';' separator, so it is written quoted.
        Assert.Equal(
        [
            "Дата;Время;Источник;Событие;Текст",
            "05.03.2026;10:01:20;Группа 1;Авария;\"Перегрузка; P > 100 кВт\"",
            // A note names its stream, so a gap in a multi-group file says whose it is.
            "05.03.2026;10:02:30;Группа 1;Отметка;Группа 1: Нет данных: запись прервана",
        ], Lines(events));
    }

    private static string[] Lines(StringWriter writer) =>
        writer.ToString().Split(writer.NewLine, StringSplitOptions.RemoveEmptyEntries);
}
