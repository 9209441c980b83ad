/*
 * Turns a step-health document into semicolon-separated text, and solves linear systems of step
 * equations. Export opens a file and passes the writer to Write, which writes the header and then
 * rows for each record that Ordered yields. Ordered yields records matched through the device
 * type's inputs and step positions first, then the rest of document.Steps. Each row starts with
 * the record's ten-field prefix. Solve builds an augmented matrix, reduces it by Gauss–Jordan
 * elimination and returns only the unknowns whose value does not depend on another unknown.
 */
using System.Globalization;
using System.Text;
using MivoNia.Core.Model;
using MivoNia.Core.Trials;

namespace MivoNia.Core.Health;

/// <summary>
/// CSV-выгрузка журнала истории ступеней: сначала в порядке привязки устройства,
/// затем записи, которых в привязке нет.
/// </summary>
public static class HealthCsv
{
    /**<summary>Заголовок CSV.</summary>*/
    public const string Header =
        "Ввод;Секция;Ступень;Род;Номинал;Единица;Включений;Отключений (счётчик ПЛК);Неисправностей;Последняя неисправность;Дата измерения;Время измерения;Переключение;Изменение мощности;Приведённое к номиналу;Номинальная мощность;% номинала;U, В;Uном, В;Оценка";

    static readonly CultureInfo Russian = TextFormat.CsvCulture;

    /**<summary>Записать журнал истории в CSV-файл: в порядке привязки, затем неизвестный остаток.</summary>*/
    public static void Export(string path, Model.DeviceTypeModel type, HealthDocument document)
    {
        // The file is overwritten (append is false) and written as UTF-8 with a byte order mark;
        // the using declaration flushes and closes it when Export returns.
        using var writer = new StreamWriter(path, false, new UTF8Encoding(true));
        Write(writer, type, document);
    }

    /**<summary>Записать журнал истории в поток: в порядке привязки, затем неизвестный остаток; время — по поясу устройства.</summary>*/
    public static void Write(TextWriter writer, Model.DeviceTypeModel type, HealthDocument document,
            TimeZoneInfo? zone = null)
    {
        // With a null zone, fault and measurement times are shown in the machine's local time
        // zone.
        zone ??= TimeZoneInfo.Local;
        // ConvertTime moves the instant into the zone, and DateTime drops the offset, so the text
        // shows the wall-clock time there.
        DateTime Local(DateTimeOffset time) => TimeZoneInfo.ConvertTime(time, zone).DateTime;
        string Time(DateTimeOffset time) => Local(time).ToString("dd.MM.yyyy HH:mm:ss", Russian);
        writer.WriteLine(Header);
        var prefix = new StringBuilder();
        // The prefix builder is shared across records, so Clear below must run before each record
        // is appended.
        foreach (var record in Ordered(type, document))
        {
            var input = type.FindInput(record.Input);
            // Section ids are compared ignoring case. If no input or section matches, the
            // tolerance falls back to StepTolerance.Default and record.Step is written unchanged.
            var section = input?.Sections.FirstOrDefault(item => item.Id.Equals(record.Section, StringComparison.OrdinalIgnoreCase));
            var limits = section is null ? StepTolerance.Default : StepTolerance.Of(section);
            var kind = record.LoadKind;
            prefix.Clear();
            // The step number is counted within the section: Step 3 with FirstNumber 5 is written
            // as 3 + 5 - 1 = 7. Nominal is divided by 1000 before formatting. The section column
            // stays empty unless the input has sections.
            prefix.Append(TrialCsv.Field(input?.Name ?? record.Input)).Append(';')
                  .Append(TrialCsv.Field(input?.HasSections == true ? section?.Name ?? record.Section : string.Empty)).Append(';')
                  .Append((section is null ? record.Step : record.Step + section.FirstNumber - 1).ToString(Russian)).Append(';')
                  .Append(LoadKinds.ToKey(kind)).Append(';')
                  .Append(TrialCsv.Number(record.Nominal / 1000.0)).Append(';')
                  .Append(LoadKinds.Unit(kind)).Append(';')
                  .Append(record.SwitchOns.ToString(Russian)).Append(';')
                  .Append(record.PlcCounter?.ToString(Russian) ?? string.Empty).Append(';')
                  .Append(record.Faults.ToString(Russian)).Append(';')
                  .Append(record.LastFault is { } fault ? TrialCsv.Field($"{Time(fault)} {record.LastFaultText}".Trim()) : string.Empty);
            var prefixText = prefix.ToString();
            // A record without measurements still gets one row, padded with ten semicolons, which
            // add ten empty fields after the prefix.
            if (record.Measurements.Count == 0)
                writer.WriteLine(prefixText + new string(';', 10));
            else foreach (var row in record.Measurements)
                writer.WriteLine(string.Join(';', prefixText,
                    TextFormat.CsvDateTime(Local(row.Time)),
                    row.SwitchText,
                    TrialCsv.Number(TextFormat.Round(row.Measured, 3)),
                    TrialCsv.Number(TextFormat.Round(row.Reduced, 3)),
                    TrialCsv.Number(TextFormat.Round(row.Expected, 3)),
                    TrialCsv.Number(TextFormat.Round(row.Ratio * 100, 1)),
                    TrialCsv.Number(TextFormat.Round(row.Voltage, 1)),
                    TrialCsv.Number(row.NominalVoltage),
                    HealthMath.ToText(HealthMath.Status(row.Ratio, limits))));
        }
    }

    /**<summary>Записи журнала: сначала в порядке привязки, затем неизвестный остаток.</summary>*/
    static IEnumerable<StepHealthRecord> Ordered(Model.DeviceTypeModel type, HealthDocument document)
    {
        // Records already yielded in binding order are kept here, so the second loop skips them.
        // Ordered is an iterator, so nothing runs until Write enumerates it.
        var used = new HashSet<StepHealthRecord>();
        foreach (var input in type.Inputs)
            for (var step = 0; step < input.StepCount; step++)
            {
                var section = input.SectionOf(step);
                // A step with no record for its input id, section id and position is skipped.
                if (document.Find(input.Id, section.Id, input.StepPosition(step)) is { } record)
                {
                    used.Add(record);
                    yield return record;
                }
            }
        // записи, не найденные по привязке, — в конце
        foreach (var record in document.Steps.Where(record => !used.Contains(record)))
            yield return record;
    }
}

/// <summary>
/// Нормированная строка уравнения состояния ступени: термы с ключом и знаком,
/// правая часть — нормированное <see cref="Value"/> и исходное <see cref="Raw"/> значения.
/// </summary>
public sealed record HealthEquation<TKey>(IReadOnlyList<(TKey Key, int Sign)> Terms, double Value, double Raw);

/// <summary>
/// Решение системы линейных уравнений состояния ступеней методом Гаусса–Жордана
/// с перестановкой строк; неизвестные, зависящие от свободных, в результат не попадают.
/// </summary>
public static class HealthSolver
{
    /// <summary>
    /// Any coefficient with an absolute value of at most 1e-9 counts as zero, both when choosing a
    /// pivot and when testing for free unknowns.
    /// </summary>
    const double Epsilon = 1e-9;

    /**<summary>Однозначно определённые неизвестные: значения для обеих правых частей.</summary>*/
    public static Dictionary<TKey, (double Value, double Raw)> Solve<TKey>(IReadOnlyList<HealthEquation<TKey>> equations)
        where TKey : notnull
    {
        // Each distinct key found in any equation becomes one column, in order of first
        // appearance.
        var keys = equations.SelectMany(equation => equation.Terms.Select(term => term.Key)).Distinct().ToList();
        var index = keys.Select((key, position) => (key, position)).ToDictionary(item => item.key, item => item.position);
        var columns = keys.Count;
        var rows = equations.Count;
        // расширенная матрица: термы, свободный член, вторая правая часть
        var matrix = new double[rows, columns + 2];
        for (var equation = 0; equation < rows; equation++)
        {
            // Repeated keys add up: (a,+1) twice gives a coefficient of 2, while (a,+1) with
            // (a,-1) cancels to 0.
            foreach (var (key, sign) in equations[equation].Terms) matrix[equation, index[key]] += sign;
            // Value sits in column `columns` and Raw in column `columns + 1`, so every row
            // operation solves both right-hand sides at once.
            matrix[equation, columns] = equations[equation].Value;
            matrix[equation, columns + 1] = equations[equation].Raw;
        }
        // ведущие столбцы с перестановкой строк
        var leads = new List<(int Row, int Column)>();
        var pivot = 0;
        // The loop stops once every row has a pivot. A column with no nonzero entry from the pivot
        // row down is skipped, and its unknown stays free.
        for (var column = 0; column < columns && pivot < rows; column++)
        {
            var found = -1;
            for (var row = pivot; row < rows; row++)
                if (Math.Abs(matrix[row, column]) > Epsilon) { found = row; break; }
            if (found < 0) continue;
            Swap(matrix, found, pivot);
            var value = matrix[pivot, column];
            // Dividing makes the pivot 1. The loop below then clears the column in all other rows,
            // which gives the reduced row form. For a+b=5 and a-b=1, the result is a=3 and b=2.
            for (var item = 0; item < columns + 2; item++) matrix[pivot, item] /= value;
            for (var row = 0; row < rows; row++)
            {
                if (row == pivot || Math.Abs(matrix[row, column]) <= Epsilon) continue;
                var factor = matrix[row, column];
                for (var item = 0; item < columns + 2; item++) matrix[row, item] -= factor * matrix[pivot, item];
            }
            leads.Add((pivot, column));
            pivot++;
        }
        var result = new Dictionary<TKey, (double, double)>();
        foreach (var (row, column) in leads)
        {
            // A leading unknown is kept only if its row has no other nonzero coefficient. With
            // a+b=5 alone, b is free, so neither a nor b is returned.
            var free = false;
            for (var other = 0; other < columns && !free; other++)
                free = other != column && Math.Abs(matrix[row, other]) > Epsilon;
            if (!free) result[keys[column]] = (matrix[row, columns], matrix[row, columns + 1]);
        }
        return result;
    }

    static void Swap(double[,] matrix, int first, int second)
    {
        // Swapping a row with itself is skipped.
        if (first == second) return;
        for (var column = 0; column < matrix.GetLength(1); column++)
            (matrix[first, column], matrix[second, column]) = (matrix[second, column], matrix[first, column]);
    }
}
