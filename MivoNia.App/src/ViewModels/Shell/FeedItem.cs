using MivoNia.Core;
using MivoNia.Runtime.Journal;

namespace MivoNia.App.ViewModels.Shell;

using MivoNia.Presentation.States;

/// <summary>Одна запись живой ленты обзора.</summary>
public sealed record FeedItem(
    long Id, string Time, string Source, string Text, Tone Tone, string Icon, string? Target)
{
    /// <summary>Есть ли у записи исходник — если да, запись открывается навигацией.</summary>
    public bool HasTarget => Target is not null;

    /// <summary>Уровень записи.</summary>
    public JournalLevel Level { get; init; }

    /// <summary>Дата записи (день и месяц).</summary>
    public string Date { get; init; } = string.Empty;

    /// <summary>
    /// Time keeps seconds for the feed line, while Date holds only day and month, with no year.
    /// </summary>
    public static FeedItem From(JournalEntry entry)
        => new(entry.Id, entry.Time.ToString("HH:mm:ss"), entry.Source, entry.Text, JournalLooks.ToneOf(entry.Level),
            IconOf(entry.Level), entry.Target)
        { Level = entry.Level, Date = entry.Time.ToString("dd.MM") };

    /// <summary>
    /// Any level not listed, including Info, gets the info glyph.
    /// </summary>
    public static string IconOf(JournalLevel level) => level switch
    {
        JournalLevel.Alarm => "\uE783",       //  Error
        JournalLevel.Warning => "\uE7BA",        //  Warning
        JournalLevel.Action => "\uE77B",
        JournalLevel.Service => "\uE713",       //  Settings
        _ => "\uE946",                        //  Info
    };
}
