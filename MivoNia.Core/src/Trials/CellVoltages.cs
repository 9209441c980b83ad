using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace MivoNia.Core.Trials;

/// <summary>Чтение и вывод напряжений элементов аккумуляторной батареи запуска.</summary>
public static class CellVoltages
{
  /// <summary>Наибольший допустимый номер элемента.</summary>
  public const int MaxNumber = 9999;

  /// <summary>В списке вообще есть хоть одно значение.</summary>
  public static bool Any(IReadOnlyList<double?> values) => values is not null && values.Any(value => value is { } v && double.IsFinite(v));

  /// <summary>Сколько знаков после запятой нужно, чтобы записать напряжение без потери: два, а если кто-то ввёл больше — три.</summary>
  public static int Decimals(params IReadOnlyList<double?>?[] lists)
    => lists.Where(values => values is not null).SelectMany(values => values!)
    .Any(value => value is { } v && Math.Abs(Math.Round(v, 2) - v) > 1e-9) ? 3 : 2;

  /// <summary>
  /// Разбирает табличку: одно напряжение в строке или сразу несколько, через таб или точку с запятой.
  /// «15: 12.85», «№15 12.85» и «15»+таб+«12.85» — записи с номером элемента, следующие значения идут от него.
  /// Пустое поле или пустая строка пропускает элемент; пустые строки в конце не считаются.
  /// </summary>
  /// <remarks>Повторно введённый номер элемента и нечисло — ошибка формата с номером строки.</remarks>
  public static List<double?> Parse(string text)
  {
    var result = new List<double?>();
    var lineOf = new Dictionary<int, int>();
    void Set(int number, string field, int index)
    {
      // The cap also limits the null padding below, so one large number cannot grow the list
      // without bound.
      if (number > MaxNumber) throw new FormatException($"Строка {index + 1}: номер элемента больше {MaxNumber}.");
      // This check runs before the empty test, so an empty field for a number that is already
      // filled still fails.
      if (lineOf.TryGetValue(number, out var earlier)) throw new FormatException($"Строка {index + 1}: элемент № {number} уже введён (строка {earlier + 1}).");
      if (field.Length == 0) return;
      if (!double.TryParse(field.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) || !double.IsFinite(value))
        throw new FormatException($"Строка {index + 1}: «{field}» — не число.");
      // A number is recorded only once its value parses, so an empty field leaves that number free
      // for a later line.
      lineOf[number] = index;
      while (result.Count < number) result.Add(null);
      result[number - 1] = value;
    }
    var lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
    var height = lines.Length;
    while (height > 0 && string.IsNullOrWhiteSpace(lines[height - 1])) height--;
    var next = 1;
    for (var index = 0; index < height; index++)
    {
      var line = lines[index];
      if (string.IsNullOrWhiteSpace(line)) { next++; continue; }
      var fields = line.Split(['\t', ';']).Select(field => field.Trim()).ToArray();
      if (fields.Length == 1) fields = SplitNumbered(fields[0]);
      // Two fields whose first is a whole positive number are always read as number and value, so
      // "12;13" sets element 12 to 13.
      if (fields.Length == 2 && Number(fields[0]) is { } number) { Set(number, fields[1], index); next = number + 1; continue; }
      foreach (var field in fields) Set(next++, field, index);
    }
    while (result.Count > 0 && result[^1] is null) result.RemoveAt(result.Count - 1);
    return result;
  }

  private static int? Number(string field)
  {
    // Digits that overflow int make TryParse fail, so such a field is read as a value, not a
    // number.
    var digits = field.TrimStart('№').Trim();
    return digits.Length > 0 && digits.All(char.IsAsciiDigit) && int.TryParse(digits, out var number) && number > 0 ? number : null;
  }

  private static string[] SplitNumbered(string line)
  {
    var colon = line.IndexOf(':');
    // A colon at position 0 is not a separator.
    if (colon > 0) return [line[..colon].Trim(), line[(colon + 1)..].Trim()];
    // This splits on whitespace and accepts exactly two parts only. "12.85 12.90" gives two
    // readings; three parts stay one field.
    var parts = line.TrimStart('№').Trim().Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
    return parts.Length == 2 ? parts : [line];
  }

  /// <summary>Какие элементы в списке: номер (с единицы) и напряжение, незаполненные пропускаются.</summary>
  public static IEnumerable<(int Number, double Volts)> Numbered(IReadOnlyList<double?> values)
    => (values ?? Array.Empty<double?>()).Select((value, index) => (value, index: index + 1))
      .Where(item => item.value is { } v && double.IsFinite(v)).Select(item => (item.index, item.value!.Value));
}
