/*
 * Main window view model: it builds every section's view model from the shared runtime, routes
 * navigation between sections, and keeps the status bar, navigation badges and banners up to date.
 * The host calls Tick repeatedly. Each tick refreshes the sections one by one through Safe, so a
 * failing update is logged at most once per ten minutes under its name and does not stop the other
 * updates. On the first tick and every fifth tick, slower work also runs: archive recording
 * settings, cloud status and sleep prevention. Navigation state (section, menu collapse, feed) is
 * written into store.Settings through generated change hooks, and control-port conflicts are
 * handled by the observer banner, a single pending prompt and TakeControl.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using MivoNia.App.Services;
using MivoNia.App.ViewModels.Alarms;
using MivoNia.App.ViewModels.Archive;
using MivoNia.App.ViewModels.Common;
using MivoNia.App.ViewModels.Devices;
using MivoNia.App.ViewModels.Graphs;
using MivoNia.App.ViewModels.Groups;
using MivoNia.App.ViewModels.Settings;
using MivoNia.Core;
using MivoNia.Wpf;
using MivoNia.Core.Site;
using MivoNia.Presentation.States;
using MivoNia.Runtime;
using MivoNia.Runtime.Archive;
using MivoNia.Runtime.Journal;

namespace MivoNia.App.ViewModels.Shell;

public sealed partial class MainViewModel : ObservableObject, IOverlayHost
{
    /// <summary>
    /// These keys are saved in store.Settings.Section and passed to Navigate, so they must match
    /// the keys used when building Sections.
    /// </summary>
    public const string ConsoleKey = "console";
    public const string AlarmsKey = "alarms";
    public const string TrialsKey = "trials";
    public const string ChartsKey = "charts";
    public const string EquipmentKey = "equipment";
    public const string SettingsKey = "settings";

    /// <summary>
    /// UpdateKeepAwake writes a log line only when Set returns true, so a state that is repeated
    /// each time is not logged again.
    /// </summary>
    private readonly KeepAwake keepAwake = new();

    /// <summary>Время прошлой ошибки по разделу — чтобы не сыпать в журнал каждый тик.</summary>
    private readonly Dictionary<string, DateTime> tickErrors = [];
    private readonly MivoNiaRuntime runtime;
    private readonly UiSettingsStore store;
    private readonly PanelHostService panels;
    private readonly DialogService dialogs;
    /// <summary>
    /// Counts Tick calls; the constructor's call makes it 1, and the checks for ticks == 1 make the
    /// slow updates run on that first call too.
    /// </summary>
    private long ticks;
    /// <summary>
    /// True while the observer confirmation is pending, so later ticks do not start a second prompt
    /// for the same devices.
    /// </summary>
    private bool askingObserver;

    /// <summary>
    /// Setting CurrentSection persists it through OnCurrentSectionChanged; the constructor writes
    /// this field directly, so the restored value is not written back.
    /// </summary>
    [ObservableProperty]
    private string currentSection = ConsoleKey;

    /// <summary>
    /// Persisted setting that applies only to a wide window; NavIsCollapsed ignores it while
    /// IsNarrow is true.
    /// </summary>
    [ObservableProperty]
    private bool navCollapsed;

    [ObservableProperty]
    private bool feedExpanded;

    [ObservableProperty]
    private OverlayDialog? dialog;

    /// <summary>
    /// Divisor in UpdateWidth; it is read from the store and updated through the callback given to
    /// the settings section.
    /// </summary>
    [ObservableProperty]
    private double scale = 1;

    [ObservableProperty]
    private bool hasUpdate;

    private readonly CloudService? cloud;

    [ObservableProperty]
    private string devicesText = string.Empty;

    [ObservableProperty]
    private Tone devicesTone = Tone.Warning;

    [ObservableProperty]
    private string alarmsText = "Аварий нет";

    [ObservableProperty]
    private Tone alarmsTone = Tone.Success;

    [ObservableProperty]
    private string alarmsIcon = OkIcon;

    /// <summary>
    /// False when no device has usable data, so the alarm count cannot be trusted.
    /// </summary>
    [ObservableProperty]
    private bool hasAlarmData = true;

    [ObservableProperty]
    private bool hasAlarmBanner;

    [ObservableProperty]
    private bool isArchiveFast;

    [ObservableProperty]
    private bool hasObserverBanner;

    [ObservableProperty]
    private bool canTakeControl;

    /// <summary>
    /// Changing IsNarrow also raises NavIsCollapsed and, through OnIsNarrowChanged, clears
    /// narrowExpanded.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(NavIsCollapsed))]
    private bool isNarrow;

    /// <summary>
    /// Manual expansion of the menu in a narrow window; it is reset on every switch between narrow
    /// and wide, so the menu starts collapsed each time the window becomes narrow.
    /// </summary>
    private bool narrowExpanded;

    /// <summary>
    /// Compared against window width divided by Scale, so zooming in can make the same window count
    /// as narrow.
    /// </summary>
    public const double NarrowWidth = 1400;

    [ObservableProperty]
    private string clockText = string.Empty;

    [ObservableProperty]
    private string archiveText = string.Empty;

    [ObservableProperty]
    private Tone archiveTone = Tone.Warning;

    [ObservableProperty]
    private string archiveToolTip = string.Empty;

    [ObservableProperty]
    private string cloudText = string.Empty;

    [ObservableProperty]
    private Tone cloudTone = Tone.Warning;

    [ObservableProperty]
    private string cloudToolTip = string.Empty;

    [ObservableProperty]
    private string updateText = string.Empty;

    [ObservableProperty]
    private string alarmBannerText = string.Empty;

    [ObservableProperty]
    private string alarmBannerMore = string.Empty;

    [ObservableProperty]
    private string observerBannerText = string.Empty;

    [ObservableProperty]
    private string takeControlHint = string.Empty;

    /// <summary>
    /// Glyphs for AlarmsIcon: the first one is shown when alarms are active or no device is online,
    /// the second otherwise.
    /// </summary>
    private const string WarningIcon = "\uE7BA";
    private const string OkIcon = "\uE73E";

    public MainViewModel(
        MivoNiaRuntime runtime,
        Settings.ConfigSession session,
        AppPaths paths,
        UiSettingsStore store,
        DialogService dialogs,
        PanelHostService panels,
        AppearanceSettings appearance,
        SiteLoadResult site,
        AppRestart restart,
        CloudService? cloud = null,
        DemoModule? demoModule = null)
    {
        this.cloud = cloud;
        DemoModule = demoModule;
        this.runtime = runtime;
        this.store = store;
        this.panels = panels;
        this.dialogs = dialogs;
        Session = session;
        ObjectTitle = runtime.Model.Title;
        // Backing fields are assigned directly, so the persisting change hooks do not run for the
        // values just read from the store.
        navCollapsed = store.Settings.NavCollapsed;
        feedExpanded = store.Settings.FeedExpanded;
        scale = store.Settings.Scale;

        // The order of this list sets the shortcut numbers: NavigateIndex maps "1" to the first
        // item, and so on. Trials is available only when the runtime has a trials service.
        Sections =
        [
            new SectionItem(ConsoleKey, "Пульт", NavIcons.Console, "Ctrl+1", true,
                "Задание нагрузки, схема, измерения, АВТО. Стрелка прибора — нагрузка выбранной группы"),
            new SectionItem(AlarmsKey, "Аварии и журнал", NavIcons.Alarms, "Ctrl+2", true,
                "Активные аварии всех устройств и журнал событий с фильтрами. Красное число — активные аварии"),
            new SectionItem(TrialsKey, "Испытания", NavIcons.Trials, "Ctrl+3", runtime.Trials is not null,
                "Испытания генераторных установок: испытание, протоколы, библиотека. Во время испытания — его шаг"),
            new SectionItem(ChartsKey, "Графики и архив", NavIcons.Charts, "Ctrl+4", true,
                "Графики «Сейчас» и записанное в архиве. Синяя точка — идёт быстрая запись, красная — ошибка архива"),
            new SectionItem(EquipmentKey, "Оборудование", NavIcons.Equipment, "Ctrl+5", true,
                "Модули: связь, аварии, аппараты, параметры ПЛК, наладка. Лампа шкафа: зелёная — в порядке, жёлтая — на связи не все, красная — аварии или потеря связи"),
            new SectionItem(SettingsKey, "Настройки", NavIcons.Settings, "Ctrl+6", true,
                "Группы и профили, запись архива, облако, оформление, о программе"),
        ];

        // TrialHub is created first because GroupsSectionViewModel takes it, and its delegates
        // send trial requests back to this view model's navigation.
        TrialHub = new MivoNia.App.ViewModels.Trials.TrialHub(runtime, dialogs)
        {
            OpenProgressRequested = OpenTrialProgress,
            OpenLaunchRequested = OpenTrialLaunch,
        };
        Groups = new GroupsSectionViewModel(runtime, dialogs, store, panels, appearance, TrialHub)
        {
            OpenGroupSettings = OpenGroupEditor,
        };
        Devices = new DevicesSectionViewModel(runtime, dialogs, store,
            new CompositionViewModel(paths, runtime, dialogs, restart, site, allowUnsigned: AppInfo.AllowUnsigned, cloud));
        Alarms = new AlarmsPanelViewModel(runtime, dialogs);
        // Alarm rows use the same routing as feed rows and journal addresses.
        Alarms.Navigate = OpenTargetKey;
        // Alarms and Graphs are registered as panels; AllPanels lists them after the group panels.
        panels.Register(Alarms);
        Events = new AlarmsSectionViewModel(Alarms, new JournalViewModel(runtime.Journal));
        // The settings section reports a new zoom value through this callback, which sets Scale
        // here and so affects UpdateWidth.
        Settings = new SettingsSectionViewModel(runtime, session, paths, store, dialogs, value => Scale = value, cloud, restart, demoModule);
        Graphs = new GraphsSectionViewModel(runtime, store, dialogs);
        panels.Register(Graphs);
        Archive = new ArchiveSectionViewModel(runtime, store, dialogs);
        // Charts is told whether an archive exists, matching HasArchive.
        Charts = new ChartsSectionViewModel(Graphs, Archive, runtime.Archive is not null);
        Trials = new MivoNia.App.ViewModels.Trials.TrialsSectionViewModel(TrialHub);
        Feed = new FeedViewModel(runtime.Journal);
        // When the runtime's group list changes, OnGroupsChanged rebuilds the console groups and
        // reloads the trial launch.
        runtime.Groups.GroupsChanged += OnGroupsChanged;

        // Возвращаемся в раздел, на котором закрыта программа — но только если он доступен.
        if (store.Settings.Section is { } saved
            && Sections.Any(item => item.Key == saved && item.IsAvailable))
            currentSection = saved;

        // Нет ни одного модуля — ведём сразу к составу оборудования, откуда модули добавляются.
        if (runtime.Devices.Count == 0) currentSection = EquipmentKey;
        // The first tick fills the status bar and badges at once, and because ticks becomes 1 it
        // also runs the slow updates.
        Tick();
    }

    public Settings.ConfigSession Session { get; }

    public string ObjectTitle { get; }

    public IReadOnlyList<SectionItem> Sections { get; }

    public GroupsSectionViewModel Groups { get; }

    public DevicesSectionViewModel Devices { get; }

    public AlarmsPanelViewModel Alarms { get; }

    public AlarmsSectionViewModel Events { get; }

    public SettingsSectionViewModel Settings { get; }

    public GraphsSectionViewModel Graphs { get; }

    public ArchiveSectionViewModel Archive { get; }

    public ChartsSectionViewModel Charts { get; }

    public MivoNia.App.ViewModels.Trials.TrialsSectionViewModel Trials { get; }

    public MivoNia.App.ViewModels.Trials.TrialHub TrialHub { get; }

    public FeedViewModel Feed { get; }

    public bool IsUnsignedDebug => Session.UnsignedDebug;

    public bool HasArchive => runtime.Archive is not null;

    public HelpViewModel Help { get; } = new HelpViewModel();

    /// <summary>Какой модуль сейчас имитирует программа (встроенное демо), null — настоящие модули.</summary>
    public DemoModule? DemoModule { get; }

    /// <summary>Строка версии: в демо к ней добавляется имитируемый модуль.</summary>
    public string? EditionText
    {
        get
        {
            // With no demo module the plain program edition string is returned; with one, the
            // module title is added after a separator.
            if (DemoModule is not { } demo) return ProgramInfo.EditionText;
            return ProgramInfo.EditionText + " · " + demo.Title;
        }
    }

    /// <summary>Показывать строку версии в шапке — только когда демо-модуля нет.</summary>
    public bool HasEdition => EditionText is not null && DemoModule is null;

    public bool CanChangeDemoModule => DemoModule is not null;

    /// <summary>
    /// Forwards the settings section's command so the header can offer the same module change.
    /// </summary>
    public IAsyncRelayCommand ChangeDemoModuleCommand => Settings.ChangeDemoModuleCommand;

    /// <summary>Пояснение к строке версии в шапке.</summary>
    public string EditionToolTip => ProgramInfo.IsDemoEdition
        ? "Демо-версия программы: модуль встроенный (имитация), к настоящим модулям и в сеть программа не подключается. Щелчок — выбрать другой модуль."
        : "Тестовая версия программы: для проверки у клиента. Итоговая версия выйдет отдельно.";

    /// <summary>Облако подключено.</summary>
    public bool HasCloud => cloud is not null;

    /// <summary>Заголовок окна: «MIVONIA Control Center — объект — версия».</summary>
    public string WindowTitle => string.Join(" — ",
        new[] { "MIVONIA Control Center", ObjectTitle, ProgramInfo.EditionText?.ToLowerInvariant() }
            .Where(part => !string.IsNullOrWhiteSpace(part)));

    /// <summary>Все окна-панели.</summary>
    public IEnumerable<PanelViewModel> AllPanels =>
        Groups.AllPanels.Append(Alarms).Append(Graphs);

    /// <summary>Меню навигации свёрнуто: в узком окне — пока его не развернули вручную,
    /// в широком — по сохранённой настройке.</summary>
    public bool NavIsCollapsed => IsNarrow ? !narrowExpanded : NavCollapsed;

    /// <summary>Окно меняет размер: ширина в независимых единицах с учётом масштаба
    /// сравнивается с <see cref="NarrowWidth"/>.</summary>
    public void UpdateWidth(double width)
    {
        // Scale is floored at 0.5 before dividing. For example, width 1600 at scale 1.25 gives
        // 1280, below 1400, so the window is narrow; at scale 1 it is not. A Scale of 0 divides by
        // 0.5, giving 3200.
        IsNarrow = width / Math.Max(0.5, Scale) < NarrowWidth;
    }

    /// <summary>
    /// Finds the listed scale nearest the current one and steps one entry up or down, clamped at
    /// both ends. Any other direction resets to 1. With scales 0.8, 1, 1.25 and current 1.1, "+"
    /// picks 1.25. Scales must not be empty, because MinBy over an empty tuple sequence throws.
    /// </summary>
    [RelayCommand]
    private void Zoom(string? direction)
    {
        var scales = Settings.Scales;
        var current = Settings.Scale;
        var position = scales
            .Select((value, position) => (value, position))
            .MinBy(item => Math.Abs(item.value - current)).position;
        Settings.Scale = direction switch
        {
            "+" => scales[Math.Min(scales.Count - 1, position + 1)],
            "-" => scales[Math.Max(0, position - 1)],
            _ => 1,
        };
    }

    /// <summary>
    /// Persists the section and tells the trials section when it becomes visible, each time that
    /// section is entered.
    /// </summary>
    partial void OnCurrentSectionChanged(string value)
    {
        store.Settings.Section = value;
        if (value == TrialsKey) Trials.Shown();
    }

    partial void OnNavCollapsedChanged(bool value)
    {
        store.Settings.NavCollapsed = value;
        // NavIsCollapsed is computed, so its change has to be raised by hand here.
        OnPropertyChanged(nameof(NavIsCollapsed));
    }

    partial void OnFeedExpandedChanged(bool value) => store.Settings.FeedExpanded = value;

    [RelayCommand]
    private void Navigate(string? key)
    {
        // Unknown or unavailable keys are ignored, so an unavailable trials section cannot be
        // opened by shortcut.
        if (key is null || !Sections.Any(item => item.Key == key && item.IsAvailable)) return;
        // Going to the console also asks the groups section to show its panels.
        if (key == ConsoleKey) Groups.ShowPanels();
        CurrentSection = key;
    }

    [RelayCommand]
    private void NavigateIndex(string? index)
    {
        // The index comes in as text from key bindings. "3" opens the third section; text that is
        // not a number, or is out of range, does nothing.
        if (int.TryParse(index, out var number) && number >= 1 && number <= Sections.Count)
            Navigate(Sections[number - 1].Key);
    }

    [RelayCommand]
    private void OpenTarget(FeedItem? item) => OpenTargetKey(item?.Target);

    /// <summary>Переход по адресу (строка ленты или строка журнала).</summary>
    internal void OpenTargetKey(string? target)
    {
        // Addresses that cannot be parsed are ignored, as are kinds not handled below, and the
        // current section stays as it is.
        if (!SourceRef.TryParse(target, out var source)) return;
        switch (source.Kind)
        {
            case SourceKind.Group:
                Groups.Select(source.Id);
                // A group address also switches the selected group to its measurements tab.
                if (Groups.SelectedGroup is { } group) group.SelectedTab = GroupViewModel.MeasurementsTab;
                CurrentSection = ConsoleKey;
                break;
            case SourceKind.Alarms:
                OpenAlarms();
                break;
            case SourceKind.Device:
            case SourceKind.Meter:
                Devices.Select(source.Id);
                CurrentSection = EquipmentKey;
                break;
            case SourceKind.Health:
                Devices.Select(source.Id);
                // The health tab is chosen only if the selected device has one; the section
                // changes in either case.
                if (Devices.SelectedDevice is { HasHealth: true } cabinet)
                    cabinet.SelectedTab = DeviceViewModel.HealthTab;
                CurrentSection = EquipmentKey;
                break;
            case SourceKind.Scheme:
                Groups.Select(source.Id);
                CurrentSection = ConsoleKey;
                break;
            case SourceKind.Input:
                // An input is resolved to the group that contains it; if the input or its group is
                // not found, nothing changes.
                var input = runtime.FindInput(source.Id, source.Part);
                var inputGroup = input is null ? null : runtime.Groups.FindByInput(input);
                if (inputGroup is not null)
                {
                    Groups.Select(inputGroup.Id);
                    CurrentSection = ConsoleKey;
                }
                break;
        }
    }

    [RelayCommand]
    private void OpenAlarms()
    {
        Events.SelectedTab = AlarmsSectionViewModel.ActiveTab;
        CurrentSection = AlarmsKey;
    }

    [RelayCommand]
    private void OpenJournal()
    {
        Events.SelectedTab = AlarmsSectionViewModel.JournalTab;
        CurrentSection = AlarmsKey;
    }

    [RelayCommand]
    private void OpenEquipment() => CurrentSection = EquipmentKey;

    [RelayCommand]
    private void OpenArchive()
    {
        // Without an archive there is no archive mode, so the command does nothing.
        if (!HasArchive) return;
        Charts.IsArchiveMode = true;
        CurrentSection = ChartsKey;
    }

    [RelayCommand]
    private void OpenArchiveSettings()
    {
        CurrentSection = SettingsKey;
        Settings.SelectedTab = SettingsSectionViewModel.ArchiveTab;
    }

    /// <summary>Меню «Облако» — настройки облака у нас во вкладке «Облако» раздела «Настройки».</summary>
    [RelayCommand]
    private void OpenCloudSettings()
    {
        CurrentSection = SettingsKey;
        Settings.SelectedTab = SettingsSectionViewModel.CloudTab;
    }

    /// <summary>Меню «О программе» — вкладка раздела «Настройки».</summary>
    [RelayCommand]
    private void OpenAbout()
    {
        CurrentSection = SettingsKey;
        Settings.SelectedTab = SettingsSectionViewModel.AboutTab;
    }

    /// <summary>Кнопка на вкладке «Группы» — настройка работы выбранной группы.</summary>
    [RelayCommand]
    private void OpenGroupEditor()
    {
        CurrentSection = SettingsKey;
        Settings.SelectedTab = SettingsSectionViewModel.GroupsTab;
        // Used as the groups section's OpenGroupSettings; the editor is focused on the selected
        // group only if one is selected.
        if (Groups.SelectedGroup is { } group) Settings.GroupEditor.FocusGroup(group.Id);
    }

    /// <summary>Показать ход испытания.</summary>
    [RelayCommand]
    private void OpenTrialProgress()
    {
        // Without a trial service the section is unavailable, so both trial entry points do
        // nothing.
        if (TrialHub.Service is null) return;
        CurrentSection = TrialsKey;
        Trials.OpenProgress();
    }

    /// <summary>Открыть запуск испытания для группы.</summary>
    private void OpenTrialLaunch(string groupId)
    {
        if (TrialHub.Service is null) return;
        CurrentSection = TrialsKey;
        Trials.OpenLaunch(groupId);
    }

    [RelayCommand]
    private void ShowHelp()
    {
        // Works as a toggle: a second press closes help. Otherwise help opens for the current
        // section with its title, or an empty title if the key is not listed.
        if (Help.IsOpen) { Help.IsOpen = false; return; }
        var section = Sections.FirstOrDefault(item => item.Key == CurrentSection);
        Help.Open(CurrentSection, section?.Title ?? string.Empty);
    }

    [RelayCommand]
    private void ToggleNav()
    {
        // In a narrow window only the temporary flag flips and NavIsCollapsed is raised by hand;
        // in a wide window the persisted setting flips and its hook raises it.
        if (IsNarrow) { narrowExpanded = !narrowExpanded; OnPropertyChanged(nameof(NavIsCollapsed)); }
        else NavCollapsed = !NavCollapsed;
    }

    partial void OnIsNarrowChanged(bool value) => narrowExpanded = false;

    [RelayCommand]
    private void ToggleFeed() => FeedExpanded = !FeedExpanded;

    /// <summary>Период обновления: разделы — каждый тик; облако, запись архива и сон компьютера — раз в пять тиков.</summary>
    public void Tick()
    {
        ticks++;
        // True on ticks 5, 10, 15 and so on; together with the ticks == 1 checks, the slow work
        // runs on ticks 1, 5, 10 and so on.
        var slow = ticks % 5 == 0;
        // Каждый раздел обновляется отдельно: отказ одного не должен оставлять все остальные
        // в устаревшем состоянии.
        Safe("Пульт", () => Groups.Tick(CurrentSection == ConsoleKey));
        // Each section is told whether it is visible, so hidden sections can do less; the device
        // section also gets the slow flag.
        Safe("Оборудование", () => Devices.Tick(CurrentSection == EquipmentKey, slow || ticks == 1));
        Safe("Аварии", Alarms.Refresh);
        // The journal counts as visible only on the journal tab of the alarms section.
        Safe("Журнал", () => Events.Journal.Refresh(CurrentSection == AlarmsKey
            && Events.SelectedTab == AlarmsSectionViewModel.JournalTab));
        // «Графики» мог остаться открытым в отдельном плавающем окне после переключения раздела;
        // обновлять его — пока окно открыто, а не только в разделе «Графики».
        Safe("Графики", () => Graphs.Tick(CurrentSection == ChartsKey && !Charts.IsArchiveMode || Graphs.IsDetached));
        Safe("Архив", () => Archive.Tick(CurrentSection == ChartsKey && Charts.IsArchiveMode));
        Safe("Ход испытания", () => TrialHub.Tick(CurrentSection == TrialsKey && Trials.SelectedTab == MivoNia.App.ViewModels.Trials.TrialsSectionViewModel.TrialTab));
        Safe("Испытания", () => Trials.Tick(CurrentSection == TrialsKey));
        Safe("Группы", Settings.GroupEditor.Tick);
        if (slow || ticks == 1) Safe("Запись архива", Settings.Archive.Refresh);
        if (slow || ticks == 1) Safe("Облако", UpdateCloud);
        Safe("Лента событий", Feed.Refresh);
        // The status bar runs after the alarm panel refresh, and its nav badges read tones set
        // earlier in the same call.
        Safe("Строка состояния", UpdateStatusBar);
        // Both observer steps share one throttle key, so an error logged for one hides errors from
        // the other for ten minutes.
        Safe("Наблюдение", UpdateObserver);
        Safe("Наблюдение", AskObserverIfBusy);
        if (slow || ticks == 1) Safe("Сон компьютера", UpdateKeepAwake);
    }

    /// <summary>Ошибка обновления раздела не должна ронять таймер целиком: прочие разделы обновятся.
    /// В журнал — не чаще раза в десять минут по разделу.</summary>
    private void Safe(string section, Action update)
    {
        try { update(); }
        catch (Exception exception)
        {
            var now = DateTime.UtcNow;
            // The last logged time is updated only when an error is logged, so continuous failure
            // gives about one entry every ten minutes for each section name.
            if (tickErrors.TryGetValue(section, out var last) && now - last < TimeSpan.FromMinutes(10)) return;
            tickErrors[section] = now;
            Serilog.Log.Error(exception, "Ошибка обновления раздела {Section}", section);
            // Besides the program log, the operator journal gets a warning saying the other
            // sections keep working.
            runtime.Journal.Add(JournalLevel.Warning, "Программа",
                $"Ошибка обновления «{section}»: {exception.Message} "
                + "Остальные разделы работают; подробности — в журнале работы.");
        }
    }

    /// <summary>Не даём компьютеру засыпать, пока идёт испытание или модуль под нагрузкой.
    /// В демо-версии — по настройкам Windows.</summary>
    private void UpdateKeepAwake()
    {
        // Busy means a trial is running or any device has load; the demo edition is never busy.
        var busy = !ProgramInfo.IsDemoEdition
            && (runtime.Trials?.IsRunning == true || runtime.Devices.Any(device => device.HasLoad));
        if (keepAwake.Set(busy))
            Serilog.Log.Information(busy
                ? "Включена нагрузка: компьютер не засыпает, экран не гаснет"
                : "Нагрузки нет: сон и экран — по настройкам Windows");
    }

    [RelayCommand]
    private void TakeControl()
    {
        // Only observer devices whose control port reads as free are taken over; an unknown port
        // state (null) counts as not free. The journal entry is written before the takeover.
        foreach (var device in runtime.Devices.Where(device => device.State.IsObserver && ControlPortFree(device) == true))
        {
            runtime.Journal.Add(JournalLevel.Info, device.Device.Name, "Оператор: взять управление.",
                SourceRef.Device(device.Device.Id).ToString());
            device.TakeControl();
        }
    }

    /// <summary>Свободен ли порт управления: null — нет связи или модель без этого регистра.</summary>
    private static bool? ControlPortFree(MivoNia.Runtime.Devices.IDeviceLink device)
    {
        var state = device.State;
        var ports = device.Device.Type.Ports;
        if (ports is null || !state.CanUseData) return null;
        var snapshot = state.Data.Snapshot;
        if (ports.Control.ConnectionsAddress >= snapshot.Count) return null;
        return snapshot[ports.Control.ConnectionsAddress] == 0;
    }

    /// <summary>Баннер про наблюдателя: какой модуль и можно ли взять управление сейчас.</summary>
    private void UpdateObserver()
    {
        // When no device is an observer, the banner is hidden and its texts keep their last
        // values.
        var observed = runtime.Devices.Where(device => device.State.IsObserver).ToArray();
        HasObserverBanner = observed.Length > 0;
        if (observed.Length == 0) return;
        var names = string.Join(", ", observed.Select(device => $"«{device.Device.DisplayName}»"));
        // The banner says the port is free only if every observed device reads free, while
        // CanTakeControl needs just one. So with two observers and one free port, the text says
        // other programs control them but the button is enabled.
        var freePort = observed.All(device => ControlPortFree(device) == true);
        ObserverBannerText = freePort
            ? $"Наблюдение: {(observed.Length == 1 ? "модуль" : "модули")} {names} подключены через общий порт, "
              + "порт управления свободен — команды, компенсация и испытания недоступны, пока не взять управление."
            : observed.Length == 1
                ? $"Наблюдение: модулем {names} управляет другая программа — команды, компенсация и испытания недоступны."
                : $"Наблюдение: модулями {names} управляют другие программы — команды, компенсация и испытания недоступны.";
        CanTakeControl = observed.Any(device => ControlPortFree(device) == true);
        TakeControlHint = CanTakeControl
            ? "Порт управления свободен: переподключиться через него и управлять"
            : "Порт управления занят другой программой — кнопка станет доступна, когда он освободится";
    }

    /// <summary>Порт управления модуля занят другой программой: спросить, подключиться ли
    /// наблюдателем.</summary>
    private void AskObserverIfBusy()
    {
        // No prompt is started while one is pending or while any overlay dialog is open. Devices
        // already answered (ObserveWhenBusy set) are not asked again.
        if (askingObserver || Dialog is not null) return;
        var busy = runtime.Devices.Where(device => device.State.ControlBusy && device.ObserveWhenBusy is null).ToArray();
        if (busy.Length == 0) return;
        askingObserver = true;
        // Started without awaiting; the finally block in AskObserverAsync clears askingObserver
        // when the prompt ends, even if it fails.
        _ = AskObserverAsync(busy);
    }

    private async Task AskObserverAsync(IReadOnlyList<MivoNia.Runtime.Devices.IDeviceLink> busy)
    {
        try
        {
            var names = string.Join(", ", busy.Select(device => $"«{device.Device.DisplayName}»"));
            var message = (busy.Count == 1
                              ? $"Порт управления модуля {names} занят — модулем управляет другая программа (на этом или другом компьютере, облако)."
                              : $"Порты управления модулей {names} заняты — ими управляют другие программы.")
                          + "\n\nНаблюдатель видит все данные, архив пишется; управление, heartbeat, компенсация и испытания выключены. "
                          + "Когда порт освободится — «Взять управление».";
            // One answer is applied to every device in this batch; saving false for a refusal also
            // keeps those devices from being asked again.
            var observe = await dialogs.ConfirmAsync(
                busy.Count == 1 ? "Порт управления занят" : "Порты управления заняты",
                message, "Подключиться как наблюдатель", false, "Не подключаться");
            foreach (var device in busy)
            {
                device.ObserveWhenBusy = observe;
                if (observe)
                {
                    runtime.Journal.Add(JournalLevel.Info, device.Device.Name,
                        "Оператор: подключение наблюдателем (порт управления занят).",
                        SourceRef.Device(device.Device.Id).ToString());
                    device.Observe();
                }
            }
        }
        finally
        {
            askingObserver = false;
        }
    }

    private void UpdateCloud()
    {
        // Without a cloud service the cloud fields keep their initial values.
        if (cloud is null) return;
        Settings.RefreshCloud();
        var status = cloud.Status;
        (CloudText, CloudTone) = CloudLooks.Status(status);
        // Times in the tooltip are shown in local time with the program's text culture.
        CloudToolTip = CloudLooks.Detail(status, utc => utc.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss", TextFormat.Culture))
            + Environment.NewLine + "Настройки облака — щелчок.";
        HasUpdate = Settings.HasUpdate;
        var release = cloud.AvailableUpdate;
        UpdateText = release is null ? string.Empty : $"Доступна версия {release.Version}";
    }

    private void UpdateStatusBar()
    {
        // Online means the device state has usable data; this count controls the alarm text, icon,
        // banner and equipment badge.
        var states = runtime.Devices.Select(device => device.State).ToArray();
        var online = states.Count(state => state.CanUseData);
        (DevicesText, DevicesTone) = StatusLooks.Devices(states);
        var alarmState = runtime.Alarms.State;
        HasAlarmData = online > 0;
        (AlarmsText, AlarmsTone) = StatusLooks.Alarms(alarmState.Count, online);
        // The warning glyph also appears when nothing is online, because then the absence of
        // alarms is not known.
        AlarmsIcon = alarmState.Count > 0 || online == 0 ? WarningIcon : OkIcon;
        UpdateAlarmBanner(alarmState);
        ClockText = DateTime.Now.ToString("HH:mm:ss");
        // Archive fields are updated only when an archive exists; otherwise they keep their
        // initial values.
        if (runtime.Archive is { } archive)
        {
            var status = archive.Status;
            var now = DateTimeOffset.Now;
            var windows = StatusLooks.FastWindows(status, now);
            IsArchiveFast = windows.Count > 0;
            (ArchiveText, ArchiveTone) = StatusLooks.Archive(status, IsArchiveFast);
            var archiveDetail = status.Text + ". Сегодня записано "
                                + ArchiveService.FormatBytes(status.WrittenToday)
                                + (status.FreeBytes is { } free ? ", свободно " + ArchiveService.FormatBytes(free) : string.Empty)
                                + (status.Detail is null ? "." : ". " + status.Detail) + " Настройки записи — щелчок.";
            // Когда идёт окно быстрой записи, подсказка с перечислением окон поднимается первой,
            // а обычное описание архива остаётся под ней, ниже.
            ArchiveToolTip = IsArchiveFast
                ? StatusLooks.FastToolTip(windows, now) + Environment.NewLine + Environment.NewLine + archiveDetail
                : archiveDetail;
        }

        // Runs last because UpdateNav reads DevicesTone, ArchiveTone and IsArchiveFast set above.
        UpdateNav(online, states.Length, alarmState.Count);
    }

    private void UpdateNav(int online, int total, int alarmCount)
    {
        Section(ConsoleKey).ShowLoad(Groups.SelectedGroup?.LoadFraction);
        var alarms = Section(AlarmsKey);
        alarms.Count = alarmCount;
        alarms.Badge = alarmCount <= 0 ? string.Empty : alarmCount.ToString();
        alarms.BadgeTone = alarmCount <= 0 ? Tone.Warning : Tone.Danger;
        alarms.IconTone = alarmCount > 0 ? Tone.Danger : Tone.Neutral;

        var trials = Section(TrialsKey);
        var run = runtime.Trials?.Current;
        if (run is { Status: MivoNia.Runtime.Trials.TrialRunStatus.Running })
        {
            // A step number of 0 is shown as 1. For step 3 of 8 the badge is "3/8" and progress is
            // 2/8 = 0.25; a step count of 0 gives progress 0.
            var step = Math.Max(1, run.Progress.StepNumber);
            trials.Badge = $"{step}/{run.Progress.StepCount}";
            trials.BadgeTone = Tone.Accent;
            trials.Progress = run.Progress.StepCount == 0 ? 0 : (step - 1.0) / run.Progress.StepCount;
        }
        else
        {
            trials.Badge = string.Empty;
            trials.Progress = null;
        }

        // A running fast-recording window takes priority over an archive error for the charts dot.
        Section(ChartsKey).Dot = IsArchiveFast ? Tone.Info
            : ArchiveTone == Tone.Danger ? Tone.Danger : Tone.Neutral;

        var equipment = Section(EquipmentKey);
        // With nothing online the lamp is red only if the device tone is already red, and neutral
        // otherwise. With devices online, any alarm makes it red; if not, it follows the device
        // tone.
        equipment.Lamp = online == 0 ? (DevicesTone == Tone.Danger ? Tone.Danger : Tone.Neutral)
            : alarmCount > 0 ? Tone.Danger : DevicesTone;
        // The badge appears only when some devices are offline, for example "2/3".
        equipment.Badge = online >= total ? string.Empty : $"{online}/{total}";
        equipment.BadgeTone = online >= total ? Tone.Warning : DevicesTone;
    }

    /// <summary>
    /// First throws if the key is missing; every key used above is in Sections.
    /// </summary>
    private SectionItem Section(string key) => Sections.First(item => item.Key == key);

    private void UpdateAlarmBanner(MivoNia.Runtime.Alarms.AlarmState state)
    {
        // На вкладке «Аварии и журнал» список перед глазами — баннер там не нужен.
        var inAlarms = CurrentSection == AlarmsKey
                       && Events.SelectedTab == AlarmsSectionViewModel.ActiveTab;
        // With no alarms the banner is hidden and its texts are left unchanged.
        HasAlarmBanner = state.Count > 0 && !inAlarms;
        if (state.Count == 0) return;
        (AlarmBannerText, AlarmBannerMore) = StatusLooks.AlarmBanner(state);
        // Баннер про наблюдателя обновляется в UpdateObserver независимо от аварий.
    }

    private void OnGroupsChanged()
    {
        // The console groups are rebuilt first, then the trial launch list is reloaded if it
        // exists.
        Groups.Rebuild();
        Trials.Launch?.Reload();
    }
}
