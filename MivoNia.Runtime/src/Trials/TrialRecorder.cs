using System.Collections.Generic;
using System.Linq;
using MivoNia.Core.Codes;
using MivoNia.Core.Model;
using MivoNia.Core.Trials;
using MivoNia.Runtime.Devices;
using MivoNia.Runtime.Groups;
using MivoNia.Runtime.Pipeline;

namespace MivoNia.Runtime.Trials;

/// <summary>Поток опоросов узла испытания: быстрая история (FastHistoryS секунд) и архив постоянного режима с шагом 1 с.</summary>
internal sealed class TrialRecorder : System.IDisposable
{
    private readonly GroupController group;
    private readonly IDeviceLink[] meterDevices;
    private readonly System.TimeProvider clock;
    private readonly long started;
    private readonly object sync = new();
    private readonly System.Collections.Generic.Queue<TrialSample> fast = new();
    private readonly System.Collections.Generic.List<TrialSample> seconds = [];
    private readonly double historyS;
    /// <summary>
    /// Starts at -1 so the first sample always opens a new second, since poll times are never
    /// negative.
    /// </summary>
    private long currentSecond = -1;
    /// <summary>
    /// Holds the latest reading of the open second. It reaches the archive only when a later second
    /// begins, so each archived second keeps its last reading.
    /// </summary>
    private TrialSample? currentSecondSample;
    private double lastSampleS;
    private double lastUsableS;
    private bool disposed;
    private readonly System.IDisposable subscription;

    public TrialRecorder(GroupController group, double historyS, System.TimeProvider clock, StatePipeline pipeline)
    {
        this.group = group;
        this.historyS = historyS;
        this.clock = clock;
        started = clock.GetTimestamp();
        // Distinct so that a device shared by several meters is matched once.
        meterDevices = [.. group.Measurement.Meters.Select(static meter => meter.Device).Distinct()];
        subscription = pipeline.Subscribe(StatePipeline.TrialsOrder, "отсчёты испытания", update =>
        {
            if (update.IsNewPoll && meterDevices.Contains(update.Device)) { OnState(update.Device, update.State, update.StateOf); }
        });
    }

    public double Elapsed => clock.GetElapsedTime(started).TotalSeconds;

    /// <summary>Время по монотонным часам прибора, тактов свежего опроса; при массе,
    /// внеочередном чтении и счётчике, сброшенном с питанием, берется дата получения.</summary>
    private double PollTime(DeviceRuntimeState state) =>
        state.Data?.Snapshot.Monotonic is { } ticks && ticks >= started
            ? clock.GetElapsedTime(started, ticks).TotalSeconds
            : Elapsed;

    public double LastSampleS { get { lock (sync) { return lastSampleS; } } }

    public double LastUsableS { get { lock (sync) { return lastUsableS; } } }

    public event System.Action<TrialSample>? FastSample;

    public System.Collections.Generic.List<TrialSample> SecondsSince(double fromS)
    {
        lock (sync)
        {
            // Lower-bound binary search. It relies on the archive being sorted by TimeS, which the
            // clamp in OnState keeps.
            int lo = 0, hi = seconds.Count;
            while (lo < hi)
            {
                int mid = (lo + hi) / 2;
                // The 1e-9 tolerance keeps a sample whose time equals fromS up to rounding.
                if (seconds[mid].TimeS < fromS - 1e-9) { lo = mid + 1; } else { hi = mid; }
            }
            // GetRange returns a new list, so the caller can iterate it outside the lock.
            return seconds.GetRange(lo, seconds.Count - lo);
        }
    }

    /// <summary>Секундные отсчёты начиная с позиции <paramref name="index"/> и общая
    /// длина — одна атомарная выборка для потоковых потребителей, чтобы они не разминулись
    /// при добавлении с другого потока.</summary>
    public System.Collections.Generic.List<TrialSample> SecondsFrom(int index, out int count)
    {
        lock (sync)
        {
            count = seconds.Count;
            // If the index is at or past the end, the list is empty but count still gives the
            // length, so the caller can resume from count.
            return index >= seconds.Count ? [] : seconds.GetRange(index, seconds.Count - index);
        }
    }

    /// <summary>Последний завершённый секундный отсчёт, без строки текущей секунды.</summary>
    public TrialSample? LastSecond
    {
        get { lock (sync) { return seconds.Count == 0 ? null : seconds[^1]; } }
    }

    public System.Collections.Generic.List<TrialSample> FastBetween(double fromS, double toS)
    {
        lock (sync)
        {
            // The queue only holds the last historyS seconds, so a range reaching further back
            // returns only what is left.
            return [.. fast.Where(sample => sample.TimeS >= fromS - 1e-9 && sample.TimeS <= toS + 1e-9)];
        }
    }

    /// <summary>Отписывает поток опроса узла, после этого отсчёты больше не накапливаются.</summary>
    public void Dispose()
    {
        // Only the first call goes on. The unsubscribe runs outside the lock.
        lock (sync) { if (disposed) { return; } disposed = true; }
        subscription.Dispose();
    }

    private void OnState(IDeviceLink device, DeviceRuntimeState state, System.Func<IDeviceLink, DeviceRuntimeState> stateOf)
    {
        if (!state.CanUseData) { return; }
        lock (sync) { if (disposed) { return; } }
        // Uses the incoming state for this device and the current state of every other meter
        // device.
        MeasurementState computed = group.Measurement.Compute(other => other == device ? state : stateOf(other));
        if (!computed.HasData) { return; }
        // Отсчёт уже измененного прибора судит только свежий опрос — иначе старый отсчёт
        // эталона или путь со старой секцией срабатывал бы на прибывших созвучные ему
        // показания измеряемого прибора.
        if (computed.Reference is { Meter.HasRefresh: true } reference
            && (reference.Device != device || reference.ReadingOf(state)?.IsNew != true))
        {
            return;
        }
        double time = PollTime(state);
        // Keeps times non-decreasing. For example, if the last sample was at 12.40 and this poll
        // gives 12.35, the sample is stored at 12.40.
        lock (sync) { if (time < lastSampleS) { time = lastSampleS; } }
        // Fast values are used when present, otherwise the per-second values.
        TrialSample sample = Build(time, computed.Fast ?? computed.Sec1);

        // Историю отдаем по одной атомарной выборке потоковым потребителям, чтобы
        // индекс не разошелся со списком при добавлении отсчёта с другого потока.
        lock (sync)
        {
            fast.Enqueue(sample);
            // With historyS = 302 and time = 400, samples before 98 s are dropped.
            while (fast.Count > 0 && fast.Peek().TimeS < time - historyS) { fast.Dequeue(); }

            // A reading at 12.7 s falls into second 12.
            long second = (long)System.Math.Floor(time);
            if (second != currentSecond)
            {
                if (currentSecondSample is { } completed) { seconds.Add(completed); }
                currentSecond = second;
            }
            // Текущая секунда иначе вовсе не видна кадру: показания фиксируются в коллекцию
            // только после того, как секунда закроется.
            currentSecondSample = Build(time, computed.Sec1);
            lastSampleS = time;
            // lastUsableS advances if either the fast or the per-second sample passes IsUsable.
            if (TrialGuards.IsUsable(sample) || TrialGuards.IsUsable(currentSecondSample.Value)) { lastUsableS = time; }
        }

        // Handlers run after the lock is released.
        FastSample?.Invoke(sample);
    }

    internal static TrialSample Build(double time, PowerValues values)
    {
        // Missing quantities become NaN, not null, so consumers must test for NaN.
        static double Value(double? value) => value ?? double.NaN;
        return new TrialSample(time,
            Value(values[Quantity.Uab]), Value(values[Quantity.Ubc]), Value(values[Quantity.Uca]),
            Value(values[Quantity.Ia]), Value(values[Quantity.Ib]), Value(values[Quantity.Ic]),
            Value(values.P), Value(values.Q), Value(values.F),
            Value(values[Quantity.ThdUa]), Value(values[Quantity.ThdUb]), Value(values[Quantity.ThdUc]),
            Value(values[Quantity.ThdIa]), Value(values[Quantity.ThdIb]), Value(values[Quantity.ThdIc]),
            Value(values[Quantity.Ua]), Value(values[Quantity.Ub]), Value(values[Quantity.Uc]),
            Value(values[Quantity.Udc]), Value(values[Quantity.Idc]));
    }
}
