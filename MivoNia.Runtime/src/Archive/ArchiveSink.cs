/*
 * Declares the health states reported for the archive and the notice kinds it raises. It also
 * defines the callbacks through which the archive journal reports writes, failures, recoveries,
 * per-second min, average and max trend data, and chatter. The journal reads its settings, time
 * zone and clock from the same interface.
 */
using MivoNia.Core.Archive;

namespace MivoNia.Runtime.Archive;

public enum ArchiveHealth
{
    Idle,
    Writing,
    NoLink,
    Warning,
    Error
}

internal enum ArchiveNoticeKind
{
    WriteFailed,
    WriteRecovered,
    TriggerChatter,
    FieldChatter
}

/// <summary>То, что журнал архива должен знать о среде, в которой пишет, чтобы оставаться вне WPF.</summary>
internal interface IArchiveSink
{
    MivoNia.Core.Site.ArchiveSettings Settings { get; }
    TimeZoneInfo Zone { get; }
    TimeProvider Clock { get; }
    void Written(DateTimeOffset time, long bytes);
    void WriteFailed(ArchiveStream stream, Exception error);
    /// <summary>
    /// Recovery reports how many entries were flushed and how many were dropped.
    /// </summary>
    void WriteRecovered(ArchiveStream stream, int flushed, long dropped);
    void TrendEmitted(ArchiveStream stream, DateTimeOffset second, int samples,
        double[] min, double[] avg, double[] max);
    /// <summary>
    /// Chatter passes each affected field paired with a zone value.
    /// </summary>
    void Chatter(ArchiveStream stream, DateTimeOffset time, IReadOnlyList<(ArchiveField Field, double Zone)> fields);
}
