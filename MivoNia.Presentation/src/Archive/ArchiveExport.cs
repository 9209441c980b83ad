using System.Globalization;
using System.Text;
using MivoNia.Core;
using MivoNia.Core.Archive;
using MivoNia.Core.Registers;

namespace MivoNia.Presentation.Archive;

/// <summary>What an analytical report writes, apart from the screen that shows the same things.</summary>
public static class ArchiveExport
{
    /// <summary>Guard against exporting nothing but history until the process runs out of memory.</summary>
    public const long MaxRows = 1_000_000;

    /// <summary>
    /// Analytical report: for each stream a block of its records, events in text, readings in
    /// what they were when they came.
    /// </summary>
    /// <param name="parameters">Device for a device, measuring device for a group.</param>
    /// <returns>Rows written.</returns>
    public static long WriteRaw(TextWriter writer, string root, ArchiveStreamInfo stream, ArchiveParameter[] parameters,
        DateTime from, DateTime to, CancellationToken token, Action<DateTime>? progress = null)
        => WriteRaw(writer, ArchiveFiles.Folder(root), stream, parameters, from, to, TimeZoneInfo.Local, token, progress);

    /// <summary>
    /// Analytical report: for each stream a block of its records, events in text, readings in
    /// what they were when they came.
    /// </summary>
    public static long WriteRaw(TextWriter writer, ArchiveFiles files, ArchiveStreamInfo stream, ArchiveParameter[] parameters,
        DateTime from, DateTime to, TimeZoneInfo zone, CancellationToken token, Action<DateTime>? progress = null)
        => WriteRaw(writer, files, stream, parameters, [ (from, to) ], zone, token, progress);

    /// <summary>
    /// Analytical report for several periods, in the order of their start; empty periods are skipped.
    /// </summary>
    public static long WriteRaw(TextWriter writer, ArchiveFiles files, ArchiveStreamInfo stream, ArchiveParameter[] parameters,
        IReadOnlyList<(DateTime From, DateTime To)> parts, TimeZoneInfo zone, CancellationToken token,
        Action<DateTime>? progress = null)
    {
        // A device carries one extra column: how long reading its map took.
        bool device = !stream.IsGroup;
        // The column order here must match what Line writes: date, time, ms, kind, the optional
        // read time, then the parameters.
        StringBuilder line = new("Дата;Время;мс;Запись");
        if (device)
        {
            line.Append(";Чтение карты, мс");
        }
        foreach (ArchiveParameter parameter in parameters)
        {
            line.Append(';').Append(Csv(parameter.Display));
        }
        writer.WriteLine(line.ToString());

        // With header null, the first record always resolves the parameters against its own
        // header.
        ArchiveHeader? header = null;
        ByteOrder order = default;
        ArchiveParameter[] resolved = parameters;
        long rows = 0;
        // Periods of zero or negative length are dropped. The row count runs across all periods
        // and leaves out the column row.
        foreach ((DateTime from, DateTime to) in parts.Where(part => part.To > part.From).OrderBy(part => part.From))
        {
            DateTimeOffset origin = ArchiveTime.Moment(from, zone);
            string[]? leading = null;
            bool started = false;

            string[]? previous = null;
            // This runs once per period. It prints the starting state at from and sets previous,
            // so an identical first reading inside the period is not printed again.
            void Lead()
            {
                if (started)
                {
                    return;
                }
                started = true;
                if (leading == null)
                {
                    return;
                }
                // For a device, an empty read-duration cell keeps the parameter cells under their
                // headers. For a group, null leaves that column out.
                Line(from, "на начало интервала", device ? string.Empty : null, leading);
                previous = leading;
            }

            string[] Sample(ArchiveStateItem item) => [ ..resolved.Select(parameter
                => Csv(ArchiveDetailReader.Format(parameter, item.Map, item.Values, order, TextFormat.CsvCulture))) ];

            void Line(DateTime time, string kind, string? read, string[] cells)
            {
                line.Clear();
                // Milliseconds get a column of their own with three digits, so 7 ms is written as
                // 007.
                line.Append(time.ToString("dd.MM.yyyy", TextFormat.CsvCulture)).Append(';')
                    .Append(time.ToString("HH:mm:ss", TextFormat.CsvCulture)).Append(';')
                    .Append(time.Millisecond.ToString("000", TextFormat.CsvCulture)).Append(';')
                    .Append(Csv(kind));
                if (read != null)
                {
                    line.Append(';').Append(read);
                }
                foreach (string cell in cells)
                {
                    line.Append(';').Append(cell);
                }
                writer.WriteLine(line.ToString());
                rows++;
            }

            foreach (ArchiveStateItem item in ArchiveStateReader.Read(files, stream.StreamId,
                origin, ArchiveTime.Moment(to, zone), ArchiveStateReader.LookBack, token))
            {
                ArchiveRecord record = item.Record;
                // Captured only when the header changes, so a report with a million readings of
                // one layout views the header once and decodes every reading against the same map.
                if (!ReferenceEquals(item.Header, header))
                {
                    header = item.Header;
                    order = ArchiveDetailReader.ByteOrderOf(header);
                    resolved = Resolve(parameters, header);
                }
                // Progress is also reported for look-back records, which can fall before from.
                progress?.Invoke(ArchiveTime.Local(record.Time, zone));

                // Look-back records before the period only update leading. A gap among them means
                // no starting state is known.
                if (record.Time < origin)
                {
                    // Records before the interval only tell the state it starts with.
                    if (item.IsData)
                    {
                        leading = Sample(item);
                    }
                    else if (ArchiveDetailReader.IsGap(record))
                    {
                        leading = null;
                    }
                    continue;
                }

                // The starting state goes out before the first record of the period, whether that
                // record is data or an event.
                Lead();
                if (item.IsData)
                {
                    string[] cells = Sample(item);
                    // The state is printed once while it does not change.
                    if (previous == null || !cells.AsSpan().SequenceEqual(previous))
                    {
                        // Read duration is written with up to three decimals, so 12.3456 ms
                        // becomes 12.346.
                        Line(ArchiveTime.Local(record.Time, zone), ArchiveDetailReader.KindText(record.Kind), device ? record.ReadDuration.TotalMilliseconds.ToString("0.###", TextFormat.CsvCulture) : null, cells);
                        previous = cells;
                    }
                    continue;
                }

                // Events that are not gaps or link losses are left out of this report.
                string? gap = GapText(record);
                if (gap != null)
                {
                    // A gap fills every parameter cell, so the report shows the break across the
                    // full row.
                    Line(ArchiveTime.Local(record.Time, zone), gap, device ? string.Empty : null,
                        [.. Enumerable.Repeat("нет данных", resolved.Length)]);
                    // The first reading after a gap is printed even if it repeats the one before.
                    previous = null;
                }
            }

            // An interval without records of its own still gets the state it started with.
            Lead();
        }
        return rows;
    }

    /// <summary>Analytical report names, unique within the folder.</summary>
    public static string[] FileNames(IReadOnlyList<ArchiveStreamInfo> streams, DateTime from, DateTime to)
    {
        // What a stream is called does not have to be unique: streams with the same title
        // carry their id when they need to be told apart.
        string[] natural = [ ..streams.Select(stream => Tail(stream, string.Empty)) ];
        // Names are compared case-insensitively, the same way as used.
        HashSet<string> doubled = natural.GroupBy(name => name, StringComparer.OrdinalIgnoreCase)
            .Where(group => group.Count() > 1).Select(group => group.Key)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        HashSet<string> used = new(StringComparer.OrdinalIgnoreCase);
        string[] names = new string[streams.Count];
        for (int index = 0; index < streams.Count; index++)
        {
            // Every stream that shares a title gets its id, including the first one.
            string name = doubled.Contains(natural[index])
                ? Tail(streams[index], $" ({streams[index].StreamId})") : natural[index];
            // A name can still clash after the id is added, for example with the same id or with
            // another stream's tagged name. Then a counter from 2 is added: "(7)" becomes "(7,
            // 2)".
            for (int number = 2; !used.Add(name); number++)
            {
                name = Tail(streams[index], $" ({streams[index].StreamId}, {number})");
            }
            names[index] = name;
        }
        return names;

        // Invalid characters are replaced only after the suffix is added. The HH-mm time format
        // keeps colons out of the name.
        string Tail(ArchiveStreamInfo stream, string suffix)
            => SafeFileName($"{stream.Label}{suffix} — записи {from:yyyy-MM-dd HH-mm} — {to:yyyy-MM-dd HH-mm}.csv");
    }

    /// <summary>
    /// Report: average, minimum and maximum per bucket of the range for every column.
    /// Reads the archive and writes what it read, because a year of minutes is more text than
    /// any one place should hold at once.
    /// </summary>
    public static int WriteValues(TextWriter writer, string root,
        (string stream, string key, string title)[] columns, DateTime from, DateTime to, TimeSpan bucket,
        CancellationToken token, IReadOnlyList<string>? preamble = null, int[]? decimals = null,
        Action<DateTime>? progress = null)
    {
        // The preamble and column row are not included in the returned count.
        WriteValuesHeader(writer, columns, preamble);
        return WriteValueRows(writer, ArchiveFiles.Folder(root), columns, from, to, bucket, TimeZoneInfo.Local, token,
            decimals, progress);
    }

    /// <summary>File header of the values report: its preamble, then the column row.</summary>
    public static void WriteValuesHeader(TextWriter writer, (string stream, string key, string title)[] columns,
        IReadOnlyList<string>? preamble = null)
    {
        foreach (string text in preamble ?? [])
        {
            writer.WriteLine(text);
        }
        StringBuilder line = new("Дата;Время");
        foreach (var (_, _, title) in columns)
        {
            line.Append(';').Append(CsvText.StatisticsHeader(title));
        }
        writer.WriteLine(line.ToString());
    }

    /// <summary>
    /// The rows of the values report: one aggregation bucket per line, empty cells where
    /// the element had nothing. Day by day, so a month of minutes is here for the length of
    /// one day rather than of the month.
    /// </summary>
    public static int WriteValueRows(TextWriter writer, ArchiveFiles files,
        (string stream, string key, string title)[] columns, DateTime from, DateTime to, TimeSpan bucket,
        TimeZoneInfo zone, CancellationToken token, int[]? decimals = null, Action<DateTime>? progress = null)
    {
        CultureInfo culture = TextFormat.CsvCulture;
        int rows = 0;

        // Columns that read the same element are read in the same pass instead of each reading
        // the archive again.
        (string stream, (int column, string key)[] readings)[] groups = columns
            .Select((column, index) => (column, index)).GroupBy(item => item.column.stream)
            .Select(group => (group.Key, group.Select(item => (item.index, item.column.key)).ToArray()))
            .ToArray();

        // The first day starts at from and the last ends at to. For example, 10.03 15:00 to 12.03
        // 06:00 gives three days: 15:00–24:00, a full day, and 00:00–06:00.
        for (DateTime day = from.Date; day < to; day = day.AddDays(1))
        {
            DateTime dayFrom = day < from ? from : day;
            DateTime dayTo = day.AddDays(1) > to ? to : day.AddDays(1);
            // Keys are bucket starts in ticks, so the rows come out in time order whatever order
            // the groups were read in.
            SortedDictionary<long, Accumulator[]> table = new();

            // A row is created the first time it is touched. A bucket touched only by missing
            // values still prints, with empty cells.
            Accumulator[] Row(long slot) => table.TryGetValue(slot, out Accumulator[]? row)
                ? row : table[slot] = new Accumulator[columns.Length];

            // A reading holds until the next one: the time it held decides the buckets it
            // counts in and how much it weighs there.
            void Spread(DateTime start, DateTime end, float value, int column)
            {
                // This is the bucket start at or before the moment: with 10 s buckets, 12:00:07
                // falls in 12:00:00.
                long first = start.Ticks / bucket.Ticks * bucket.Ticks;
                if (end <= start)
                {
                    // The last point of a series has no successor and so no duration. It still
                    // sets the extremes, but its tiny weight hardly moves an average made from
                    // points that lasted.
                    Row(first)[column].Add(value, value, value, 1e-6);
                    return;
                }
                for (long slot = first; slot < end.Ticks; slot += bucket.Ticks)
                {
                    // The difference is in ticks and becomes seconds after dividing by 1e7. With a
                    // 10 s bucket, a reading from 12:00:07 to 12:00:23 weighs 3 s in 12:00:00, 10
                    // s in 12:00:10 and 3 s in 12:00:20.
                    long seconds = Math.Min(slot + bucket.Ticks, end.Ticks) - Math.Max(slot, start.Ticks);
                    Row(slot)[column].Add(value, value, value, seconds / 1e7);
                }
            }

            foreach (var group in groups)
            {
                string[] names = [.. group.readings.Select(item => item.key)];
                int[] slots = [.. group.readings.Select(item => item.column)];

                // A bucket of a minute or more is read off the summary: the minute's average,
                // minimum and maximum say all that a coarser bucket does, without decoding a
                // single record. Finer buckets read the records they have.
                if (bucket >= TimeSpan.FromMinutes(1))
                {
                    foreach (SummaryMinute minute in ArchiveSummaryReader.Scan(files, group.stream,
                        names, ArchiveTime.Moment(dayFrom, zone), ArchiveTime.Moment(dayTo, zone), token))
                    {
                        DateTime at = ArchiveTime.Local(minute.Time, zone);
                        progress?.Invoke(at);
                        // Each whole minute goes to the bucket its start falls in. With a 90 s
                        // bucket, the minute at 12:01 counts entirely in 12:00:00.
                        Accumulator[] row = Row(at.Ticks / bucket.Ticks * bucket.Ticks);
                        // A minute that reports zero seconds still weighs 1, so a bucket holding
                        // only such minutes never divides 0 by 0.
                        int seconds = Math.Max(1, minute.Seconds);
                        for (int s = 0; s < names.Length; s++)
                        {
                            // The summary arrays are read by position s, in the order of names.
                            row[slots[s]].Add(minute.Min[s], minute.Avg[s], minute.Max[s], seconds);
                        }
                    }
                    continue;
                }

                IReadOnlyDictionary<string, List<TrendPoint>> series = ArchiveDetailSeries.Read(files, group.stream,
                    names, ArchiveTime.Moment(dayFrom, zone), ArchiveTime.Moment(dayTo, zone), token);
                for (int s = 0; s < names.Length; s++)
                {
                    if (!series.TryGetValue(names[s], out List<TrendPoint>? points))
                    {
                        continue;
                    }
                    for (int index = 0; index < points.Count; index++)
                    {
                        token.ThrowIfCancellationRequested();
                        TrendPoint point = points[index];
                        if (!point.HasValue)
                        {
                            continue;
                        }
                        DateTime start = ArchiveTime.Local(point.Time, zone);
                        // A point holds until the next point's time, even when that next point has
                        // no value.
                        DateTime end = index + 1 < points.Count ? ArchiveTime.Local(points[index + 1].Time, zone) : start;
                        // The point is clipped to the day, so a reading that spans midnight is
                        // split between two days' tables.
                        if (start >= dayTo)
                        {
                            continue;
                        }
                        if (start < dayFrom)
                        {
                            start = dayFrom;
                        }
                        if (end > dayTo)
                        {
                            end = dayTo;
                        }
                        progress?.Invoke(start);
                        Spread(start, end, point.Avg, slots[s]);
                    }
                }
            }

            foreach ((long slot, Accumulator[] values) in table)
            {
                token.ThrowIfCancellationRequested();
                StringBuilder line = new(TextFormat.CsvDateTime(new DateTime(slot), false));
                for (int index = 0; index < values.Length; index++)
                {
                    // The decimals are indexed by column. Format starts every cell with its own
                    // separator.
                    line.Append(values[index].Format(culture, decimals == null ? null : decimals[index]));
                }
                writer.WriteLine(line.ToString());
                rows++;
            }
        }
        return rows;
    }

    /// <summary>
    /// Events of a range as CSV: when, where, what, and the text ready to read.
    /// </summary>
    /// <returns>Number of rows written.</returns>
    public static int WriteEvents(TextWriter writer, string root, DateTime from, DateTime to, CancellationToken token)
        => WriteEvents(writer, ArchiveEventReader.Read(root, new DateTimeOffset(from), new DateTimeOffset(to), token),
            TimeZoneInfo.Local, token);

    /// <summary>Events of a range, already read, written out.</summary>
    public static int WriteEvents(TextWriter writer, IReadOnlyList<ArchiveEventRecord> events,
        TimeZoneInfo zone, CancellationToken token)
    {
        writer.WriteLine("Дата;Время;Источник;Событие;Текст");
        foreach (ArchiveEventRecord entry in events)
        {
            token.ThrowIfCancellationRequested();
            // Gap events put the stream title in front of their text.
            string text = entry.Reason == ArchiveEventKind.Note ? entry.StreamTitle + ": " + entry.Text : entry.Text;
            writer.WriteLine(string.Join(';', [ TextFormat.CsvDateTime(ArchiveTime.Local(entry.Time, zone), false), Csv(entry.StreamTitle), Kind(entry.Reason), Csv(text) ]));
        }
        // The count leaves out the column row.
        return events.Count;
    }

    /// <summary>What an event of the journal falls under.</summary>
    public static string Kind(ArchiveEventKind reason) => reason switch
    {
        ArchiveEventKind.StepsChanged => "Ступени",
        ArchiveEventKind.ApparatusChanged => "Аппарат",
        ArchiveEventKind.AutoSetpoint => "АВТО",
        ArchiveEventKind.AlarmRaised => "Авария",
        ArchiveEventKind.AlarmCleared => "Авария снята",
        ArchiveEventKind.ConnectionLost => "Связь потеряна",
        ArchiveEventKind.ConnectionRestored => "Связь установлена",
        ArchiveEventKind.OperatorAction => "Оператор",
        ArchiveEventKind.TriggerRaised => "Условие сработало",
        ArchiveEventKind.TriggerCleared => "Условие снято",
        ArchiveEventKind.Active => "Продолжается",
        ArchiveEventKind.Command => "Команда ПЛК",
        ArchiveEventKind.ConnectionRoleChanged => "Роль подключения",
        ArchiveEventKind.MeterStale => "Показания не обновляются",
        ArchiveEventKind.MeterRefreshed => "Показания обновляются",
        _ => "Отметка",
    };

    /// <summary>Parameters resolved against the header the records were written with: channel index and the names of the online lists.</summary>
    private static ArchiveParameter[] Resolve(ArchiveParameter[] parameters, ArchiveHeader header)
        => [ .. parameters.Select(parameter =>
    {
        // Only lists of meters and devices depend on the header the records were written with.
        if (parameter.Kind is not ArchiveParameterKind.OnlineFlags)
        {
            return parameter;
        }
        int index = header.Channels.FindIndex(channel => channel.Key == parameter.Key);
        // The online lists take their names from the header. Other keys keep their own names.
        IReadOnlyList<string>? names = parameter.Key switch
        {
            "metersOnline" => header.Meters,
            "devicesOnline" => header.Devices,
            _ => parameter.Names,
        };
        // A key missing from this header's channels gets int.MaxValue, and missing names become an
        // empty list.
        return parameter with { Channel = index < 0 ? int.MaxValue : index, Names = names ?? [] };
    }) ];

    /// <summary>What a gap is called in the analytical report, where its protocol says it.</summary>
    private static string? GapText(ArchiveRecord record)
    {
        (ArchiveEventKind kind, string _, string text) = record.Event();
        // A link loss always counts as a gap. Other gaps count only when their text begins with
        // one of these prefixes, compared ordinally.
        return kind switch
        {
            ArchiveEventKind.ConnectionLost => "нет связи",
            ArchiveEventKind.Note when text.StartsWith("Нет данных", StringComparison.Ordinal) => "нет данных",
            ArchiveEventKind.Note when text.StartsWith("Запись завершена", StringComparison.Ordinal) => "запись завершена",
            ArchiveEventKind.Note when text.StartsWith("Группа изменена", StringComparison.Ordinal) => "группа изменена",
            _ => null,
        };
    }

    /// <summary>Stream titles reach file names only in the occasional export.</summary>
    private static string SafeFileName(string name)
        => new([ .. name.Select(symbol => Path.GetInvalidFileNameChars().Contains(symbol) ? '_' : symbol) ]);

    private static string Csv(string text) => CsvText.Field(text);

    /// <summary>One bucket of one column: every summary record it reached, with what each told.</summary>
    private struct Accumulator
    {
        private double sum;
        private double weight;
        private int count;
        private double min;
        private double max;

        /// <param name="seconds">How long the sample stood: a summary reading weighs by the minute it covers.</param>
        public void Add(float low, float average, float high, double seconds)
        {
            // A missing value leaves the bucket as it was.
            if (float.IsNaN(average))
            {
                return;
            }
            // A default struct starts with min and max at 0, so the first value resets them;
            // without this a single reading of 5 would report 0 as its minimum.
            if (count == 0)
            {
                min = double.PositiveInfinity;
                max = double.NegativeInfinity;
            }
            // The average is weighted by time: 10 held for 30 s and 20 held for 10 s give (300 +
            // 200) / 40 = 12.5.
            sum += average * seconds;
            weight += seconds;
            count++;
            // Where the extremes are unknown, the average stands in for them.
            min = Math.Min(min, float.IsNaN(low) ? average : low);
            max = Math.Max(max, float.IsNaN(high) ? average : high);
        }

        /// <summary>Cells for the three columns, or three empty ones where the element was silent.</summary>
        public readonly string Format(CultureInfo culture, int? decimals = null)
        {
            return count == 0 ? ";;;" : $";{Number(sum / weight)};{Number(min)};{Number(max)}";

            string Number(double value)
                => decimals is int decimals_ ? TextFormat.Fixed(value, decimals_, culture) : TextFormat.Number(value, 3, culture);
        }
    }
}
