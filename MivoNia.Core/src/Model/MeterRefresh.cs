using MivoNia.Core.Registers;

namespace MivoNia.Core.Model;

/// <summary>
/// Счётчик обновлений прибора, сравниваемый между снимками.
/// </summary>
public sealed record MeterRefresh
{
    /// <summary>Верхняя оценка шага счётчика между двумя опросами одного устройства.</summary>
    public const int MaxStep = 1000;

    /// <summary>
    /// Пауза, по истечении которой показания для оператора помечаются устаревшими.
    /// </summary>
    public static readonly TimeSpan StaleAfter = TimeSpan.FromSeconds(3);

    public ushort Counter { get; init; }

    /// <summary>
    /// Число обновлений за секунду, если прибор его даёт.
    /// </summary>
    public ushort? PerSecond { get; init; }

    /// <summary>Регистр изменился и значения в снимке достоверны.</summary>
    public bool IsNew { get; init; }

    /// <summary>Первый снимок — сравнивать не с чем.</summary>
    public bool IsFirst { get; init; }

    /// <summary>
    /// The first snapshot never counts as a change, even when it is usable.
    /// </summary>
    public bool IsChanged => IsNew && !IsFirst;

    /// <summary>Момент последнего удачного обновления по монотонным часам ПК — с ним можно вычитать.</summary>
    public long FreshMonotonic { get; init; }

    public DateTimeOffset FreshTime { get; init; }

    /// <summary>Сколько показания не меняются.</summary>
    public TimeSpan Unchanged { get; init; }

    public TimeSpan? Gap { get; init; }

    /// <summary>Шаг счётчика с прошлого снимка; шаг больше <see cref="MaxStep"/> считается нулевым.</summary>
    public int Step { get; init; }

    /// <summary>
    /// Readings become stale at exactly StaleAfter, which is 3 s.
    /// </summary>
    public bool IsStale => Unchanged >= StaleAfter;

    /// <summary>Сравнить показание с предыдущим.</summary>
    public static MeterRefresh Next(
        MeterRefresh? previous, ushort counter, ushort? perSecond, bool usable, RegisterSnapshot snapshot)
    {
        // The first reading has nothing to compare against, so Unchanged and Step stay zero.
        if (previous is null)
            return new MeterRefresh
            {
                Counter = counter, PerSecond = perSecond, IsNew = usable, IsFirst = true,
                FreshMonotonic = snapshot.Monotonic, FreshTime = snapshot.Timestamp,
            };
        var advanced = counter != previous.Counter;
        // The ushort subtraction wraps: going from 65530 to 4 gives a step of 10.
        var stepRaw = (ushort)(counter - previous.Counter);
        // A wrapped step above MaxStep, such as after the counter moves backwards, is treated as
        // no step.
        var step = !advanced || stepRaw > MaxStep ? 0 : stepRaw;
        var known = Elapsed(previous.FreshMonotonic, previous.FreshTime, snapshot);
        // A counter that changes while the reading is unusable falls through to the branch below
        // and keeps accumulating unchanged time.
        if (advanced && usable)
            return new MeterRefresh
            {
                Counter = counter, PerSecond = perSecond, IsNew = true,
                FreshMonotonic = snapshot.Monotonic, FreshTime = snapshot.Timestamp,
                Gap = known, Step = step,
            };
        // Та же картина — накопленное время не сбрасывается, иначе тишину не видно.
        return new MeterRefresh
        {
            Counter = counter, PerSecond = perSecond, IsNew = false,
            FreshMonotonic = previous.FreshMonotonic, FreshTime = previous.FreshTime,
            Unchanged = known, Step = step,
        };
    }

    private static TimeSpan Elapsed(long monotonic, DateTimeOffset time, RegisterSnapshot snapshot)
    {
        // The monotonic clock is used only when both readings have one. Otherwise wall-clock
        // timestamps are used, and a negative difference is clamped to zero.
        var delta = monotonic != 0 && snapshot.Monotonic != 0
            ? TimeSpan.FromSeconds((snapshot.Monotonic - monotonic) / (double)snapshot.MonotonicFrequency)
            : snapshot.Timestamp - time;
        return delta > TimeSpan.Zero ? delta : TimeSpan.Zero;
    }
}

/// <summary>Перевод сравнения со снимком в текст для панели.</summary>
public static class MeterRefreshText
{
    /// <summary>Порог устаревания в целых секундах.</summary>
    public static string Threshold => Seconds(MeterRefresh.StaleAfter);

    /// <summary>
    /// The seconds in the text are floored from Unchanged, so 3.9 s shows as 3.
    /// </summary>
    public static string Stale(MeterRefresh refresh)
        => "показания не обновляются " + Seconds(refresh.Unchanged) + " с — ПЛК не получает новых данных от прибора";

    /// <summary>
    /// Целые секунды с округлением вниз: показание не должно показывать больше времени,
    /// чем прошло.
    /// </summary>
    public static string Seconds(TimeSpan duration)
        => ((long)Math.Floor(duration.TotalSeconds)).ToString(TextFormat.Culture);

    public static string Duration(TimeSpan duration) => TextFormat.Fixed(duration.TotalSeconds, 1);
}
