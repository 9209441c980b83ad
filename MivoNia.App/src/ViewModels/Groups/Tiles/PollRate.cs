using MivoNia.Core;

namespace MivoNia.App.ViewModels.Groups.Tiles;

/// <summary>
/// Фактический период опроса одного устройства — по приросту счётчика успешных опросов за
/// последние секунды. Отсчёты хранятся между обновлениями плитки.
/// </summary>
public sealed class PollRate
{
    /// <summary>За сколько последних секунд считается период.</summary>
    public static readonly TimeSpan Window = TimeSpan.FromSeconds(5);

    private readonly Queue<(DateTime Time, long Polls)> samples = new();
    private long lastPolls;

    /// <summary>
    /// Adds a reading of the device's successful-poll counter and returns the mean interval
    /// between polls over the window, or null when no poll happened in it.
    /// </summary>
    public TimeSpan? Add(DateTime time, long polls)
    {
        // A counter that went back (a new link session) starts the window afresh.
        if (samples.Count > 0 && polls < lastPolls) samples.Clear();
        lastPolls = polls;
        samples.Enqueue((time, polls));
        while (samples.Count > 1 && time - samples.Peek().Time > Window) samples.Dequeue();
        var (firstTime, firstPolls) = samples.Peek();
        var count = polls - firstPolls;
        return count > 0 ? (time - firstTime) / count : null;
    }

    /// <summary>Период для подсказки: до секунды — в миллисекундах, дольше — в секундах.</summary>
    public static string Format(TimeSpan period) => period < TimeSpan.FromSeconds(1)
        ? TextFormat.Number(period.TotalMilliseconds, 0) + " мс"
        : TextFormat.Number(period.TotalSeconds, 1) + " с";
}
