using MivoNia.Core.Trials;

namespace MivoNia.Presentation;

/// <summary>
/// Поля CSV выгрузок архива: то же правило кавычек, что у файлов испытаний.
/// </summary>
public static class CsvText
{
    /// <summary>Поле в кавычках, если в нём есть «;», кавычка или перевод строки.</summary>
    public static string Field(string text) => TrialCsv.Field(text);

    /// <summary>
    /// Три заголовка столбца статистики — среднее, минимум, максимум — в порядке ячеек строки
    /// значений.
    /// </summary>
    public static string StatisticsHeader(string title)
    {
        string prefix = title.Length > 0 ? title + " · " : string.Empty;
        return Field(prefix + "среднее") + ";" + Field(prefix + "минимум") + ";" + Field(prefix + "максимум");
    }
}
