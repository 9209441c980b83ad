using System.Collections.Generic;
using System.Linq;
using MivoNia.Core;
using MivoNia.Core.Codes;
using MivoNia.Core.Model;
using MivoNia.Core.Site;
using MivoNia.Runtime.Archive;
using MivoNia.Runtime.Alarms;
using MivoNia.Runtime.Devices;

namespace MivoNia.Presentation.States;

/// <summary>
/// Как модуль выглядит на карточке: слова и тон каждой строки.
/// </summary>
public static class LinkLooks
{
    /// <summary>
    /// The upper figure in the shared-port line, as in "подключений n из 8".
    /// </summary>
    public const int SharedPortCapacity = 8;

    public static TextLook Connection(DeviceRuntimeState state)
    {
        // Arm order sets priority: an identity problem outranks a busy control port, which
        // outranks observer and shared links. The Waiting arm checks the length before indexing
        // and lowercases the first letter, so "Timeout" reads "Нет связи · timeout".
        string text = state switch
        {
            { Identity: { } who } => IdentityWord(who.Problem),
            { ControlBusy: true } => "Порт управления занят",
            { IsObserver: true, DataValid: true } => "Наблюдение через общий порт",
            { IsConnected: true, Role: ConnectionRole.Phone, DataValid: true } => "Связь через общий порт",
            _ => state.Connection switch
            {
                ConnectionState.Connected when !state.DataValid => "Подключено, данные недостоверны",
                ConnectionState.Error => "Нет связи",
                ConnectionState.Waiting when state.StatusText.Length > 0 => $"Нет связи · {char.ToLowerInvariant(state.StatusText[0])}{state.StatusText[1..]}",
                ConnectionState.Waiting => "Нет связи",
                _ => state.StatusText,
            },
        };

        // Tone is chosen apart from the text. A connected observer with valid data therefore shows
        // the observer text but takes Info from the connection state.
        Tone tone = state switch
        {
            { Identity: not null } => Tone.Danger,
            { ControlBusy: true } => Tone.Warning,
            _ => state.Connection switch
            {
                ConnectionState.Connected when !state.DataValid => Tone.Warning,
                ConnectionState.Connected when state.IsObserver => Tone.Info,
                ConnectionState.Connected => Tone.Success,
                ConnectionState.Connecting => Tone.Info,
                ConnectionState.Waiting or ConnectionState.Error => Tone.Danger,
                _ => Tone.Neutral,
            },
        };
        return new(text, tone);
    }

    public static TextLook Composition(DeviceRuntimeState state) => state switch
    {
        { Identity: { } who } => new(who.Text, Tone.Danger),
        { ControlBusy: true } => new("Порт управления занят другим клиентом", Tone.Warning),
        { IsObserver: true } => new("Наблюдение через общий порт", Tone.Info),
        { IsConnected: true, Role: ConnectionRole.Phone } => new("Телефон через общий порт", Tone.Info),
        { IsConnected: true } => new("На связи, управление", Tone.Success),
        { Connection: ConnectionState.Disconnected } => new("Отключено", Tone.Neutral),
        { Connection: ConnectionState.Connecting } => new("Подключение…", Tone.Info),
        _ => new("Нет связи", Tone.Danger),
    };

    public static TextLook ControlMode(DeviceRuntimeState state)
    {
        // The default ControlMode stands for "no data". It is used whenever data can't be used,
        // and also when the module reports that value itself.
        ControlMode mode = state.CanUseData ? state.Data.ControlMode : default;
        // Remote modes are Success, no data is Neutral, and any other mode is Warning.
        return new(
            mode == default ? "режим: нет данных" : "режим: " + StateTexts.ToText(mode),
            StateTexts.IsRemote(mode) ? Tone.Success : mode == default ? Tone.Neutral : Tone.Warning);
    }

    /// <summary>
    /// Серийник у карточки — подпись, которую оператор читает с таблички на месте. Пока модуль не
    /// представился, это всего лишь то, что написано в составе.
    /// </summary>
    public static TextLook Serial(DeviceModel device, DeviceRuntimeState state)
    {
        string serial = device.Serial;
        // Identity checks come before the connection check, so a connected module with a wrong
        // serial still shows Danger. The claimed number uses the type's serial format when there is
        // one, otherwise invariant digits.
        if (state.Identity is { Problem: IdentityProblem.WrongSerial, Serial: { } claimed })
            return new(
                $"№{serial} по составу — модуль сообщает №{device.Type.Serial?.Format(claimed) ?? claimed.ToString(System.Globalization.CultureInfo.InvariantCulture)}",
                Tone.Danger);
        if (state.Identity is { Problem: IdentityProblem.WrongProfile, Ide: { } foreign })
            return new($"№{serial} по составу — модуль другого проекта ({ModuleIdentity.FormatIde(foreign)})", Tone.Danger);
        if (state.Identity is { Problem: IdentityProblem.NoSerial })
            return new($"№{serial} по составу — модуль номер не сообщает", Tone.Danger);
        if (state.IsConnected)
            return new($"№{serial}, подтверждён ПЛК", Tone.Success);
        return new($"№{serial} по составу объекта — проверяется при подключении", Tone.None);
    }

    /// <summary>
    /// Подпись кнопки, которой принимают другой, чужой модуль.
    /// </summary>
    public static string AcceptCaption(DeviceModel device, DeviceRuntimeState state)
        => state.Identity is { Problem: IdentityProblem.WrongSerial, Serial: { } serial }
            ? "Принять №" + (device.Type.Serial?.Format(serial) ?? serial.ToString(System.Globalization.CultureInfo.InvariantCulture))
            : state.Identity is { Problem: IdentityProblem.WrongProfile, Ide: { } ide }
                ? "Принять модуль проекта " + ModuleIdentity.FormatIde(ide)
                : "Принять модуль";

    public static PortsLook Ports(DeviceModel device, DeviceNetworkSettings settings, DeviceRuntimeState state)
    {
        var ports = device.Type.Ports;
        // Without ports the card shows only the warning, with no shared-port line, no hint and no
        // primary button.
        if (ports is null)
            return new(
                "Порта управления нет — испытания недоступны (прошивка без спецпорта: управление через единственный порт).",
                Tone.Warning, string.Empty, false, string.Empty);

        int? control = null;
        int? shared = null;
        // Counts are read only when the address lies inside the snapshot. Otherwise they stay
        // null, and null compares false to both 0 and >0, so an observer with an unknown count
        // gets neither the free nor the busy control line.
        if (state.CanUseData && state.Data.Snapshot is { } snapshot)
        {
            if (ports.Control.ConnectionsAddress < snapshot.Count) control = snapshot[ports.Control.ConnectionsAddress];
            if (ports.Shared.ConnectionsAddress < snapshot.Count) shared = snapshot[ports.Shared.ConnectionsAddress];
        }

        (string line, Tone tone) controlLine = state switch
        {
            { IsConnected: true, Role: ConnectionRole.Control } => ($"Порт управления {settings.Port} — управление (эта программа)", Tone.Success),
            { IsObserver: true } when control > 0 => ($"Порт управления {settings.Port} — занят другим клиентом", Tone.Warning),
            { IsObserver: true } when control == 0 => ($"Порт управления {settings.Port} — свободен: можно взять управление", Tone.Info),
            { ControlBusy: true } => ($"Порт управления {settings.Port} — занят другим клиентом", Tone.Warning),
            _ => ($"Порт управления {settings.Port}", Tone.Neutral),
        };
        string sharedText = shared is { } n
            ? $"Общий порт {settings.SharedPort} — подключений {n} из {SharedPortCapacity}"
            : $"Общий порт {settings.SharedPort}";
        // Any observer whose control-port count isn't exactly zero gets the waiting hint,
        // including when the count is unknown. Only a count of zero makes the take-over button
        // primary.
        string hint = state.IsObserver && control == 0
            ? "Порт управления свободен: переподключиться через него и управлять модулем"
            : state.IsObserver ? "Порт управления занят другим клиентом — кнопка станет доступна, когда он освободится"
            : string.Empty;
        bool primary = state.IsObserver && control == 0;
        return new(controlLine.line, controlLine.tone, sharedText, primary, hint);
    }

    /// <summary>
    /// Строка сеанса: номер, адрес и через какой порт идёт связь.
    /// </summary>
    public static string Session(DeviceRuntimeState state, bool hasPorts)
    {
        // Session 0 means no session has started yet.
        if (state.Session == 0) return "—";
        string number = "№ " + state.Session.ToString(System.Globalization.CultureInfo.CurrentCulture);
        // The session number stays after the link closes and the endpoint is gone.
        if (state.Endpoint is null) return number + " (связь закрыта)";
        // The control role and any unlisted role read as the control port, or as the single port
        // when the type has no ports.
        string by = state.Role switch
        {
            ConnectionRole.Observer => "общий порт, наблюдение",
            ConnectionRole.Phone => "общий порт, телефон",
            _ => hasPorts ? "порт управления" : "единственный порт",
        };
        string since = state.ConnectedSince is { } at ? " · с " + at.ToString("HH:mm:ss", System.Globalization.CultureInfo.CurrentCulture) : string.Empty;
        return $"{number} · {state.Endpoint} · {by}{since}";
    }

    /// <summary>
    /// Ровно то, за чем оператор пришёл в карточку: строки активных аварий, по одной на строку.
    /// </summary>
    public static TextLook Alarms(
        DeviceRuntimeState state,
        IReadOnlyCollection<ActiveAlarm> alarms)
    => new(
        !state.CanUseData ? "Нет данных: модуль не на связи."
            : alarms.Count == 0 ? "Активных аварий нет."
            : string.Join(System.Environment.NewLine, alarms.Select(alarm => alarm.DisplayCode + " "
                + alarm.Text + (alarm.Blocking ? " — блокирующая" : string.Empty))),
        !state.CanUseData ? Tone.Neutral : alarms.Count == 0 ? Tone.Success : Tone.Danger);

    /// <summary>
    /// Результат пробного запроса по выбранному адресу: модуль ответил (и какой) или нет.
    /// </summary>
    public static TextLook Probe(DeviceModel device, ModuleProbeResult result, string endpoint)
    {
        // No IDE means no answer. The probe's own error text, when present, replaces the generic
        // one.
        if (result.Ide is null)
            return new(result.Error ?? endpoint + " не отвечает.", Tone.Danger);
        // The serial is compared only when both the profile and the serial came back. Otherwise
        // the probe error follows "отвечает, но:".
        if (result.Profile is { } profile && result.Serial is { } serial)
        {
            string number = device.Type.Serial?.Format(serial) ?? serial.ToString(System.Globalization.CultureInfo.InvariantCulture);
            return ModuleIdentity.SameSerial(device.Serial, serial)
                ? new(endpoint + " отвечает: модуль №" + number + ", профиль подходит — можно подключаться.", Tone.Success)
                : new($"{endpoint} отвечает, но это модуль №{number}, а в составе на этом месте — №{device.Serial}. Проверьте адрес.", Tone.Warning);
        }
        return new(endpoint + " отвечает, но: " + result.Error, Tone.Warning);
    }

    /// <summary>
    /// Every other problem, WrongSerial included, reads as a foreign module.
    /// </summary>
    public static string IdentityWord(IdentityProblem problem) => problem switch
    {
        IdentityProblem.WrongProfile => "Профиль не подходит",
        IdentityProblem.NoSerial => "Нет заводского номера",
        _ => "Чужой модуль",
    };
}

/// <summary>Состояние общих элементов оболочки: слова и тоны без UI.</summary>
public static class StatusLooks
{
    /// <summary>
    /// Offline counts only modules that had a session and lost usable data. Modules never connected
    /// are neither online nor offline. Example: with 3 modules, 2 online and 1 never connected,
    /// this gives "Связь: 2 из 3" in Neutral. An empty collection gives "Связь: 0 из 0" in Success.
    /// </summary>
    public static TextLook Devices(IReadOnlyCollection<DeviceRuntimeState> states)
    {
        int capabilities = states.Count;
        int online = states.Count(state => state.CanUseData);
        int offline = states.Count(state => !state.CanUseData && state.Session > 0);
        int observing = states.Count(state => state.IsObserver);
        // The observer summary replaces the link count only while no module has lost its link.
        if (observing > 0 && offline == 0)
            return new(capabilities == 1 ? "Наблюдение" : $"Наблюдение: {observing} из {capabilities}", Tone.Info);
        return new(
            capabilities == 1 ? online == 1 ? "Связь есть" : "Нет связи" : $"Связь: {online} из {capabilities}",
            offline > 0 ? online == 0 ? Tone.Danger : Tone.Warning : online == capabilities ? Tone.Success : Tone.Neutral);
    }

    /// <summary>
    /// Any alarm count is Danger, whatever online is. Zero alarms with nothing online reads as no
    /// data, not as all clear.
    /// </summary>
    public static TextLook Alarms(int count, int online) => count > 0
        ? new($"Аварии: {count}", Tone.Danger)
        : new(online != 0 ? "Аварий нет" : "Аварии: нет данных", online != 0 ? Tone.Success : Tone.Neutral);

    /// <summary>
    /// Fast recording overrides both the health text and the tone. Warning shows the status's own
    /// text only when a lag is set.
    /// </summary>
    public static TextLook Archive(ArchiveStatus status, bool fast) => new(
        fast ? "Архив: быстрая запись"
        : status.Health switch
        {
            ArchiveHealth.Writing => "Архив пишет",
            ArchiveHealth.Warning when status.Lag is not null => status.Text,
            ArchiveHealth.Warning => "Архив: мало места",
            ArchiveHealth.Error => status.Text,
            ArchiveHealth.NoLink => "Архив: ждёт связи",
            _ => "Архив: ждёт данных",
        },
        fast ? Tone.Info : status.Health switch
        {
            ArchiveHealth.Writing => Tone.Success,
            ArchiveHealth.Warning => Tone.Warning,
            ArchiveHealth.Error => Tone.Danger,
            _ => Tone.Neutral,
        });

    /// <summary>
    /// Windows show only while the archive is writing. A null list counts as empty, and windows
    /// whose Until is not after now are dropped.
    /// </summary>
    public static IReadOnlyList<ArchiveFastWindow> FastWindows(ArchiveStatus status, System.DateTimeOffset now)
        => status.Health == ArchiveHealth.Writing
        ? (status.Fast ?? System.Array.Empty<ArchiveFastWindow>()).Where(window => window.Until > now).ToArray()
        : System.Array.Empty<ArchiveFastWindow>();

    public static string FastToolTip(IReadOnlyList<ArchiveFastWindow> windows, System.DateTimeOffset now)
    {
        // Remaining time rounds up and never drops below 1: 4.1 s left reads "ещё 5 с", and 0.2 s
        // left reads "ещё 1 с".
        var lines = windows.Select(window =>
            $"• {window.Source} — {window.Reason}, ещё {System.Math.Max(1, (int)System.Math.Ceiling((window.Until - now).TotalSeconds))} с");
        return "Быстрая запись — архив пишет данные подробно, без порогов:"
               + System.Environment.NewLine + string.Join(System.Environment.NewLine, lines);
    }

    public static (string Text, string Detail) AlarmBanner(AlarmState state)
    {
        if (state.Count == 0) return (string.Empty, string.Empty);
        // Blocking alarms come first, then the most recent by Since. The banner names only that
        // one, and the detail counts the rest: 4 alarms give "и ещё 3".
        ActiveAlarm? first = state.Alarms
            .OrderByDescending(alarm => alarm.Blocking)
            .ThenByDescending(alarm => alarm.Since)
            .FirstOrDefault();
        // If the count is positive but no alarm is listed, the banner falls back to the bare
        // count.
        return (
            first is null ? $"Аварии: {state.Count}"
                : $"{first.DeviceName}: авария {first.DisplayCode} — {first.Text}" + (first.Blocking ? " (блокирующая)" : string.Empty),
            state.Count > 1 ? $"и ещё {state.Count - 1}" : string.Empty);
    }
}
