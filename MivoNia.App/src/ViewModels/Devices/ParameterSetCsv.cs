using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using MivoNia.App.Services;
using MivoNia.Core;
using MivoNia.Core.Trials;

namespace MivoNia.App.ViewModels.Devices;

/// <summary>
/// Набор параметров ПЛК в CSV: две строки шапки (модуль, время выгрузки), затем строка заголовков и по
/// строке на параметр. Значение пишется так, как его сравнивает <see cref="ParameterRowViewModel"/>.
/// </summary>
internal static class ParameterSetCsv
{
    private const string Header = "Адрес;Параметр;Значение;Единица;Текст;Группа";

    public static void Write(string path, string device, DateTime time, IEnumerable<ParameterSetRow> rows)
    {
        using var writer = new StreamWriter(path, false, new UTF8Encoding(true));
        writer.WriteLine("Модуль;" + TrialCsv.Field(device));
        writer.WriteLine("Выгружено;" + time.ToString("dd.MM.yyyy HH:mm", TextFormat.CsvCulture));
        writer.WriteLine(Header);
        foreach (var row in rows)
            writer.WriteLine(string.Join(';', row.Address.ToString(CultureInfo.InvariantCulture), TrialCsv.Field(row.Name),
                TrialCsv.Field(row.Value), TrialCsv.Field(row.Unit), TrialCsv.Field(row.Text), TrialCsv.Field(row.Group)));
    }

    /// <summary>Значения набора по адресу и подпись набора («модуль от времени»). Не набор — <see cref="InvalidDataException"/>.</summary>
    public static (IReadOnlyDictionary<int, string> Values, string Caption) Read(string path)
    {
        var values = new Dictionary<int, string>();
        string? device = null, time = null;
        var table = false;
        foreach (var fields in Records(File.ReadAllText(path)))
        {
            if (!table)
            {
                if (fields is ["Модуль", var name, ..]) device = name;
                else if (fields is ["Выгружено", var when, ..]) time = when;
                else if (string.Join(';', fields) == Header) table = true;
                continue;
            }
            // Blank lines are skipped; every other row must start with a register address.
            if (fields is [""]) continue;
            if (fields.Count < 3 || !int.TryParse(fields[0], NumberStyles.None, CultureInfo.InvariantCulture, out var address))
                throw new InvalidDataException($"Строка «{string.Join(';', fields)}» — не параметр: нет адреса.");
            values[address] = fields[2];
        }
        if (!table) throw new InvalidDataException("Файл не является набором параметров ПЛК: нет строки заголовков.");
        var caption = device ?? Path.GetFileNameWithoutExtension(path);
        return (values, time is null ? caption : $"{caption} от {time}");
    }

    /// <summary>Записи CSV с разделителем «;»: поля в кавычках могут содержать «;», кавычки (удвоенные) и переводы строк.</summary>
    private static IEnumerable<List<string>> Records(string text)
    {
        var fields = new List<string>();
        var field = new StringBuilder();
        var quoted = false;
        for (var index = 0; index < text.Length; index++)
        {
            var c = text[index];
            if (quoted)
            {
                if (c != '"') field.Append(c);
                else if (index + 1 < text.Length && text[index + 1] == '"') { field.Append('"'); index++; }
                else quoted = false;
            }
            else if (c == '"') quoted = true;
            else if (c == ';') { fields.Add(field.ToString()); field.Clear(); }
            else if (c is '\r' or '\n')
            {
                if (c == '\r' && index + 1 < text.Length && text[index + 1] == '\n') index++;
                fields.Add(field.ToString()); field.Clear();
                yield return fields;
                fields = [];
            }
            else field.Append(c);
        }
        if (field.Length > 0 || fields.Count > 0)
        {
            fields.Add(field.ToString());
            yield return fields;
        }
    }
}
