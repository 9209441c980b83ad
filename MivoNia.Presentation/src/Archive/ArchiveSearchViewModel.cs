using System;

namespace MivoNia.Presentation.Archive;

/// <summary>
/// Результат поиска в архиве — вход события в одну строку для показа.
/// </summary>
/// <param name="Start">Начало входа.</param>
/// <param name="End">Конец.</param>
/// <param name="StartText">Начало, готовое к показу.</param>
/// <param name="DurationText">Длительность.</param>
/// <param name="ValueText">Значение.</param>
public sealed record ArchiveSearchResult(
    System.DateTime Start, System.DateTime End, string StartText, string DurationText,
    string ValueText);

/// <summary>
/// Время архива — отображение, разбор и расчёт моментов по местному времени прибора.
/// </summary>
public static class ArchiveTime
{
    // Форматы текстового поля — совпадают с отображением: дата.месяц.год чч:мм(:сс).
    private static readonly string[] Formats =
        ["dd.MM.yyyy HH:mm:ss", "dd.MM.yyyy HH:mm", "dd.MM.yyyy H:mm", "dd.MM.yyyy"];

    /// <summary>Форматирует время по местному прибора.</summary>
    /// <param name="time">Время по местному прибора.</param>
    /// <returns>«дд.мм.гггг чч:мм» — как в поле поиска.</returns>
    public static string Format(System.DateTime time)
        => time.ToString("dd.MM.yyyy HH:mm", System.Globalization.CultureInfo.CurrentCulture);

    /// <summary>Момент из текстового поля. Принимает время с секундами и без.</summary>
    /// <param name="text">Время.</param>
    /// <param name="time">Момент по местному прибора.</param>
    /// <returns>True, если время распознано.</returns>
    public static bool TryParse(string text, out System.DateTime time)
        => System.DateTime.TryParseExact(text.Trim(), Formats,
            System.Globalization.CultureInfo.CurrentCulture,
            System.Globalization.DateTimeStyles.AllowWhiteSpaces, out time);

    /// <summary>Интервал из двух текстовых полей.</summary>
    /// <param name="fromText">Начало.</param>
    /// <param name="toText">Конец.</param>
    /// <param name="from">Начало интервала.</param>
    /// <param name="to">Конец интервала.</param>
    /// <param name="error">Почему не разобран.</param>
    /// <returns>True, если интервал верен.</returns>
    public static bool TryRange(string fromText, string toText,
        out System.DateTime from, out System.DateTime to, out string? error)
    {
        // `to` is set here because the || below skips parsing toText when fromText fails.
        error = null; to = default;
        // Both texts must be non-null, since TryParse calls Trim on them.
        if (!TryParse(fromText, out from) || !TryParse(toText, out to))
        { error = "Время — в виде «дд.мм.гггг чч:мм»."; return false; }
        // Equal ends count as an error, so the range is never empty.
        if (to <= from) { error = "Конец интервала должен быть позже начала."; return false; }
        return true;
    }

    /// <summary>Местное время прибора из момента сервера.</summary>
    /// <param name="time">Момент сервера.</param>
    /// <param name="zone">Зона.</param>
    /// <returns>Местное время прибора.</returns>
    public static System.DateTime Local(System.DateTimeOffset time, TimeZoneInfo zone)
        => zone.Id == System.TimeZoneInfo.Local.Id
            ? time.LocalDateTime
            : System.TimeZoneInfo.ConvertTime(time, zone).DateTime;

    /// <summary>Момент сервера из местного времени прибора.</summary>
    /// <param name="local">Местное время.</param>
    /// <param name="zone">Зона.</param>
    /// <returns>Момент для запроса сервера.</returns>
    public static System.DateTimeOffset Moment(System.DateTime local, TimeZoneInfo zone)
    {
        // Kind is cleared so the zone reads the value as its own wall-clock time. With Kind Local
        // or Utc, IsInvalidTime and GetUtcOffset would treat it as local or UTC time instead, and
        // the DateTimeOffset constructor below can throw when the offset disagrees with that Kind.
        var wall = System.DateTime.SpecifyKind(local, System.DateTimeKind.Unspecified);
        // Время, которого местные часы не показывали (переход на летнее), —
        // уходит на час вперёд; смещение берётся по зоне.
        if (zone.IsInvalidTime(wall)) wall = wall.AddHours(1);
        // For a time that occurs twice when clocks go back, GetUtcOffset returns the standard-time
        // offset, so the later of the two moments is chosen.
        return new System.DateTimeOffset(wall, zone.GetUtcOffset(wall));
    }
}

/// <summary>Вариант критерия записи — значение и название.</summary>
public sealed record RecordMatchOption(RecordMatch Value, string Title);
