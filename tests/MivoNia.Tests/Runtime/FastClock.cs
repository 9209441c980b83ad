using System.Diagnostics;

namespace MivoNia.Tests.Runtime;

/// <summary>
/// A test clock that runs <c>rate</c> times faster than real time: its time, timestamps and timers
/// all advance together, so a runtime and a simulator given this clock live through a trial's
/// minutes in seconds, with none of their own timing changed.
/// </summary>
internal sealed class FastClock(double rate) : TimeProvider
{
    private readonly long origin = Stopwatch.GetTimestamp();
    private readonly DateTimeOffset start = DateTimeOffset.UtcNow;

    public override long GetTimestamp() => origin + (long)((Stopwatch.GetTimestamp() - origin) * rate);

    public override DateTimeOffset GetUtcNow() => start + Stopwatch.GetElapsedTime(origin) * rate;

    public override ITimer CreateTimer(TimerCallback callback, object? state, TimeSpan dueTime, TimeSpan period) =>
        new Timer(this, System.CreateTimer(callback, state, Real(dueTime), Real(period)));

    private TimeSpan Real(TimeSpan span) => span == Timeout.InfiniteTimeSpan ? span : span / rate;

    private sealed class Timer(FastClock clock, ITimer inner) : ITimer
    {
        public bool Change(TimeSpan dueTime, TimeSpan period) => inner.Change(clock.Real(dueTime), clock.Real(period));

        public void Dispose() => inner.Dispose();

        public ValueTask DisposeAsync() => inner.DisposeAsync();
    }
}
