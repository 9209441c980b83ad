using MivoNia.Core;
using MivoNia.Core.Archive;
using MivoNia.Core.Model;
using MivoNia.Core.Site;

namespace MivoNia.Runtime.Archive;

/// <summary>Событие условия архива: сработало или снято. Несёт ключ источника, ключ события и текст записи.</summary>
internal sealed record TriggerEvent(string SourceKey, ArchiveEventKind Reason, string Key, string Text);

/// <summary>
/// Следит за условиями записи в архив. Измеренное значение вышло за порог и продержалось заданное время —
/// условие сработало. Значение продержалось в норме <see cref="ClearAfter"/> — условие снято.
/// Состояние ведётся отдельно на каждое условие и каждый его источник. Переходы «сработало» и «снято»
/// возвращаются вызывающему.
/// </summary>
internal sealed class ArchiveTriggerMonitor
{
    /// <summary>
    /// State per condition and source, keyed "trigger id|source key" and case-insensitive. Check
    /// and Close remove entries, so the count only covers conditions still being watched.
    /// </summary>
    private readonly Dictionary<string, State> states = new(StringComparer.OrdinalIgnoreCase);

    public int ActiveCount => states.Values.Count(state => state.Active);

    /// <summary>
    /// Проверяет условия одного источника по его измерениям текущего цикла. Условия этого источника,
    /// которых больше нет в списке, закрываются и забываются.
    /// </summary>
    /// <param name="triggers">Условия этого источника.</param>
    /// <param name="sourceKey">Ключ источника; входит в ключ состояния и события.</param>
    /// <param name="values">Измерения цикла; <c>null</c> — данных нет, сработавшие условия снимаются.</param>
    public List<TriggerEvent> Check(IEnumerable<ArchiveTrigger> triggers, string sourceKey, string sourceLabel, PowerValues? values, DateTimeOffset time)
    {
        var events = new List<TriggerEvent>();
        // Collects keys seen in this call. After the loop, states of this source missing from it
        // are closed and dropped.
        var present = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var trigger in triggers)
        {
            // С ключом источника: одно и то же условие на разных источниках — разные события и записи.
            var key = $"{trigger.Id}|{sourceKey}";
            present.Add(key);
            // A changed signature replaces the state entirely, so the delay timer and the worst
            // value start over.
            if (!states.TryGetValue(key, out var state) || state.Signature != trigger.Signature)
            {
                // Условие новое или перенастроено: прежнее срабатывание закрывается.
                if (state is { Active: true })
                {
                    events.Add(Cleared(state, time, "условие изменено в настройках"));
                }
                states[key] = state = new State(trigger.Clone(), sourceKey);
            }

            // Refreshed on every call, so event texts use the latest label even for an existing
            // state.
            state.Label = sourceLabel;
            bool? outcome = null;
            var measured = double.NaN;
            var phases = Array.Empty<double>();
            if (values is not null)
            {
                outcome = TriggerMath.Evaluate(state.Trigger, values, out measured, out phases);
            }

            if (outcome is null)
            {
                // Значения нет — о нарушении судить нельзя: сработавшее условие снимается, состояние сбрасывается.
                if (state.Active)
                {
                    events.Add(Cleared(state, time, "нет данных"));
                }

                state.Reset();
                continue;
            }

            if (outcome == true)
            {
                // Any out-of-limits value restarts the normal run, so clearing needs ClearAfter of
                // uninterrupted normal values.
                state.NormalSince = null;
                // Запоминается наихудшее по условию значение за время нарушения.
                if (TriggerMath.IsWorse(state.Trigger.Condition, state.Trigger.Threshold, state.Trigger.High, measured, state.Worst))
                {
                    state.Worst = measured;
                }

                if (!state.Active)
                {
                    // Set only by the first violating sample. With DelayS 5 and violations at 0, 3
                    // and 6 s, the condition is raised at 6 s. With DelayS 0 it is raised on the
                    // first sample.
                    state.Since ??= time;
                    if (time - state.Since.Value >= TimeSpan.FromSeconds(state.Trigger.DelayS))
                    {
                        state.Active = true;
                        state.RaisedAt = time;
                        events.Add(new TriggerEvent(sourceKey, ArchiveEventKind.TriggerRaised, state.EventKey,
                            $"{state.Label}: {state.Trigger.Describe()} — сработало; {ValuesText(state.Trigger, phases)}."));
                    }
                }
            }
            else
            {
                if (state.Active)
                {
                    state.NormalSince ??= time;
                    // With ClearAfter of 1 s, normal values at 10.0 and 10.5 s keep the condition
                    // raised. A normal value at 11.0 s clears it.
                    if (time - state.NormalSince.Value >= ClearAfter)
                    {
                        events.Add(Cleared(state, time, null));
                        state.Reset();
                    }
                }
                else
                {
                    // A normal value before raising drops a pending Since, so the delay must be
                    // met by one continuous violation.
                    state.Reset();
                }
            }
        }

        // Условия этого источника, которых больше нет в списке, закрываются и забываются.
        foreach (var (key, state) in states.Where(pair => pair.Value.SourceKey.Equals(sourceKey, StringComparison.OrdinalIgnoreCase)
                                                          && !present.Contains(pair.Key)).ToArray())
        {
            if (state.Active)
            {
                events.Add(Cleared(state, time, "условие отключено или удалено"));
            }

            // Removing is allowed here because the loop walks a copy taken by ToArray.
            states.Remove(key);
        }

        return events;
    }

    /// <summary>Закрывает сработавшие условия <paramref name="sourceKey"/> (<c>null</c> — всех).</summary>
    public List<TriggerEvent> Close(string? sourceKey, DateTimeOffset time, string reason)
    {
        var events = new List<TriggerEvent>();
        foreach (var (key, state) in states.Where(pair => sourceKey is null || pair.Value.SourceKey.Equals(sourceKey, StringComparison.OrdinalIgnoreCase)).ToArray())
        {
            if (state.Active)
            {
                events.Add(Cleared(state, time, reason));
            }

            // Inactive states are dropped too, so the next Check starts these conditions from
            // scratch.
            states.Remove(key);
        }

        return events;
    }

    /// <summary>Сколько значение должно непрерывно держаться в норме, чтобы сработавшее условие сняли.</summary>
    public static readonly TimeSpan ClearAfter = TimeSpan.FromSeconds(1);

    private sealed class State(ArchiveTrigger trigger, string sourceKey)
    {
        public ArchiveTrigger Trigger { get; } = trigger;
        /// <summary>Источник, чьи измерения проверяет условие.</summary>
        public string SourceKey { get; } = sourceKey;
        public string Signature { get; } = trigger.Signature;
        /// <summary>Ключ события: условие и источник.</summary>
        public string EventKey { get; } = $"trigger:{trigger.Id}:{sourceKey}";
        public string Label { get; set; } = string.Empty;
        public bool Active { get; set; }
        /// <summary>Момент, с которого условие нарушается непрерывно (не сработало).</summary>
        public DateTimeOffset? Since { get; set; }
        /// <summary>Момент, с которого значение непрерывно в норме, пока условие сработало.</summary>
        public DateTimeOffset? NormalSince { get; set; }
        public DateTimeOffset? RaisedAt { get; set; }
        /// <summary>Наихудшее по условию значение, пока сработало — попадает в «снято».</summary>
        public double Worst { get; set; } = double.NaN;

        /// <summary>
        /// Trigger and Label are kept; only timing and the worst value are cleared.
        /// </summary>
        public void Reset()
        {
            Active = false;
            Since = null;
            NormalSince = null;
            RaisedAt = null;
            Worst = double.NaN;
        }
    }

    /// <summary>
    /// Only builds the event. The caller must reset or remove the state afterwards.
    /// </summary>
    private static TriggerEvent Cleared(State state, DateTimeOffset time, string? reason)
    {
        var trigger = state.Trigger;
        var unit = TriggerMath.Unit(trigger.Quantity);
        var worseName = trigger.Condition switch
        {
            TriggerCondition.Below => "минимум",
            TriggerCondition.Above => "максимум",
            _ => "крайнее значение",
        };
        var details = new List<string>();
        if (state.RaisedAt is { } raised)
        {
            details.Add("длилось " + Duration(time - raised));
        }

        // NaN means no violating value was recorded, so the extreme is left out of the text.
        if (double.IsFinite(state.Worst))
        {
            details.Add(worseName + " " + TriggerMath.Format(state.Worst) + (unit.Length > 0 ? " " + unit : string.Empty));
        }

        var note = reason is null ? string.Empty : $" ({reason})";
        return new TriggerEvent(state.SourceKey, ArchiveEventKind.TriggerCleared, state.EventKey,
            $"{state.Label}: {trigger.Describe()} — снято{note}{(details.Count > 0 ? "; " + string.Join(", ", details) : string.Empty)}.");
    }

    /// <summary>
    /// Phases are paired with quantity names by index, so there must be at least as many phases as
    /// names.
    /// </summary>
    private static string ValuesText(ArchiveTrigger trigger, double[] phases)
    {
        var unit = TriggerMath.Unit(trigger.Quantity);
        var suffix = unit.Length > 0 ? " " + unit : string.Empty;
        if (phases.Length == 1)
        {
            return TriggerMath.Caption(trigger.Quantity) + " = " + Number(phases[0]) + suffix;
        }

        var names = TriggerMath.Quantities(trigger.Quantity).Select(quantity => quantity.ToString()).ToArray();
        return string.Join(", ", names.Select((name, index) => name + " " + Number(phases[index]))) + suffix;
    }

    internal static string Number(double value) =>
        double.IsFinite(value) ? TriggerMath.Format(value) : "—";

    internal static string Duration(TimeSpan span)
    {
        // A negative span, as when the clock goes back, is shown as zero.
        if (span < TimeSpan.Zero)
        {
            span = TimeSpan.Zero;
        }

        if (span < TimeSpan.FromMinutes(1))
        {
            return span.TotalSeconds.ToString("0.#", TextFormat.Culture) + " с";
        }

        // Under a minute, at most one decimal place is shown. For example, 90 s gives "1 мин 30
        // с", and 3725 s gives "1 ч 2 мин" with the seconds dropped.
        return span < TimeSpan.FromHours(1)
            ? $"{(int)span.TotalMinutes} мин {span.Seconds} с"
            : $"{(int)span.TotalHours} ч {span.Minutes} мин";
    }
}
