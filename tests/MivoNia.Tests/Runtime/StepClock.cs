using System.Diagnostics;

namespace MivoNia.Tests.Runtime;

/// <summary>
/// A test clock that stands still until <see cref="Advance"/> moves it; the timers it made that
/// fall due then fire on the thread pool, and the task it returns ends when they have run (with
/// what they set going up to its next wait).
/// </summary>
internal sealed class StepClock(DateTimeOffset start) : TimeProvider
{
    private readonly object sync = new();
    private readonly List<Timer> timers = [];
    private long ticks;

    public override long TimestampFrequency => TimeSpan.TicksPerSecond;

    public override long GetTimestamp() => Interlocked.Read(ref ticks);

    public override DateTimeOffset GetUtcNow() => start + TimeSpan.FromTicks(GetTimestamp());

    public override ITimer CreateTimer(TimerCallback callback, object? state, TimeSpan dueTime, TimeSpan period)
    {
        var timer = new Timer(this, callback, state);
        timer.Change(dueTime, period);
        return timer;
    }

    public Task Advance(TimeSpan step)
    {
        List<Timer> due;
        lock (sync)
        {
            var now = Interlocked.Add(ref ticks, step.Ticks);
            due = [.. timers.Where(timer => timer.Due <= now)];
            foreach (var timer in due)
            {
                if (timer.Period > 0) timer.Due = now + timer.Period;
                else timers.Remove(timer);
            }
        }
        return Task.WhenAll(due.Select(timer => Task.Run(() => timer.Callback(timer.State))));
    }

    private sealed class Timer(StepClock clock, TimerCallback callback, object? state) : ITimer
    {
        public TimerCallback Callback => callback;
        public object? State => state;
        public long Due { get; set; }
        public long Period { get; private set; }

        public bool Change(TimeSpan dueTime, TimeSpan period)
        {
            lock (clock.sync)
            {
                clock.timers.Remove(this);
                if (dueTime == Timeout.InfiniteTimeSpan) return true;
                Due = clock.GetTimestamp() + dueTime.Ticks;
                Period = period == Timeout.InfiniteTimeSpan ? 0 : period.Ticks;
                clock.timers.Add(this);
            }
            return true;
        }

        public void Dispose() => Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);

        public ValueTask DisposeAsync()
        {
            Dispose();
            return ValueTask.CompletedTask;
        }
    }
}

/// <summary>
/// Runs a demo runtime and its simulators in lock step on a <see cref="StepClock"/>: each step
/// moves the simulators and the clock on by <see cref="Step"/>, then waits until the module's poll
/// at the new moment has gone through the runtime's pipeline. A trial program's minutes pass in
/// seconds, and polls stay <see cref="Step"/> apart on the clock however busy the machine is; the
/// clock runs at most <see cref="MaxRate"/> times faster than real time, so that what the runtime
/// does between its waits (a file written, a command sent) takes no more than a little clock time.
/// </summary>
internal sealed class Lockstep : IAsyncDisposable
{
    /// <summary>The step: the demo module's poll interval, and a trial's tick.</summary>
    public static readonly TimeSpan Step = TimeSpan.FromMilliseconds(100);

    public const int MaxRate = 50;

    private readonly SemaphoreSlim polled = new(0);
    private readonly CancellationTokenSource stop = new();
    private readonly IDisposable subscription;
    private readonly Task loop;
    private long seen = -1;

    public Lockstep(DemoRuntime demo, StepClock clock)
    {
        subscription = demo.Runtime.Pipeline.Subscribe(int.MaxValue, "lockstep", update =>
        {
            if (!update.IsNewPoll || update.State.Data is not { } data) return;
            Interlocked.Exchange(ref seen, data.Snapshot.Monotonic);
            polled.Release();
        });
        loop = Task.Run(async () =>
        {
            var started = clock.GetTimestamp();
            var real = Stopwatch.StartNew();
            while (!stop.IsCancellationRequested)
            {
                while (clock.GetElapsedTime(started) > real.Elapsed * MaxRate) await Task.Delay(1);
                foreach (var plc in demo.Site.Simulators) plc.Step(Step);
                // What the step sets going (a trial's tick, a poll) runs before the next step.
                await Task.WhenAny(clock.Advance(Step), Task.Delay(200));
                // A module without a link polls nothing: a short wait, and the time goes on. A linked one
                // is waited for longer, so a slow machine's polls are not skipped.
                var wait = TimeSpan.FromMilliseconds(demo.Device.State.IsConnected ? 1000 : 50);
                while (Interlocked.Read(ref seen) < clock.GetTimestamp() && !stop.IsCancellationRequested && await polled.WaitAsync(wait))
                {
                }
            }
        });
    }

    public async ValueTask DisposeAsync()
    {
        stop.Cancel();
        polled.Release();
        await loop;
        subscription.Dispose();
    }
}
