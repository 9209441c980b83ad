using MivoNia.Core.Archive;

namespace MivoNia.Presentation.Archive;

/// <summary>
/// Разбор журнала событий в отметки ленты. Интервалы:
/// заход в отказ … снятие, пропажа … восстановление, недоступность … восстановление.
/// Что длилось до сих пор, рисуется тем же интервалом до правого края.
/// </summary>
public static class ArchiveTimeline
{
    /// <summary>Лента нарушения датчиков — по одному сигналу в строке.</summary>
    public const int AlarmsLane = 0;
    /// <summary>Лента действий внешнего входа.</summary>
    public const int TriggersLane = 1;
    /// <summary>Лента хода сценария.</summary>
    public const int StepsLane = 2;
    /// <summary>Связь и прочие внутренние события программы — своя строка.</summary>
    public const int LinkLane = 3;
    /// <summary>Действия оператора.</summary>
    public const int OperatorLane = 4;
    /// <summary>Что искали и что нашли.</summary>
    public const int FoundLane = 5;
    /// <summary>Команды внешней системы.</summary>
    public const int CommandsLane = 6;

    /// <summary>
    /// Kinds not listed here, including ConnectionLost, MeterStale and Note, fall to
    /// LinkLane. FoundLane is never returned by this method.
    /// </summary>
    public static int LaneOf(ArchiveEventKind reason) => reason switch
    {
        ArchiveEventKind.AlarmRaised or ArchiveEventKind.AlarmCleared => AlarmsLane,
        ArchiveEventKind.TriggerRaised or ArchiveEventKind.TriggerCleared => TriggersLane,
        ArchiveEventKind.StepsChanged => StepsLane,
        ArchiveEventKind.OperatorAction => OperatorLane,
        // Будущие команды внешней системы — своя полоса, а не действия программы.
        ArchiveEventKind.Command => CommandsLane,
        // Связь, рабочие места и прочие внутренние события программы.
        _ => LinkLane,
    };

    /// <summary>
    /// Startup records use this instead of LaneOf, which would put them on LinkLane, so that a
    /// later AlarmCleared or TriggerCleared finds the same (lane, key) entry.
    /// </summary>
    public static int LaneOfKey(string key) => key.StartsWith("alarm:", StringComparison.Ordinal)
        ? AlarmsLane : key.StartsWith("trigger:", StringComparison.Ordinal) ? TriggersLane : LinkLane;

    /// <summary>
    /// События с любой отметкой времени. <paramref name="from"/> при разборе нужен только тем
    /// интервалам, что открылись ранее и «уже в окне».
    /// </summary>
    public static List<(ArchiveEventRecord Event, ArchiveMark Mark)> Build(
        IReadOnlyList<ArchiveEventRecord> events, DateTimeOffset from, DateTimeOffset to)
    {
        var marks = new List<(ArchiveEventRecord Event, ArchiveMark Mark)>();
        // There is at most one open interval per lane and key. OpenAtFrom marks entries whose
        // start is drawn at from.
        var opened = new Dictionary<(int Lane, string Key), (ArchiveEventRecord Event, bool OpenAtFrom)>();

        // Pairing follows list order, so a clear pairs only with a raise that comes before it in
        // the list.
        foreach (var record in events)
        {
            var time = record.Time;
            // The stream-title prefix applies only to marks made from this record. Closed
            // intervals take their text from the raise record's Text.
            var text = record.Reason == ArchiveEventKind.Note ? record.StreamTitle + ": " + record.Text : record.Text;
            switch (record.Reason)
            {
                case ArchiveEventKind.AlarmRaised or ArchiveEventKind.ConnectionLost:
                case ArchiveEventKind.TriggerRaised or ArchiveEventKind.MeterStale:
                {
                    var lane = LaneOf(record.Reason);
                    // The lane is part of the key, so equal keys on different lanes stay separate
                    // intervals.
                    var key = (lane, KeyOf(record));
                    // A repeated raise with no clear between closes the earlier interval at the
                    // new raise time, so the two do not overlap.
                    if (opened.Remove(key, out var raised))
                    {
                        marks.Add((raised.Event, Interval(lane, raised, time, openEnd: false, from)));
                    }

                    opened[key] = (record, false);
                    break;
                }

                // TryAdd keeps an interval already open for this key, and the startup state then
                // adds nothing.
                case ArchiveEventKind.Active:
                    // Состояние на момент запуска — открытый интервал до правого края.
                    opened.TryAdd((LaneOfKey(record.Key), KeyOf(record)), (record, true));
                    break;

                case ArchiveEventKind.AlarmCleared or ArchiveEventKind.ConnectionRestored:
                case ArchiveEventKind.TriggerCleared or ArchiveEventKind.MeterRefreshed:
                {
                    var lane = LaneOf(record.Reason);
                    var key = (lane, KeyOf(record));
                    if (opened.Remove(key, out var raised))
                    {
                        // Текст окончания добавляется к тексту возникновения, чтобы облачко ленты
                        // рассказывало всю историю сразу: что именно длилось и чем кончилось.
                        var tail = Tail(record);
                        marks.Add((raised.Event, new ArchiveMark(lane, Start(raised, from), time, raised.Event.Text + " " + tail, raised.OpenAtFrom)));
                    }
                    else
                    {
                        // With no open raise, a restore becomes a point event, while AlarmCleared
                        // or TriggerCleared becomes an interval from the range start.
                        var stillGone = record.Reason is ArchiveEventKind.ConnectionRestored or ArchiveEventKind.MeterRefreshed;
                        marks.Add((record, stillGone
                            ? new ArchiveMark(lane, time, null, text)
                            // Окончание без возникновения — интервал с открытым началом до него.
                            : new ArchiveMark(lane, from, time, text, OpenStart: true)));
                    }

                    break;
                }

                case ArchiveEventKind.Note:
                    // Запись или группа потока сменилась: всё, что ещё открыто в этом потоке,
                    // закрывается меткой времени этого события, иначе полоса не закроется никогда.
                    if (record.Text.StartsWith("Запись", StringComparison.Ordinal)
                        || record.Text.StartsWith("Группа изменена", StringComparison.Ordinal))
                    {
                        // ToArray collects the keys first, because removing from the dictionary
                        // while enumerating it would throw. StreamId is compared ignoring case.
                        foreach (var interrupted in opened
                                     .Where(pair => pair.Value.Event.StreamId.Equals(record.StreamId, StringComparison.OrdinalIgnoreCase))
                                     .Select(pair => pair.Key).ToArray())
                        {
                            var raised = opened[interrupted];
                            opened.Remove(interrupted);
                            marks.Add((raised.Event, new ArchiveMark(interrupted.Lane, Start(raised, from), time, raised.Event.Text + " → запись завершена", raised.OpenAtFrom)));
                        }

                        marks.Add((record, new ArchiveMark(LinkLane, time, null, text)));
                    }
                    else
                    {
                        marks.Add((record, new ArchiveMark(LaneOf(record.Reason), time, null, text)));
                    }

                    break;

                default:
                    marks.Add((record, new ArchiveMark(LaneOf(record.Reason), time, null, text)));
                    break;
            }
        }

        // Что не вернулось до конца диапазона, — открытый интервал до правого края.
        foreach (var ((lane, _), raised) in opened)
        {
            // These get OpenEnd, so RowText shows no duration for them.
            marks.Add((raised.Event, Interval(lane, raised, to, openEnd: true, from)));
        }

        // List.Sort is unstable, so marks with equal Start may come out in any order.
        marks.Sort((left, right) => left.Mark.Start.CompareTo(right.Mark.Start));
        return marks;

        // Без ключа событие опознаётся по своему потоку.
        string KeyOf(ArchiveEventRecord record) => record.Key.Length > 0 ? record.Key : record.StreamId;

        // Takes the text after the last " — " once trailing dots are trimmed, e.g. "A — B." gives
        // "→ B". With no separator it falls through to "→ снята".
        static string Tail(ArchiveEventRecord cleared) => cleared.Reason switch
        {
            // Снятие срабатывания дописывает то, что стоит после последнего « — ».
            ArchiveEventKind.TriggerCleared when cleared.Text.TrimEnd('.') is var restored
                && restored.LastIndexOf(" — ", StringComparison.Ordinal) is var at and >= 0
                => "→ " + restored[(at + 3)..],
            ArchiveEventKind.ConnectionRestored => "→ связь установлена",
            ArchiveEventKind.MeterRefreshed => "→ снова обновляются",
            _ => "→ снята",
        };
    }

    /// <summary>Текст строки отметки с длительностью интервала.</summary>
    public static string RowText(ArchiveMark mark)
        => mark.End is { } end && !mark.OpenEnd && !mark.OpenStart && mark.Lane != TriggersLane
            ? mark.Text + " (" + ArchiveSearch.Duration(end - mark.Start) + ")"
            : mark.Text;

    /// <summary>
    /// Начало интервала: для вошедшего в диапазон уже открытым — начало диапазона,
    /// иначе время возникновения.
    /// </summary>
    private static DateTimeOffset Start((ArchiveEventRecord Event, bool OpenAtFrom) raised, DateTimeOffset from)
        => raised.OpenAtFrom ? from : raised.Event.Time;

    /// <summary>
    /// Интервал от возникновения до <paramref name="end"/>; <see cref="ArchiveMark.OpenStart"/>
    /// ставится, когда возникновение случилось ещё до начала запроса.
    /// </summary>
    private static ArchiveMark Interval(int lane, (ArchiveEventRecord Event, bool OpenAtFrom) raised, DateTimeOffset end, bool openEnd, DateTimeOffset from)
        => new(lane, Start(raised, from), end, raised.Event.Text, raised.OpenAtFrom, openEnd);
}
