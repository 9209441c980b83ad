/*
 * Exports one trial as a set of semicolon-separated CSV files in a folder and returns their paths.
 * The files are, in order: per-second samples, one file per fast window, the readings table if it
 * has rows, events if requested, and results. Export scans every sample once to choose the
 * optional column groups (THD, phase voltages, DC), so every sample file and the table share one
 * header and one column layout. When the passport has a valid cable line, samples are reduced to
 * the generator terminals before writing and the headers say so. Each file is created fresh by
 * Write.
 */
using System.Globalization;
using System.Text;

namespace MivoNia.Core.Trials;

/// <summary>
/// CSV-выгрузка последнего опыта в папку пользователя.
///
/// Формат файлов: разделитель «;», десятичная запятая, дата и время раздельными полями,
/// поля с разделителем, кавычками или переводом строки заключаются в кавычки. Посекундные
/// данные, переходы, таблица показаний, события и итоги пишутся отдельными файлами.
/// </summary>
public static class TrialCsv
{
    /// <summary>
    /// Used only to format the 1-based step numbers in the results file.
    /// </summary>
    private static readonly CultureInfo Russian = TextFormat.CsvCulture;
    /// <summary>
    /// Decimal comma with no group separator, so 1234.56789 is written as "1234,5679" and a value
    /// never gains extra separators.
    /// </summary>
    private static readonly NumberFormatInfo Numbers = new()
    {
        NumberDecimalSeparator = ",",
        NegativeSign = "-",
        NumberGroupSeparator = string.Empty,
    };

    private sealed record SampleColumns(bool Thd, bool Phases, bool Direct = false);

    /// <summary>Выгружает последний опыт и возвращает пути созданных файлов.</summary>
    public static IReadOnlyList<string> Export(
        TrialFileContent content,
        string folder,
        string baseName,
        TimeZoneInfo? zone = null,
        bool events = true)
    {
        ArgumentNullException.ThrowIfNull(content);
        // The folder is created if it is missing. Without a description, times are counted from
        // the moment of export.
        zone ??= TimeZoneInfo.Local;
        Directory.CreateDirectory(folder);
        var started = content.Description?.Started ?? DateTimeOffset.Now;
        // One finite THD value anywhere, in the seconds or in any window, turns on the THD columns
        // for every file. Samples without THD then leave those fields empty.
        var thd = content.Seconds.Any(HasThd)
            || content.FastWindows.Any(window => window.Samples.Any(HasThd));
        var phases = content.Seconds.Any(sample => sample.HasPhaseVoltages)
            || content.FastWindows.Any(window => window.Samples.Any(sample => sample.HasPhaseVoltages));
        // The DC layout is chosen if either the passport or any single sample says so.
        var direct = content.Description?.Passport.IsDirectCurrent == true
            || content.Seconds.Any(sample => sample.IsDirect)
            || content.FastWindows.Any(window => window.Samples.Any(sample => sample.IsDirect));
        SampleColumns columns = new(thd, phases, direct);
        CableLine? cableObject = content.Description?.Passport.ReductionLine;
        // An invalid cable line is treated as no cable: no reduction and plain headers.
        CableLine? cable = cableObject is { IsValid: true } ? cableObject : null;
        var header = SampleHeader(columns, cable is not null);
        var files = new List<string>
        {
            Write(folder, $"{baseName} — посекундно.csv", writer =>
                WriteSamples(writer, TrialMath.ReduceToGenerator(content.Seconds, cable), started, columns, null, header, zone))
        };
        // Windows are numbered from 1 in list order. Their caption passes through SafeName before
        // it becomes part of a file name.
        for (var k = 0; k < content.FastWindows.Count; k++)
        {
            var window = content.FastWindows[k];
            files.Add(Write(folder, $"{baseName} — переход {k + 1} ({TrialArchive.SafeName(window.Caption)}).csv", writer =>
                WriteSamples(writer, TrialMath.ReduceToGenerator(window.Samples, cable), started, columns, window.CommandS, header, zone)));
        }
        if (content.Table.Count > 0)
        {
            files.Add(Write(folder, $"{baseName} — таблица показаний.csv", writer =>
                WriteTable(writer, content, columns, cable, header, zone)));
        }
        if (events)
        {
            files.Add(Write(folder, $"{baseName} — события.csv", writer => WriteEvents(writer, content, zone)));
        }
        files.Add(Write(folder, $"{baseName} — результаты.csv", writer => WriteResults(writer, content)));
        return files;
    }

    /// <summary>
    /// Overwrites any existing file and writes UTF-8 with a byte order mark. Disposing the writer
    /// when the method returns flushes the body's output before the path is returned.
    /// </summary>
    private static string Write(string folder, string name, Action<StreamWriter> body)
    {
        var path = Path.Combine(folder, name);
        using var writer = new StreamWriter(path, false, new UTF8Encoding(true));
        body(writer);
        return path;
    }

    /// <summary>Заключает поле в кавычки, если в нём есть разделитель, кавычки или перевод строки.</summary>
    public static string Field(string text)
    {
        // A null field is written as an empty field.
        text ??= string.Empty;
        // Fields are quoted only when needed, with inner quotes doubled. For example, a;b becomes
        // "a;b" and 5 "x" becomes "5 ""x""".
        if (text.AsSpan().IndexOfAny(";\"\r\n".AsSpan()) < 0)
        {
            return text;
        }
        return "\"" + text.Replace("\"", "\"\"") + "\"";
    }

    /// <summary>Число до четырёх знаков после запятой без хвоста нулей.</summary>
    public static string Number(double value)
        => double.IsFinite(value) ? value.ToString("0.####", Numbers) : string.Empty;

    private static bool HasThd(TrialSample sample)
        => double.IsFinite(sample.ThdUa) || double.IsFinite(sample.ThdUb) || double.IsFinite(sample.ThdUc);

    /// <summary>
    /// The column order here must match AppendSample exactly. The AC layout is three line voltages,
    /// three currents, P, Q, f and cos φ, then the optional THD and phase-voltage groups.
    /// </summary>
    private static string SampleHeader(SampleColumns columns, bool reduced)
    {
        if (columns.Direct)
        {
            return reduced
                ? "U на выводах, В;I, А;P на выводах, кВт"
                : "U, В;I, А;P, кВт";
        }
        var line = reduced
            ? "Uab на выводах, В;Ubc на выводах, В;Uca на выводах, В"
            : "Uab, В;Ubc, В;Uca, В";
        line += ";Ia, А;Ib, А;Ic, А;P, кВт;Q, квар;f, Гц;cos φ";
        if (columns.Thd)
        {
            line += ";THD Ua, %;THD Ub, %;THD Uc, %;THD Ia, %;THD Ib, %;THD Ic, %";
        }
        if (columns.Phases)
        {
            line += ";Ua, В;Ub, В;Uc, В";
        }
        return line;
    }

    private static void AppendSample(StringBuilder line, TrialSample sample, SampleColumns columns)
    {
        if (columns.Direct)
        {
            // The DC row writes three fields and returns, so no AC values are ever written for a
            // DC sample.
            line.Append(';').Append(Number(sample.Udc))
                .Append(';').Append(Number(sample.Idc))
                .Append(';').Append(Number(sample.P));
            return;
        }
        // Value indices 0–8 fill the columns from Uab to f in header order. 9–14 fill the THD
        // group and 15–17 the phase voltages. Power factor is appended separately between the
        // first block and the THD group.
        for (var q = 0; q < 9; q++)
        {
            line.Append(';').Append(Number(sample.Value(q)));
        }
        line.Append(';').Append(Number(sample.PowerFactor));
        if (columns.Thd)
        {
            for (var q = 9; q < 15; q++)
            {
                line.Append(';').Append(Number(sample.Value(q)));
            }
        }
        if (columns.Phases)
        {
            for (var q = 15; q < 18; q++)
            {
                line.Append(';').Append(Number(sample.Value(q)));
            }
        }
    }

    private static void WriteSamples(StreamWriter writer, IReadOnlyList<TrialSample> samples,
        DateTimeOffset started, SampleColumns columns, double? commandS, string header, TimeZoneInfo zone)
    {
        // Date and time take two fields. The command-relative column appears only in fast-window
        // files.
        writer.WriteLine($"{"Дата;Время"};t, с{(commandS is null ? string.Empty : ";t от команды, с")};{header}");
        var line = new StringBuilder();
        foreach (var sample in samples)
        {
            line.Clear();
            // Wall-clock time is the trial start plus the sample offset. In a window with the
            // command at 12 s, a sample at 12.5 s gets 0,5 in the extra column.
            line.Append(Time(started, sample.TimeS, zone)).Append(';').Append(Number(sample.TimeS));
            if (commandS is { } command)
            {
                line.Append(';').Append(Number(sample.TimeS - command));
            }
            AppendSample(line, sample, columns);
            writer.WriteLine(line.ToString());
        }
    }

    private static void WriteTable(StreamWriter writer, TrialFileContent content, SampleColumns columns,
        CableLine? cable, string header, TimeZoneInfo zone)
    {
        // With no description there are no steps. Any row whose StepIndex is out of range then
        // gets an empty step name.
        var steps = content.Description?.Program.Steps ?? [];
        writer.WriteLine("Шаг;Дата;Время;t, с;" + header);
        var line = new StringBuilder();
        foreach (var row in content.Table)
        {
            line.Clear();
            var stepName = row.StepIndex >= 0 && row.StepIndex < steps.Count ? steps[row.StepIndex].Caption : string.Empty;
            line.Append(Field(stepName)).Append(';').Append(TextFormat.CsvDateTime(Local(row.Time, zone), false))
                .Append(';').Append(Number(row.TimeS));
            // Table rows are reduced one at a time with the cable's resistance and reactance. A
            // row without values is written from the default sample.
            var sample = cable is null
                ? row.Values.GetValueOrDefault()
                : TrialMath.ReduceToGenerator(row.Values.GetValueOrDefault(), cable.ResistanceOhm, cable.ReactanceOhm);
            AppendSample(line, sample, columns);
            writer.WriteLine(line.ToString());
        }
    }

    private static void WriteEvents(StreamWriter writer, TrialFileContent content, TimeZoneInfo zone)
    {
        writer.WriteLine("Дата;Время;t, с;Вид;Событие");
        foreach (var eventRow in content.Events)
        {
            // Kind and text are quoted when needed, since event text may contain separators or
            // line breaks.
            writer.WriteLine(string.Join(';', TextFormat.CsvDateTime(Local(eventRow.Time, zone), false),
                Number(eventRow.TimeS), Field(TrialText.EventKind(eventRow.Kind)), Field(eventRow.Text)));
        }
    }

    /// <summary>
    /// Итоговый файл тоже строго таблица: заголовок и строки одного числа полей. Каждая строка —
    /// либо показатель или примечание одного шага (порядковый номер шага), либо показатель по
    /// нескольким шагам или пересчёт мощности (прочерк вместо номера); последняя строка —
    /// итог опыта с выводом в колонке «Вывод» и причиной прерывания в колонке «Примечание».
    /// </summary>
    private static void WriteResults(StreamWriter writer, TrialFileContent content)
    {
        writer.WriteLine("Шаг;Подпись шага;Показатель;Значение;Наибольшее;Единица;Норма;Вывод;Примечание");
        var outcome = content.Completion?.Outcome;
        // The final outcome's step list is used when it has steps. Otherwise the current
        // StepResults are used, so a partial export still lists steps.
        var steps = outcome is not null && outcome.Steps.Count > 0
            ? outcome.Steps
            : content.StepResults;
        for (var i = 0; i < steps.Count; i++)
        {
            var step = steps[i];
            foreach (var indicator in step.Indicators)
            {
                // Step numbers are 1-based positions in the chosen list, not the table's
                // StepIndex.
                WriteIndicator(writer, (i + 1).ToString(Russian), step.Caption, indicator);
            }
            foreach (var note in step.Notes)
            {
                writer.WriteLine(string.Join(';', (i + 1).ToString(Russian), Field(step.Caption),
                    "Примечание", string.Empty, string.Empty, string.Empty, string.Empty, string.Empty,
                    Field(note)));
            }
        }
        // Cross-step indicators have no step, so the step column holds a dash.
        foreach (var indicator in outcome?.Cross ?? [])
        {
            WriteIndicator(writer, "—", "По нескольким шагам", indicator);
        }
        // Alpha goes into the value column. The corrected rating is given as text with one decimal
        // in the note.
        if (outcome?.Power is { } power)
        {
            writer.WriteLine(string.Join(';', "—", Field("Пересчёт мощности"),
                Field("Коэффициент пересчёта α"), Number(power.Alpha),
                string.Empty, string.Empty, string.Empty, "справочно",
                Field($"Номинал с поправкой {TrialText.Number(power.RatedCorrectedKw, 1)} кВт")));
        }
        // Only a completed trial gets the final "Итог" row, which carries the verdict and the
        // interrupt reason.
        if (outcome is not null)
        {
            writer.WriteLine(string.Join(';', "Итог", string.Empty, string.Empty, string.Empty,
                string.Empty, string.Empty, string.Empty, Field(TrialText.Outcome(outcome.Kind)),
                Field(outcome.InterruptReason)));
        }
    }

    private static void WriteIndicator(StreamWriter writer, string step, string caption,
        IndicatorResult indicator)
    {
        // A missing value, upper value or norm becomes an empty field, so every row keeps nine
        // fields.
        writer.WriteLine(string.Join(';', step, Field(caption), Field(indicator.Caption),
            indicator.Value is { } value ? Number(value) : string.Empty,
            indicator.ValueHigh is { } high ? Number(high) : string.Empty,
            Field(indicator.Unit), Field(indicator.Norm?.Describe()),
            Field(TrialText.Verdict(indicator.Verdict)), Field(indicator.Note)));
    }

    /// <summary>
    /// The start time is converted to the zone first and the offset seconds are added after that.
    /// </summary>
    private static string Time(DateTimeOffset started, double seconds, TimeZoneInfo zone)
        => TextFormat.CsvDateTime(Local(started, zone).AddSeconds(seconds), true);

    /// <summary>
    /// For the machine's own zone LocalDateTime is used, otherwise ConvertTime. In both cases the
    /// offset is dropped, leaving clock time in that zone.
    /// </summary>
    private static DateTime Local(DateTimeOffset time, TimeZoneInfo zone)
        => zone.Id == TimeZoneInfo.Local.Id ? time.LocalDateTime : TimeZoneInfo.ConvertTime(time, zone).DateTime;
}
