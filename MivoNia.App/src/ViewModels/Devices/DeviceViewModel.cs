/*
 * Backs one device's screen. It exposes the state, identity, ports, alarms and diagnostics of an
 * IDeviceLink as observable properties, and builds the device's panels (apparatus tables, service
 * lock, health, parameters, register map) once in the constructor. Operator commands first add an
 * entry to the runtime journal and then call the link. Refresh(full) is where state is pulled in.
 * A short refresh updates connection, identity and port state; a full one also rebuilds the
 * diagnostics, alarms and duplicate warning, and refreshes only the panels of the selected tab.
 * The network form works both ways: LoadSettings copies the link's settings into string fields
 * under the syncing flag, and each later field change runs ApplySettings, which passes new
 * settings to the runtime only when every check passes.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MivoNia.App.Services;
using MivoNia.App.ViewModels.Common;
using MivoNia.Core;
using MivoNia.Core.Model;
using MivoNia.Core.Registers;
using MivoNia.Core.Site;
using MivoNia.Modbus;
using MivoNia.Presentation;
using MivoNia.Presentation.States;
using MivoNia.Runtime;
using MivoNia.Runtime.Control;
using MivoNia.Runtime.Devices;
using MivoNia.Runtime.Journal;
using MivoNia.Wpf;

namespace MivoNia.App.ViewModels.Devices;

/// <summary>
/// Модуль: состояние связи, закладки аппаратов, здоровья, параметров и сервиса, форма сетевых настроек.
/// </summary>
public sealed partial class DeviceViewModel : ObservableObject
{
    /// <summary>
    /// The link that every property reads its state, settings and statistics from; the commands act
    /// on it directly.
    /// </summary>
    private readonly IDeviceLink device;
    private readonly MivoNiaRuntime runtime;
    private readonly DialogService dialogs;
    /// <summary>
    /// Optional. When it is null, accepting is never offered and AcceptAsync does nothing.
    /// </summary>
    private readonly CompositionViewModel? composition;
    /// <summary>
    /// True only while LoadSettings fills the form, so the change callbacks of those assignments do
    /// not run ApplySettings on a half-filled form.
    /// </summary>
    private bool syncing;

    [ObservableProperty]
    private bool autoConnect;

    /// <summary>
    /// Set in Refresh from the Waiting connection state; hides the connect and observe buttons
    /// while waiting.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowObserve), nameof(ShowConnect))]
    private bool isWaiting;

    /// <summary>
    /// True while ProbeAsync runs; the attribute re-evaluates ProbeCommand, so the button stays
    /// disabled until the probe finishes.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ProbeCommand))]
    private bool isProbing;

    [ObservableProperty]
    private bool isConnected;

    [ObservableProperty]
    private bool isBusy;

    /// <summary>
    /// Compared with the tab constants below. Refresh updates the register map, parameters and
    /// health panels only while their tab is selected.
    /// </summary>
    [ObservableProperty]
    private int selectedTab;

    [ObservableProperty]
    private bool isObserver;

    [ObservableProperty]
    private bool canTakeControl;

    [ObservableProperty]
    private bool canAccept;

    [ObservableProperty]
    private Tone serialTone;

    /// <summary>
    /// Sub-page of the service tab, compared with the page constants; the register map is refreshed
    /// only on RegisterMapPage.
    /// </summary>
    [ObservableProperty]
    private int servicePage;

    public const int OverviewTab = 0;
    public const int ApparatusTab = 1;
    public const int HealthTab = 2;
    public const int ParametersTab = 3;
    public const int ServiceTab = 4;

    public const int ConnectionPage = 0;
    public const int RegisterMapPage = 1;
    public const int DiagnosticsPage = 2;

    /// <summary>
    /// The address may be edited only when the endpoint is editable and the program is not the demo
    /// edition.
    /// </summary>
    public bool CanEditAddress => CanEditEndpoint && !ProgramInfo.IsDemoEdition;

    /// <summary>
    /// Form fields are held as strings so any typed text can sit in them; ApplySettings parses them
    /// with the invariant culture.
    /// </summary>
    [ObservableProperty]
    private string host = string.Empty;

    [ObservableProperty]
    private string port = string.Empty;

    [ObservableProperty]
    private string sharedPort = string.Empty;

    [ObservableProperty]
    private string unitId = string.Empty;

    [ObservableProperty]
    private string connectTimeoutMs = string.Empty;

    [ObservableProperty]
    private string requestTimeoutMs = string.Empty;

    [ObservableProperty]
    private string pollIntervalMs = string.Empty;

    /// <summary>
    /// Set by Refresh: true for Disconnected, Error and Waiting, false for every other state. A
    /// change also updates ShowObserve, ShowConnect, CanEditAddress and whether ProbeCommand can
    /// run.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowObserve), nameof(ShowConnect), nameof(CanEditAddress))]
    [NotifyCanExecuteChangedFor(nameof(ProbeCommand))]
    private bool canEditEndpoint = true;

    [ObservableProperty]
    private string probeText = string.Empty;

    [ObservableProperty]
    private Tone probeTone = Tone.Neutral;

    [ObservableProperty]
    private string connectionText = "Отключено";

    [ObservableProperty]
    private Tone connectionTone = Tone.Neutral;

    [ObservableProperty]
    private string controlModeText = "—";

    [ObservableProperty]
    private Tone controlModeTone = Tone.Neutral;

    [ObservableProperty]
    private string lastError = string.Empty;

    [ObservableProperty]
    private string duplicateWarning = string.Empty;

    [ObservableProperty]
    private string settingsError = string.Empty;

    [ObservableProperty]
    private string diagnostics = string.Empty;

    [ObservableProperty]
    private string alarmsText = string.Empty;

    [ObservableProperty]
    private Tone alarmsTone = Tone.Neutral;

    [ObservableProperty]
    private string lastPollText = "—";

    [ObservableProperty]
    private string takeControlHint = string.Empty;

    [ObservableProperty]
    private string acceptText = "Принять модуль";

    [ObservableProperty]
    private string serialText = string.Empty;

    [ObservableProperty]
    private string controlPortText = string.Empty;

    [ObservableProperty]
    private Tone controlPortTone = Tone.Neutral;

    [ObservableProperty]
    private string sharedPortText = string.Empty;

    /// <summary>
    /// The store and the composition are optional. Without the store the parameters panel is not
    /// built; without the composition accepting stays disabled.
    /// </summary>
    public DeviceViewModel(IDeviceLink device, MivoNiaRuntime runtime, DialogService dialogs, UiSettingsStore? store = null, CompositionViewModel? composition = null)
    {
        this.device = device;
        this.runtime = runtime;
        this.dialogs = dialogs;
        this.composition = composition;

        RegisterMap = new RegisterMapPanelViewModel(device);

        // Apparatus and parameters are matched to this link by reference, so only entries built
        // for this exact link object are taken; if several parameter sets match, the first one is
        // used.
        var apparatus = runtime.Apparatus.Where(item => item.Device == device).ToArray();
        var parameters = runtime.Parameters.FirstOrDefault(item => item.Device == device);
        ApparatusTables = ApparatusTableViewModel.Of(apparatus, dialogs, parameters);
        // One service lock covers the setting rows of all apparatus tables together.
        ApparatusService = parameters is null
            ? null
            : new ServiceLockViewModel(parameters, ApparatusTables.SelectMany(table => table.Settings).Select(row => row.Model));
        Health = device.Device.Type.Inputs.Any(input => input.StepCount > 0)
            ? new HealthPanelViewModel(device, runtime, dialogs)
            : null;
        Parameters = store is not null && parameters is not null
            && parameters.Parameters.Any(parameter => parameter.IsPlain)
            ? new ParametersPanelViewModel(parameters, store, dialogs)
            : null;

        // Settings are loaded before the first full refresh so the form starts with the link's
        // values; the syncing flag keeps this load from being written back.
        LoadSettings();
        Refresh(full: true);
    }

    public string Id => device.Device.Id;
    public string Name => device.Device.Name;
    public string Title => device.Device.DisplayName;

    /// <summary>
    /// Type name, register count in words, and byte order turned into text by ByteOrderText.
    /// </summary>
    public string TypeText => $"{device.Device.Type.Name} · карта {device.Device.Type.RegisterCount} WORD · порядок байтов {ByteOrderText.ToText(device.Device.Type.ByteOrder)}";
    public string ModelText => device.Device.Type.Name;
    /// <summary>
    /// Built from the device type. The input count, meter count and fan count are always shown. The
    /// section total appears only if some input has sections, and breakers, KSO and plain
    /// parameters appear only when their count is non-zero. For example, two inputs, one of which
    /// has three sections, give the input part followed by a section total of 3.
    /// </summary>
    public string Composition =>
        $"Вводов: {device.Device.Type.Inputs.Count}" +
        (device.Device.Type.Inputs.Any(input => input.HasSections) ? $" (секций: {device.Device.Type.Inputs.Sum(input => input.HasSections ? input.Sections.Count : 0)})" : string.Empty) +
        $" · измерителей: {device.Device.Type.Meters.Count} · вентиляторов: {Count(ApparatusView.Fan)}" +
        (Count(ApparatusView.Breaker) > 0 ? $" · автоматов: {Count(ApparatusView.Breaker)}" : string.Empty) +
        (Count(ApparatusView.Kso) > 0 ? $" · КСО: {Count(ApparatusView.Kso)}" : string.Empty) +
        (device.Device.Type.Parameters.Count(parameter => parameter.IsPlain) > 0
            ? $" · параметров: {device.Device.Type.Parameters.Count(parameter => parameter.IsPlain)}"
            : string.Empty);

    /// <summary>
    /// Counts the type's apparatus of one view kind; used only by Composition.
    /// </summary>
    private int Count(ApparatusView view) => device.Device.Type.Apparatus.Count(item => item.View == view);

    public RegisterMapPanelViewModel RegisterMap { get; }

    /// <summary>
    /// Управляемые аппараты модуля (КСО, автоматы, вентиляторы) — таблица управления на подвкладке
    /// «Аппарат» каждого. Модуль без них показывает заглушку.
    /// </summary>
    public IReadOnlyList<ApparatusTableViewModel> ApparatusTables { get; }
    public bool HasApparatus => ApparatusTables.Count > 0;
    /// <summary>Плашка сервисного разрешения параметров модуля; для модуля без параметров не задаётся.</summary>
    public ServiceLockViewModel? ApparatusService { get; }

    /// <summary>Закладка здоровья модуля; задаётся, только если у какого-либо ввода есть ступени.</summary>
    public HealthPanelViewModel? Health { get; }
    public bool HasHealth => Health is not null;

    /// <summary>Закладка программных параметров модуля; без обычных параметров в профиле не задаётся.</summary>
    public ParametersPanelViewModel? Parameters { get; }
    public bool HasParameters => Parameters is not null;

    /// <summary>
    /// With a shared port, the control and shared ports are listed separately; without one, host
    /// and port are joined by a colon.
    /// </summary>
    public string EndpointText
    {
        get
        {
            var settings = device.Settings;
            return settings.SharedPort is { } sharedPort
                ? $"{settings.Host} · порт управления {settings.Port}, общий {sharedPort} · Unit ID {settings.UnitId}"
                : $"{settings.Host}:{settings.Port} · Unit ID {settings.UnitId}";
        }
    }

    /// <summary>
    /// The heartbeat period is printed rounded to whole seconds.
    /// </summary>
    public string HeartbeatText => device.Device.Type.Heartbeat is { } heartbeat
        ? $"Heartbeat: значение {heartbeat.Value} в регистр {heartbeat.Address} каждые {heartbeat.Period.TotalSeconds:0} с (только при управлении)."
        : "Heartbeat не задан в профиле.";

    /// <summary>Предупреждение по карте модуля (§7.4): без Heartbeat в профиле модуля ПЛК не получает признака
    /// связи от программы и снимать по нему нагрузку не может. При заданном Heartbeat строка пуста.</summary>
    public string HeartbeatWarning => device.Device.Type.Heartbeat is null
        ? "Heartbeat в профиле модуля не задан: ПЛК не получает от программы признака связи и по нему нагрузку не снимет — при обрыве связи нагрузка может остаться включённой."
        : string.Empty;

    /// <summary>Профиль устройства в полной подписи (<c>name version от date</c>) — тултипом и на закладке про-режима.</summary>
    public string ProfileText => device.Device.Profile.Caption;

    /// <summary>
    /// Короткая подпись профиля на плитке обычного режима: идентификатор проекта ПЛК не показывается —
    /// только <c>name · version · выпущен dd.MM.yyyy</c>. В тултипе и про-режиме остаётся полная
    /// <see cref="ProfileText"/>.
    /// </summary>
    public string ProfileShortText
    {
        get
        {
            var profile = device.Device.Profile;
            // Null or empty parts are dropped, so a profile without an issue date yields only name
            // and version joined by the separator. The date is formatted with the invariant
            // culture.
            return string.Join(" · ", new[] { profile.Name, profile.Version, profile.Issued is { } issued ? "выпущен " + issued.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture) : null }
                .Where(part => !string.IsNullOrEmpty(part)));
        }
    }

    /// <summary>Тултип профиля на плитке: полная подпись профиля.</summary>
    public string ProfileToolTip => "Профиль: " + device.Device.Profile.Caption + " (идентификатор проекта ПЛК — ide)";

    /// <summary>
    /// Same endpoint text as EndpointText without the Unit ID, for compact places.
    /// </summary>
    public string EndpointShortText
    {
        get
        {
            var settings = device.Settings;
            return settings.SharedPort is { } sharedPort
                ? $"{settings.Host} · порт управления {settings.Port}, общий {sharedPort}"
                : $"{settings.Host}:{settings.Port}";
        }
    }

    /// <summary>
    /// A type that defines Ports has separate control and shared ports; this enables observer mode,
    /// validation of the shared-port field and the other port label.
    /// </summary>
    public bool HasPorts => device.Device.Type.Ports is not null;
    public string PortLabel => HasPorts ? "Порт управления" : "Порт TCP";
    /// <summary>
    /// Observing needs separate ports. Both buttons hide while the endpoint is locked or the link
    /// is waiting.
    /// </summary>
    public bool ShowObserve => HasPorts && CanEditEndpoint && !IsWaiting;
    public bool ShowConnect => CanEditEndpoint && !IsWaiting;

    [RelayCommand]
    private void Connect()
    {
        runtime.Journal.Add(JournalLevel.Action, device.Device.Name, "Оператор: подключение.", SourceRef.Device(Id).ToString());
        // A stored false is reset to null before connecting, while a true left by Observe is kept.
        if (device.ObserveWhenBusy == false) device.ObserveWhenBusy = null;
        device.Connect();
    }

    [RelayCommand]
    private void Observe()
    {
        // Observer mode exists only for types with separate ports, so the command does nothing
        // otherwise.
        if (!HasPorts) return;
        runtime.Journal.Add(JournalLevel.Action, device.Device.Name, "Оператор: подключение наблюдателем.", SourceRef.Device(Id).ToString());
        // The flag is set on the link before Observe is called.
        device.ObserveWhenBusy = true;
        device.Observe();
    }

    [RelayCommand]
    private void TakeControl()
    {
        runtime.Journal.Add(JournalLevel.Action, device.Device.Name, "Оператор: взять управление.", SourceRef.Device(Id).ToString());
        device.TakeControl();
    }

    [RelayCommand]
    private void RetryNow()
    {
        runtime.Journal.Add(JournalLevel.Action, device.Device.Name, "Оператор: переподключить сейчас.", SourceRef.Device(Id).ToString());
        device.RetryNow();
    }

    [RelayCommand]
    private void StopAttempts()
    {
        runtime.Journal.Add(JournalLevel.Action, device.Device.Name, "Оператор: остановить попытки подключения.", SourceRef.Device(Id).ToString());
        device.Disconnect();
    }
    /// <summary>
    /// Кнопка «Проверить» (§5.6): однократное чтение служебного блока без подключения — по сохранённому адресу
    /// модуля, через общий порт, если он задан, иначе через порт управления.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanProbe))]
    private async Task ProbeAsync()
    {
        // Settings are read once, so the progress label and the read itself use the same host and
        // port.
        var settings = device.Settings;
        // The probe goes through the shared port when one is set, otherwise through the control
        // port.
        var port = settings.SharedPort ?? settings.Port;
        IsProbing = true;
        ProbeText = $"Проверка {settings.Host}:{port}…";
        ProbeTone = Tone.Info;
        // The finally block clears IsProbing even if the read throws, which makes the command
        // available again.
        try
        {
            // UnitId fits the byte cast because ApplySettings accepts only 0…255. Only this
            // device's profile is offered to the probe, and LinkLooks turns the result into text
            // and tone.
            var result = await ModuleProbe.ReadAsync(settings.Host, port, (byte)settings.UnitId, [device.Device.Profile], connector: runtime.Connector);
            (ProbeText, ProbeTone) = LinkLooks.Probe(device.Device, result, $"{settings.Host}:{port}");
        }
        finally { IsProbing = false; }
    }

    /// <summary>«Проверить» недоступна, пока сама выполняется, а у модуля без раздельных портов — и пока адрес
    /// нельзя менять.</summary>
    private bool CanProbe() => !IsProbing && (HasPorts || CanEditEndpoint);

    /// <summary>Кнопка принятия модуля (§5.5.2): модуль передаётся составу, если он задан.</summary>
    [RelayCommand]
    private async Task AcceptAsync()
    {
        if (composition is not null) await composition.AcceptAsync(device);
    }

    /// <summary>Закрытие TCP-сессии по команде оператора (п.5.9) с подтверждением: под нагрузкой — предупреждение,
    /// что снять нагрузку из программы до нового подключения будет нельзя, с напоминанием про Heartbeat;
    /// без нагрузки — простое подтверждение.</summary>
    [RelayCommand]
    private async Task DisconnectAsync()
    {
        // LoadText returns null when nothing is under load. That selects the plain confirmation;
        // otherwise the danger dialog shows the load and the heartbeat line.
        var load = device.LoadText();
        var confirmed = load is null
            ? await dialogs.ConfirmAsync("Отключиться от модуля", $"Закрыть связь с «{Title}»? Опрос остановится, управлять модулем из программы будет нельзя до нового подключения.",
                "Отключиться", cancelText: "Отмена")
            : await dialogs.ConfirmAsync($"{Name}: модуль под нагрузкой", $"Сейчас {load}. После отключения программа перестанет видеть модуль и управлять им — снять нагрузку из программы " +
                $"будет нельзя до нового подключения. {UnderLoad.HeartbeatLine([device])}",
                "Отключиться под нагрузкой", danger: true, cancelText: "Отмена");
        // On cancel nothing is journaled and the link stays connected.
        if (!confirmed) return;
        runtime.Journal.Add(JournalLevel.Action, device.Device.Name,
            load is null ? "Оператор: отключение." : $"Оператор: отключение под нагрузкой ({load}).", SourceRef.Device(Id).ToString());
        device.Disconnect();
    }

    /// <summary>
    /// With full false, only link status, identity and ports are updated. With full true,
    /// diagnostics, duplicate warning, alarms and panels are updated as well.
    /// </summary>
    public void Refresh(bool full)
    {
        var state = device.State;
        IsConnected = state.IsConnected;
        // Busy and waiting are each true for exactly one connection state, so at most one of them
        // holds.
        IsBusy = state.Connection == ConnectionState.Connecting;
        IsWaiting = state.Connection == ConnectionState.Waiting;
        CanEditEndpoint = state.Connection is ConnectionState.Disconnected or ConnectionState.Error or ConnectionState.Waiting;
        IsObserver = state.IsObserver;
        (ConnectionText, ConnectionTone) = LinkLooks.Connection(state);
        (ControlModeText, ControlModeTone) = LinkLooks.ControlMode(state);
        LastError = state.LastError ?? string.Empty;
        RefreshIdentity(state);
        RefreshPorts(state);
        if (!full) return;
        // Shown as HH:mm:ss in the current culture, or a dash before the first poll.
        LastPollText = state.LastPoll?.ToString("HH:mm:ss", CultureInfo.CurrentCulture) ?? "—";
        var statistics = device.Statistics;
        // Lines drops empty entries and exact repeats; one line per meter is appended at the end
        // through the collection spread.
        Diagnostics = Lines([
            $"Состояние: {ConnectionText}",
            $"Последняя ошибка: {(device.LastFailure is { } failure ? $"{failure.Time.ToString("dd.MM HH:mm:ss", CultureInfo.CurrentCulture)} — {failure.Text}" : "—")}",
            $"Неудачных попыток подключения подряд: {device.FailedAttempts}",
            $"Сеанс связи: {LinkLooks.Session(state, device.Device.Type.Ports is not null)}",
            $"Последний опрос: {state.LastPoll?.ToString("HH:mm:ss.fff", CultureInfo.CurrentCulture) ?? "—"}",
            $"Длительность чтения карты: {Fmt.Ms(state.LastReadDuration)} ({statistics.ReadBlocks} {ParameterGroupViewModel.Noun(statistics.ReadBlocks, "блок", "блока", "блоков")} FC03)",
            $"Фактический период опроса: {(statistics.ActualPollPeriod > TimeSpan.Zero ? Fmt.Ms(statistics.ActualPollPeriod) : "—")}",
            $"Время ответа: {Fmt.Ms(statistics.LastRoundTrip)}",
            $"Опросов: {statistics.Polls} · неудачных: {statistics.FailedPolls}",
            $"Запросов чтения: {statistics.ReadRequests} · записи: {statistics.WriteRequests}",
            $"Тайм-аутов: {statistics.Timeouts} · ошибок связи: {statistics.IoErrors} · отказов устройства: {statistics.DeviceExceptions}",
            ..device.MeterRefresh.Select(RefreshLine)]);
        // Warnings are keyed by device Id; when there is no entry for this Id, the warning is
        // cleared.
        DuplicateWarning = runtime.DuplicateEndpointWarnings().TryGetValue(Id, out var warning) ? warning : string.Empty;
        // Alarms belong to this device when their DeviceId equals Id, ignoring case.
        var alarms = runtime.Alarms.State.Alarms.Where(alarm => alarm.DeviceId.Equals(Id, StringComparison.OrdinalIgnoreCase)).ToArray();
        (AlarmsText, AlarmsTone) = LinkLooks.Alarms(state, alarms);
        // Apparatus tables and the service lock are refreshed on every full refresh whatever tab
        // is shown; the panels below only when visible.
        foreach (var table in ApparatusTables) table.Refresh();
        ApparatusService?.Refresh();
        if (SelectedTab == ServiceTab && ServicePage == RegisterMapPage) RegisterMap.Refresh();
        if (SelectedTab == ParametersTab) Parameters?.Refresh();
        if (SelectedTab == HealthTab)
        {
            Health?.Refresh();
            // After the health panel refreshes, its message is asked to expire, but only while the
            // health tab is shown.
            Health?.Message.Expire();
        }
    }

    /// <summary>Строка одного измерителя на закладке «Диагностика»: счётчик обновлений — модульная метрика п.7.13:
    /// сколько раз измеритель обновился, обновлений в секунду — по наблюдению программы (<see cref="MeterRefreshInfo.PerSecond"/>)
    /// и как написал сам ПЛК (<see cref="MeterRefreshInfo.PlcPerSecond"/>), наибольший перерыв и история остановок.</summary>
    internal static string RefreshLine(MeterRefreshInfo refresh)
    {
        // Counter and PLC rate use the invariant culture, the observed rate goes through
        // TextFormat, and the longest gap is added only when it is above zero.
        var line = $"Измеритель «{refresh.MeterName}»: счётчик обновлений {refresh.Counter.ToString(CultureInfo.InvariantCulture)}; "+
            $"обновлений в секунду — {TextFormat.Number(refresh.PerSecond)}{(refresh.PlcPerSecond is { } plc ? $" (по ПЛК — {plc.ToString(CultureInfo.InvariantCulture)})" : string.Empty)}"+
            $"{(refresh.LongestGap > TimeSpan.Zero ? $"; наибольший перерыв за 10 мин — {Fmt.Ms(refresh.LongestGap)}" : string.Empty)}"+
            $"; не обновлялся — {TextFormat.Count(refresh.Episodes, "раз", "раза", "раз")}";
        // A meter that is stale now ends with that note and leaves out the last-episode part.
        // Otherwise the time of the last stop, and its duration when known, are appended.
        if (refresh.Stale) return $"{line}; сейчас не обновляется";
        return refresh.LastEpisode is { } episode
            ? $"{line}, последний — {episode.ToString("dd.MM HH:mm:ss", CultureInfo.CurrentCulture)}{(refresh.LastEpisodeDuration is { } duration ? $", {MeterRefreshText.Duration(duration)} с" : string.Empty)}"
            : line;
    }

    /// <summary>Строки текстового блока закладки, пустые пропускаются, равные убираются: независимо получаемая
    /// одна и та же причина недоступности модуля не дублируется и не висит пустой строкой.</summary>
    internal static string Lines(IEnumerable<string> lines)
        => string.Join(Environment.NewLine, lines.Where(line => line.Length > 0).Distinct(StringComparer.Ordinal));

    /// <summary>Объединение причин с одинаковым текстом: значения в скобках в конце строк сводятся в одни скобки
    /// через запятую, порядок первого появления сохраняется.</summary>
    internal static string Reasons(IEnumerable<string> lines)
    {
        // Each entry keeps the text before the parentheses plus the values collected so far; a
        // null list marks a line that is taken whole.
        var entries = new List<(string Text, List<string>? Total)>();
        foreach (var line in lines.Where(entry => entry.Length > 0).Distinct(StringComparer.Ordinal))
        {
            // Only lines ending in ")." are split, at the last " ("; a position of 0 or -1 keeps
            // the line whole.
            var total = line.EndsWith(").", StringComparison.Ordinal) ? line.LastIndexOf(" (", StringComparison.Ordinal) : -1;
            if (total <= 0)
            {
                entries.Add((line, null));
                continue;
            }

            // Example: "Offline (2)." gives the text "Offline" and the value "2"; the slice skips
            // " (" at the front and ")." at the end.
            var text = line[..total];
            var count = line[(total + 2)..^2];
            // Only entries that had parentheses merge. A later "Offline (3)." adds "3", giving
            // "Offline (2, 3).", and a value already listed is not added again.
            var index = entries.FindIndex(item => item.Total is not null && item.Text == text);
            if (index < 0) entries.Add((text, [count]));
            else if (!entries[index].Total!.Contains(count)) entries[index].Total!.Add(count);
        }
        // Whole lines are written as they were; merged entries get one pair of parentheses and a
        // closing period.
        return string.Join(Environment.NewLine, entries.Select(item => item.Total is null ? item.Text : $"{item.Text} ({string.Join(", ", item.Total)})."));
    }

    /// <summary>
    /// Updates the serial text and tone, plus the accept button's caption and availability, from
    /// the identity in the state.
    /// </summary>
    private void RefreshIdentity(DeviceRuntimeState state)
    {
        (SerialText, SerialTone) = LinkLooks.Serial(device.Device, state);
        // Accepting is offered only when a composition was given and the identity problem is
        // WrongProfile or WrongSerial. Other problems, or no problem, leave it off.
        CanAccept = composition is not null && state.Identity is { Problem: IdentityProblem.WrongProfile or IdentityProblem.WrongSerial };
        AcceptText = LinkLooks.AcceptCaption(device.Device, state);
    }

    /// <summary>
    /// Copies the port view computed by LinkLooks; taking control is allowed only when that view
    /// reports it.
    /// </summary>
    private void RefreshPorts(DeviceRuntimeState state)
    {
        var ports = LinkLooks.Ports(device.Device, device.Settings, state);
        (ControlPortText, ControlPortTone, SharedPortText) = (ports.ControlText, ports.ControlTone, ports.SharedText);
        (CanTakeControl, TakeControlHint) = (ports.CanTakeControl, ports.TakeControlHint);
    }

    /// <summary>
    /// Fills the form with numbers in the invariant culture and with empty text when there is no
    /// shared port; the finally block clears syncing even if an assignment throws.
    /// </summary>
    private void LoadSettings()
    {
        syncing = true;
        try
        {
            var settings = device.Settings;
            Host = settings.Host;
            Port = settings.Port.ToString(CultureInfo.InvariantCulture);
            SharedPort = settings.SharedPort?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
            UnitId = settings.UnitId.ToString(CultureInfo.InvariantCulture);
            ConnectTimeoutMs = settings.ConnectTimeoutMs.ToString(CultureInfo.InvariantCulture);
            RequestTimeoutMs = settings.RequestTimeoutMs.ToString(CultureInfo.InvariantCulture);
            PollIntervalMs = settings.PollIntervalMs.ToString(CultureInfo.InvariantCulture);
            AutoConnect = settings.AutoConnect;
        }
        finally { syncing = false; }
    }

    private void ApplySettings()
    {
        // Skipped while LoadSettings fills the form. Without this, assigning Host first would
        // validate a Port that is still empty and show an error.
        if (syncing) return;
        // Checks run in a fixed order. The first failure sets SettingsError and returns, leaving
        // the runtime's settings unchanged.
        if (!int.TryParse(Port, NumberStyles.Integer, CultureInfo.InvariantCulture, out var endpointPort) || endpointPort is < 1 or > 65535)
        {
            SettingsError = PortLabel + ": целое число 1…65535."; return;
        }
        // The shared port is read only when the type has ports; otherwise it is saved as null
        // whatever the field holds.
        int? sharedPort = null;
        if (HasPorts)
        {
            if (!int.TryParse(SharedPort, NumberStyles.Integer, CultureInfo.InvariantCulture, out var sharedEndpointPort) || sharedEndpointPort is < 1 or > 65535)
            {
                SettingsError = "Общий порт: целое число 1…65535."; return;
            }
            // When read, the shared port must differ from the control port, so 502 in both fields
            // is rejected.
            if (sharedEndpointPort == endpointPort) { SettingsError = "Порт управления и общий порт должны различаться."; return; }
            sharedPort = sharedEndpointPort;
        }
        // Unit ID is limited to 0…255, which matches the byte cast in ProbeAsync.
        if (!int.TryParse(UnitId, NumberStyles.Integer, CultureInfo.InvariantCulture, out var unitId) || unitId is < 0 or > 255) { SettingsError = "Unit ID: целое число 0…255."; return; }
        // Both timeouts must parse and fall within the bounds defined on DeviceNetworkSettings.
        if (!int.TryParse(ConnectTimeoutMs, NumberStyles.Integer, CultureInfo.InvariantCulture, out var connectTimeout) ||
            !int.TryParse(RequestTimeoutMs, NumberStyles.Integer, CultureInfo.InvariantCulture, out var requestTimeout) ||
            connectTimeout is < DeviceNetworkSettings.MinTimeoutMs or > DeviceNetworkSettings.MaxTimeoutMs || requestTimeout is < DeviceNetworkSettings.MinTimeoutMs or > DeviceNetworkSettings.MaxTimeoutMs)
        { SettingsError = $"Тайм-ауты: {DeviceNetworkSettings.MinTimeoutMs}…{DeviceNetworkSettings.MaxTimeoutMs} мс."; return; }
        if (!int.TryParse(PollIntervalMs, NumberStyles.Integer, CultureInfo.InvariantCulture, out var poll) || poll is < DeviceNetworkSettings.MinPollIntervalMs or > DeviceNetworkSettings.MaxPollIntervalMs)
        { SettingsError = $"Период опроса: {DeviceNetworkSettings.MinPollIntervalMs}…{DeviceNetworkSettings.MaxPollIntervalMs} мс."; return; }
        // The host is checked last and only for blank text; it is trimmed when saved.
        if (string.IsNullOrWhiteSpace(Host)) { SettingsError = "Укажите IP-адрес или имя устройства."; return; }
        // All checks passed, so the error is cleared and the runtime receives the new settings on
        // each valid field change.
        SettingsError = string.Empty;
        runtime.UpdateNetworkSettings(device, new DeviceNetworkSettings
        {
            Host = Host.Trim(),
            Port = endpointPort,
            SharedPort = sharedPort,
            UnitId = unitId,
            ConnectTimeoutMs = connectTimeout,
            RequestTimeoutMs = requestTimeout,
            PollIntervalMs = poll,
            AutoConnect = AutoConnect,
        });
        // EndpointText is computed from the link's settings and has no backing field, so its
        // change is raised by hand.
        OnPropertyChanged(nameof(EndpointText));
    }

    /// <summary>
    /// Every form field, AutoConnect included, validates and applies the whole form when it
    /// changes.
    /// </summary>
    partial void OnHostChanged(string value) => ApplySettings();
    partial void OnPortChanged(string value) => ApplySettings();
    partial void OnSharedPortChanged(string value) => ApplySettings();
    partial void OnUnitIdChanged(string value) => ApplySettings();
    partial void OnConnectTimeoutMsChanged(string value) => ApplySettings();
    partial void OnRequestTimeoutMsChanged(string value) => ApplySettings();
    partial void OnPollIntervalMsChanged(string value) => ApplySettings();
    partial void OnAutoConnectChanged(bool value) => ApplySettings();
}
