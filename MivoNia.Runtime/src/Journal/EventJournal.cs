/*
 * Keeps a bounded in-memory journal whose entries get increasing ids, and mirrors each entry to a
 * logger. Add assigns the id and timestamp under the lock and trims the oldest entries past
 * capacity. It then logs and notifies Added subscribers outside the lock. GetSince and Recent
 * return copies taken under the same lock, so callers can poll using the last id they saw.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace MivoNia.Runtime.Journal;

public sealed class EventJournal
{
    public const string OperatorCategory = "MivoNia.OperatorActions";

    private readonly int capacity;
    private readonly ILogger logger;
    private readonly ILogger operatorLogger;
    private readonly TimeProvider clock;
    private readonly LinkedList<JournalEntry> entries = new();
    private readonly object sync = new();
    private long lastId;

    public EventJournal(ILoggerFactory? loggerFactory = null, int capacity = 1000, TimeProvider? clock = null)
    {
        // Capacity never drops below 10, so passing 3 gives 10.
        this.capacity = Math.Max(10, capacity);
        this.clock = clock ?? TimeProvider.System;
        loggerFactory ??= NullLoggerFactory.Instance;
        logger = loggerFactory.CreateLogger("MivoNia.Events");
        operatorLogger = loggerFactory.CreateLogger(OperatorCategory);
    }

    public event Action<JournalEntry>? Added;

    public TimeProvider Clock => clock;

    /// <summary>
    /// Interlocked.Read gives an untorn 64-bit read without taking the lock.
    /// </summary>
    public long LastId => Interlocked.Read(ref lastId);

    public JournalEntry Add(
        JournalLevel level,
        string source,
        string text,
        string? target = null,
        TimeSpan? fastRecording = null,
        IReadOnlyDictionary<string, string>? fields = null)
    {
        JournalEntry entry;
        lock (sync)
        {
            lastId++;
            // Only Action entries carry the workstation subject; every other level gets null.
            entry = new JournalEntry(
                lastId,
                clock.GetLocalNow(),
                level,
                source,
                text,
                target,
                fastRecording,
                level == JournalLevel.Action ? MivoNia.Core.Site.Workstation.Subject : null,
                fields);
            entries.AddLast(entry);
            // Once full, each add drops the oldest entry, so the ids kept stay ascending but may
            // start above 1.
            while (entries.Count > capacity)
            {
                entries.RemoveFirst();
            }
        }

        if (level == JournalLevel.Action)
        {
            operatorLogger.LogInformation("{Subject} · {Source}: {Text}",
                entry.Subject, source, text);
        }
        else if (level is JournalLevel.Warning or JournalLevel.Alarm)
        {
            logger.LogWarning("{Source}: {Text}", source, text);
        }
        else
        {
            logger.LogInformation("{Source}: {Text}", source, text);
        }
        // Copying the delegate first stops a concurrent unsubscribe from nulling it between the
        // check and the call.
        var handlers = Added;
        if (handlers is not null)
        {
            // Calling handlers one by one means a throwing subscriber is logged and the rest still
            // run.
            foreach (var handler in handlers.GetInvocationList().Cast<Action<JournalEntry>>())
            {
                try
                {
                    handler(entry);
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "Ошибка обработчика записи журнала");
                }
            }
        }
        return entry;
    }

    public IReadOnlyList<JournalEntry> GetSince(long id)
    {
        lock (sync)
        {
            // Entries already trimmed are gone, so a reader whose id fell far behind gets only
            // what remains.
            return [.. entries.Where(entry => entry.Id > id)];
        }
    }

    public IReadOnlyList<JournalEntry> Recent(int count)
    {
        lock (sync)
        {
            // With 1000 entries and count 50 this skips 950; a count of zero or less returns an
            // empty list.
            return [.. entries.Skip(Math.Max(0, entries.Count - count))];
        }
    }
}
