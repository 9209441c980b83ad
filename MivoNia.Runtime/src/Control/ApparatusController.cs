/*
 * Decides whether an operator command to one switching apparatus may be sent now, and sends it
 * through the device link. Block runs its checks against the device's current runtime state in a
 * fixed order and returns the first refusal text. SendCommandAsync runs Block again for the
 * requested command and, for an Off command, marks the fed input sections as operator-off. It then
 * hands the device a command whose Conditions list re-checks external locks, remote mode, section
 * load, apparatus state and interlocks at write time, and the marks are rolled back if the write
 * throws. ControlLock is a separate single-owner lock whose leases free it when disposed, with the
 * holder's reason readable meanwhile.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MivoNia.Core;
using MivoNia.Core.Codes;
using MivoNia.Core.Model;
using MivoNia.Runtime.Devices;

namespace MivoNia.Runtime.Control
{
    /// <summary>
    /// Командное управление коммутационным аппаратом (КСО, автомат, вентилятор): состояние
    /// аппарата, доступная команда, причина отказа и подача команды включения или отключения
    /// с условиями, которые проверяются перед записью.
    /// </summary>
    public sealed class ApparatusController
    {
        /// <summary>
        /// Built with the device link, the apparatus description and the inputs whose external
        /// locks and step sections the checks below consult.
        /// </summary>
        internal ApparatusController(IDeviceLink device, ApparatusModel apparatus,
            IReadOnlyList<InputControl> inputs)
        {
            Device = device;
            Apparatus = apparatus;
            Inputs = inputs;
        }

        public IDeviceLink Device { get; }
        public ApparatusModel Apparatus { get; }
        /// <summary>Входы, на которых учитывается нагрузка и внешние замки этого аппарата.</summary>
        public IReadOnlyList<InputControl> Inputs { get; }

        /// <summary>
        /// Fans are labelled by their name and other kinds by their place text, each prefixed with
        /// the device name and a middle dot.
        /// </summary>
        public string Title => Apparatus.View == ApparatusView.Fan
            ? $"{Device.Device.Name} · {Apparatus.Name}"
            : $"{Device.Device.Name} · {Apparatus.PlaceText}";

        /// <summary>Данные аппарата на устройстве; null — данными пользоваться нельзя.</summary>
        public ApparatusData? Data
        {
            get
            {
                var state = Device.State;
                // Apparatus.Index selects this apparatus's entry in the device data list, and the
                // entry is read only when the state says the data is usable.
                return state.CanUseData ? state.Data!.Apparatus[Apparatus.Index] : null;
            }
        }

        /// <summary>
        /// Null both when Data is null and when the device reports no command for the current
        /// state.
        /// </summary>
        public ApparatusCommand? AvailableCommand => Data?.AvailableCommand;
        /// <summary>null — команду можно подать сейчас; иначе — причина отказа.</summary>
        public string? CommandBlock => Block(Device.State);

        /// <summary>Отказ лишь потому, что команда выполняется только вручную.</summary>
        public bool IsManualOnly => CommandBlock == ManualOnly(Apparatus.View);

        /// <summary>
        /// The load text uses the current device state and only the step sections this apparatus
        /// feeds.
        /// </summary>
        public string LoadText() => SwitchLoad.Text(Device.State, Apparatus.Sections);

        /// <summary>Снять нагрузку; возвращает текст ответа. Без заданного сценария снять нагрузку нечем.</summary>
        public Task<string> UnloadAsync(CancellationToken cancellationToken = default)
            => Unloader?.Invoke(cancellationToken) ?? Task.FromResult("снятие нагрузки здесь недоступно.");

        /// <summary>
        /// Set from inside the assembly; while it is null, UnloadAsync answers with a fixed text
        /// and does nothing else.
        /// </summary>
        internal Func<CancellationToken, Task<string>>? Unloader { get; set; }

        /// <summary>Подать команду аппарату; при отказе — <see cref="ControlBlockedException"/>
        /// с причиной для человека. <paramref name="loadNote"/> — пояснение, если команда
        /// подаётся под нагрузкой; оно попадает в текст действия.</summary>
        public async Task SendCommandAsync(ApparatusCommand requested, string? loadNote = null,
            CancellationToken cancellationToken = default)
        {
            // The text for a missing command description uses the named object, while Block uses
            // the instrumental form for the same case.
            if (Apparatus.Command is not { } command)
                throw new ControlBlockedException(
                    $"Для {NamedObject} не задана команда управления.");

            // Passing the requested command also refuses the write when the device now offers a
            // different command from the one the operator picked.
            if (Block(Device.State, requested) is { } block)
                throw new ControlBlockedException(block);

            var load = loadNote == null ? string.Empty : " под нагрузкой (" + loadNote + ")";
            // Example: an Off request to a breaker named Q1 with loadNote «ступень 1» gives
            // «команда отключения автомата Q1 под нагрузкой (ступень 1)».
            var action = "команда " + Genitive(requested) + " " + Object + load;
            // The target is the text of the device's source reference, not the apparatus; the
            // apparatus id and command key travel in Fields.
            var target = SourceRef.Device(Device.Device.Id).ToString();

            // При отключении (кроме вентилятора) нагрузка секций помечается отключённой ещё
            // до команды; если команда не прошла, отметка снимается.
            var markOff = requested == ApparatusCommand.Off && Apparatus.View != ApparatusView.Fan;
            // Because the mark is set before the await, anything reading the inputs while the
            // write is in flight already sees those sections as off.
            if (markOff) MarkOff(set: true);

            try
            {
                // The write goes to the configured address with the words the command description
                // yields for this request, and it is tagged as an operator control write. Its
                // conditions are built for this exact command.
                await Device.ExecuteAsync(new DeviceCommand
                {
                    Address = command.Address,
                    Words = command.Words(requested).ToArray(),
                    Kind = WriteKind.Control,
                    Source = CommandSource.Operator,
                    Action = action,
                    Title = Title,
                    Target = target,
                    Fields = new Dictionary<string, string>(StringComparer.Ordinal)
                    {
                        ["apparatus"] = Apparatus.Id,
                        ["command"] = ApparatusRoles.ToKey(requested)
                    },
                    Conditions = Conditions(requested)
                }, cancellationToken).ConfigureAwait(false);
            }
            catch
            {
                // Any exception, including cancellation, clears the marks set above so the
                // sections do not stay marked off, and the same exception is rethrown.
                if (markOff) MarkOff(set: false);
                throw;
            }
        }

        /// <summary>Отметить (или снять отметку) отключённой нагрузки на секциях входов,
        /// которые питает этот аппарат.</summary>
        private void MarkOff(bool set)
        {
            foreach (var section in Apparatus.Sections)
            {
                // Inputs are matched to a section by object identity of the underlying input. A
                // section whose input is not among Inputs is skipped.
                var input = Inputs.FirstOrDefault(item => ReferenceEquals(item.Input, section.Input));
                if (input is null) continue;
                // The display name goes to both calls, so a clear undoes the mark that the
                // matching set placed on the same step range.
                if (set) input.MarkOperatorOff(section.FirstStep, section.StepCount, Apparatus.DisplayName);
                else input.ClearOperatorOff(section.FirstStep, section.StepCount, Apparatus.DisplayName);
            }
        }

        /// <summary>Почему команду сейчас подать нельзя; null — можно.</summary>
        /// <param name="requested">Запрошенная команда; null — любая доступная.</param>
        private string? Block(DeviceRuntimeState state, ApparatusCommand? requested = null)
        {
            // The checks run from configuration to live state and the first failing one wins. The
            // external lock test comes before the connection test, so a lock is reported even
            // while the device is offline.
            if (Apparatus.Command is not { } command)
                return "Команда управления " + Instrumental + " не задана в конфигурации.";

            // Внешний замок на любом входе запрещает команду.
            foreach (var input in Inputs)
                if (input.ExternalLock is { } externalLock)
                    return externalLock;

            if (!state.IsConnected)
                return $"Нет связи с устройством «{Device.Device.Name}».";
            // An observer connection is refused with the text ControlGuards builds for this
            // device.
            if (state.Role == ConnectionRole.Observer)
                return ControlGuards.ObserverBlock(Device.Device);
            if (!state.DataValid || state.Data is null)
                return $"Данные устройства «{Device.Device.Name}» недостоверны.";
            // From here state.Data is known to be non-null, so its control mode and apparatus list
            // are read directly.
            if (!StateTexts.IsRemote(state.Data.ControlMode))
                return $"На устройстве «{Device.Device.Name}» не включено дистанционное " +
                       $"управление (сейчас: {StateTexts.ToText(state.Data.ControlMode)}).";

            // Only active (resistive) sections count as load; sections of other kinds never block.
            if (Apparatus.BlockWhenLoaded)
            {
                // Every loaded active section is collected, so the refusal lists all their titles
                // joined by commas, not just the first.
                var loaded = Apparatus.Sections
                    .Where(section => section.Kind == LoadKind.Active &&
                                      IsLoaded(section, state.Data))
                    .Select(section => section.Title)
                    .ToArray();
                if (loaded.Length != 0)
                    return Apparatus.View == ApparatusView.Fan
                        ? "Ручное управление вентиляторами недоступно: включена нагрузка (" +
                          string.Join(", ", loaded) + ")."
                        : $"Ручное управление {Instrumental} недоступно: включена нагрузка " +
                        $"({string.Join(", ", loaded)}).";
            }

            // Read from the same state snapshot passed in, not from a fresh Device.State, so all
            // checks see one consistent state.
            var device = state.Data.Apparatus[Apparatus.Index];
            // When the device offers no command at all, its state text is quoted for fans and has
            // its first letter lowered for other kinds.
            if (device.AvailableCommand is not { } available)
                return Apparatus.View == ApparatusView.Fan
                    ? "Ручная команда недоступна в состоянии «" + device.StateText + "»."
                    : "Команда недоступна: " + LowerFirst(device.StateText) + ".";

            // With requested null, as for CommandBlock, this test is skipped and whatever command
            // is available is judged.
            if (requested is { } asked && asked != available)
            {
                // Состояние аппарата сменилось после того, как команда была выбрана.
                return $"Состояние {GenitiveNoun} изменилось; команда не отправлена.";
            }
            // This is the only place that returns the ManualOnly text, so IsManualOnly holds only
            // when every earlier check passed and the configured command does not cover the
            // available one.
            if (!command.Has(available))
                return ManualOnly(Apparatus.View);

            // Only the first active interlock forbidding the available command is reported. If the
            // command noun were «отключение» and the interlock text «Дверь открыта», the result
            // would be «Отключение невозможно: дверь открыта.»
            var blocking = device.ActiveInterlocks.FirstOrDefault(interlock =>
                interlock.Forbids == available);
            return blocking is null
                ? null
                : Capitalize(ApparatusViews.CommandNoun(Apparatus.View, available)) + " невозможно: " +
                  LowerFirst(blocking.Text) + ".";
        }

        /// <summary>Отказ для команды, которую дистанционно подать нельзя.</summary>
        public static string ManualOnly(ApparatusView view) => view switch
        {
            ApparatusView.Kso => "Включение только вручную: дистанционно КСО можно только " +
                                           "отключить (независимый расцепитель).",
            ApparatusView.Fan => "Пуск только вручную: дистанционно вентилятор можно только остановить.",
            _ => "Включение только вручную: дистанционно автомат можно только отключить (независимый расцепитель)."
        };

        /// <summary>Предмет команды в тексте действия.</summary>
        private string Object => Apparatus.View switch
        {
            ApparatusView.Kso => Apparatus.DisplayName,
            ApparatusView.Fan => "вентилятора",
            _ => "автомата " + Apparatus.Name,
        };

        /// <summary>Предмет команды с именем — в тексте, обращённом к оператору.</summary>
        private string NamedObject => Apparatus.View switch
        {
            ApparatusView.Kso => Apparatus.DisplayName,
            ApparatusView.Fan => "вентилятора «" + Apparatus.Name + "»",
            _ => "автомата «" + Apparatus.Name + "»",
        };

        /// <summary>
        /// Genitive name of the kind, used in the stale-state refusal here and in the write-time
        /// state condition.
        /// </summary>
        private string GenitiveNoun => Apparatus.View switch
        {
            ApparatusView.Kso => "КСО",
            ApparatusView.Fan => "вентилятора",
            _ => "автомата",
        };

        /// <summary>
        /// Instrumental form, used in the refusals about missing configuration and active load.
        /// </summary>
        private string Instrumental => Apparatus.View switch
        {
            ApparatusView.Kso => "КСО",
            ApparatusView.Fan => "вентилятором",
            _ => "автоматом",
        };

        /// <summary>Для вентилятора «пуска/останова», для выключателя «включения/отключения».</summary>
        private string Genitive(ApparatusCommand command)
            => Apparatus.View == ApparatusView.Fan
                ? command == ApparatusCommand.On ? "пуска" : "останова"
                : command == ApparatusCommand.On ? "включения" : "отключения";

    /// <summary>Условия, которые проверяются непосредственно перед записью команды.</summary>
    private IReadOnlyList<CommandCondition> Conditions(ApparatusCommand requested)
    {
        var device = Device.Device.Type;
        // The lambda reads the locks again each time it is evaluated, so a lock set after Block
        // passed still stops the write. It yields the first non-null lock text.
        var list = new List<CommandCondition>
        {
            // Внешний замок на любом входе.
            new LocalCondition(() => Inputs
                .Select(input => input.ExternalLock)
                .FirstOrDefault(external => external != null))
        };
        // Each CommandConditions helper may return null, and a null result simply adds no
        // condition.
        if (CommandConditions.RemoteMode(device) is { } remote)
            list.Add(remote);

        // One condition is added per step of every active section, over the same range IsLoaded
        // scans. A step switched on after Block passed therefore still refuses the write, naming
        // the section.
        if (Apparatus.BlockWhenLoaded)
            foreach (var section in Apparatus.Sections.Where(section => section.Kind == LoadKind.Active))
                for (var index = section.FirstStep;
                     index < section.FirstStep + section.StepCount;
                     index++)
                {
                    var why = Apparatus.View == ApparatusView.Fan
                        ? "Ручное управление вентиляторами недоступно: включена нагрузка (" +
                          section.Title + ")."
                        : $"Ручное управление {Instrumental} недоступно: включена нагрузка " +
                          $"({section.Title}).";
                    if (CommandConditions.StepNotOn(device, section.Input.StepStates[index], why) is { } stepCondition)
                        list.Add(stepCondition);
                }

        // Состояние аппарата должно по-прежнему допускать запрошенную команду.
        var states = Apparatus.StateEnum.Values
            .Where(value => value.Command == requested)
            .Select(value => value.Code)
            .ToArray();
        // Codes come from every state value whose Command equals the request. If two states both
        // offer Off, either code lets an Off write through.
        list.Add(new RegisterIn(Apparatus.StateAddress, ushort.MaxValue, states,
            "Состояние " + GenitiveNoun + " изменилось; команда не отправлена."));

        // Interlock conditions are added only when the device type has an alarm area. Block looks
        // at interlocks the data reports as active, while these take every configured interlock
        // forbidding the request and test its alarm bit using the device's byte order.
        if (device.Alarms is { } alarms)
            foreach (var interlock in Apparatus.Interlocks.Where(interlock => interlock.Forbids == requested))
            {
                if (CommandConditions.BitsClear(alarms, new[] { interlock.Bit }, device.ByteOrder,
                        Capitalize(ApparatusViews.CommandNoun(Apparatus.View, requested)) + " невозможно: " +
                        LowerFirst(interlock.Text) + ".") is { } condition)
                    list.Add(condition);
            }

        return list;
    }

        /// <summary>Включена ли хоть одна ступень секции.</summary>
        private static bool IsLoaded(StepSectionModel section, DeviceData data)
        {
            // Steps are read from the data entry at the section input's index over [FirstStep,
            // FirstStep + StepCount). For example, FirstStep 2 with StepCount 3 tests steps 2, 3
            // and 4, and StepCount 0 gives false.
            var states = data.Inputs[section.Input.Index].Steps;
            for (var index = section.FirstStep; index < section.FirstStep + section.StepCount; index++)
                if (states[index].IsOn) return true;
            return false;
        }

        /// <summary>
        /// Invariant culture keeps the case change independent of the machine's locale, and empty
        /// text is returned unchanged.
        /// </summary>
        private static string LowerFirst(string text)
            => text.Length == 0 ? text : char.ToLowerInvariant(text[0]) + text[1..];

        /// <summary>
        /// Same rules as LowerFirst; used for the start of refusal sentences.
        /// </summary>
        private static string Capitalize(string text)
            => text.Length == 0 ? text : char.ToUpperInvariant(text[0]) + text[1..];
    }

    /// <summary>Взаимное исключение операций над одним устройством: замок держит
    /// не больше одного владельца, занятый замок сообщает причину.</summary>
    public sealed class ControlLock
    {
        /// <summary>
        /// Every read and change of owner happens under this object.
        /// </summary>
        private readonly object sync = new();
        /// <summary>
        /// Current holder, or null when the lock is free; its Reason is what a refused caller can
        /// show.
        /// </summary>
        private Lease? owner;

        public bool IsHeld
        {
            get { lock (sync) return owner != null; }
        }

        public string? Reason
        {
            get { lock (sync) return owner?.Reason; }
        }

        /// <summary>Занять замок, не ожидая; если он занят — null, причина в <see cref="Reason"/>.</summary>
        public Lease? TryAcquire(string reason)
        {
            lock (sync)
            {
                // Acquisition never waits and is not reentrant: any call gets null while a lease
                // is outstanding, including a call from the holder itself.
                if (owner != null) return null;
                owner = new Lease(this, reason);
                return owner;
            }
        }

        /// <summary>Держит ли замок именно <paramref name="lease"/>.</summary>
        public bool IsHeldBy(Lease? lease)
        {
            // Identity comparison, so a disposed older lease does not count as holding a lock that
            // was taken again later.
            lock (sync) return lease != null && ReferenceEquals(owner, lease);
        }

        private void Release(Lease lease)
        {
            // Releasing a lease that is no longer the owner changes nothing, so a late dispose
            // cannot free a newer holder's lock.
            lock (sync)
                if (ReferenceEquals(owner, lease)) owner = null;
        }

        public sealed class Lease : IDisposable
        {
            private readonly ControlLock owner;
            /// <summary>
            /// 0 until the first Dispose, then set to 1 atomically.
            /// </summary>
            private int disposed;

            internal Lease(ControlLock owner, string reason)
            {
                this.owner = owner;
                Reason = reason;
            }

            public string Reason { get; }

            public void Dispose()
            {
                // Exchange lets only the first Dispose reach Release, even when several threads
                // call it; later calls do nothing.
                if (Interlocked.Exchange(ref disposed, 1) == 0) owner.Release(this);
            }
        }
    }
}
