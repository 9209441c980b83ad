/*
 * Positional records holding a snapshot of an archive's status and an optional list of fast
 * windows.
 */
using System;
using System.Collections.Generic;

namespace MivoNia.Runtime.Archive;

/// <summary>
/// The last three members default to null, so callers may leave them out.
/// </summary>
public sealed record ArchiveStatus(
    ArchiveHealth Health,
    string Text,
    string Directory,
    long WrittenToday,
    long? FreeBytes,
    double? DaysLeft,
    DateTimeOffset? LastWrite,
    int PendingRecords,
    string Detail,
    IReadOnlyList<ArchiveFastWindow>? Fast = null,
    DateTimeOffset? Updated = null,
    TimeSpan? Lag = null);

/// <summary>
/// Each window names a source and reason, and ends at an offset-aware time.
/// </summary>
public sealed record ArchiveFastWindow(
    string Source,
    string Reason,
    DateTimeOffset Until);
