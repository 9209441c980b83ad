/*
 * Backs the settings section: at construction it turns the runtime model, the session and the app
 * paths into fixed display strings. Theme and scale changes are applied and written to the
 * settings store as soon as they happen. Demo commands ask for confirmation and then request a
 * restart. RefreshCloud reads the available update from the cloud service, and the support part
 * estimates and builds ZIP bundles on background tasks, reporting progress and the outcome through
 * SupportMessage and SupportTone.
 */
using System.Diagnostics;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MivoNia.App.Services;
using MivoNia.Cloud.Client;
using MivoNia.Core;
using MivoNia.Core.Archive;
using MivoNia.Core.Model;
using MivoNia.Runtime;
using MivoNia.Wpf;
using MivoNia.Wpf.Diagnostics;

namespace MivoNia.App.ViewModels.Settings;

/// <summary>Раздел настроек: группы, архив, облако, оформление и сведения о программе.</summary>
public sealed partial class SettingsSectionViewModel : ObservableObject
{
    /// <summary>
    /// Indices compared with SelectedTab; only AboutTab starts any work here, an archive estimate.
    /// </summary>
    public const int GroupsTab = 0;
    public const int ArchiveTab = 1;
    public const int CloudTab = 2;
    public const int AppearanceTab = 3;
    public const int AboutTab = 4;

    private readonly UiSettingsStore store;
    private readonly Action<double> scaleChanged;
    private readonly AppPaths paths;
    private readonly DialogService dialogs;
    private readonly CloudService? cloud;
    private readonly AppRestart restart;
    private readonly DemoModule? demoModule;
    /// <summary>
    /// The constructor assigns these two fields directly rather than through the generated
    /// properties, so the change handlers do not run and nothing is applied or saved during
    /// construction.
    /// </summary>
    [ObservableProperty] private bool isDarkTheme;
    [ObservableProperty] private double scale;

    /// <summary>Открытая вкладка раздела.</summary>
    [ObservableProperty] private int selectedTab;

    [ObservableProperty] private bool hasUpdate;
    [ObservableProperty] private string updateTitle = string.Empty;
    [ObservableProperty] private string updateNotes = string.Empty;

    /// <summary>
    /// The bounds here match the clamp in OnScaleChanged, 0.9 to 1.5.
    /// </summary>
    public IReadOnlyList<double> Scales { get; } = [0.9, 1.0, 1.1, 1.25, 1.4, 1.5];

    public SettingsSectionViewModel(MivoNiaRuntime runtime, ConfigSession session, AppPaths paths, UiSettingsStore store,
        DialogService dialogs, Action<double> scaleChanged, CloudService? cloud = null, AppRestart? restart = null,
        DemoModule? demoModule = null)
    {
        this.store = store;
        this.demoModule = demoModule;
        this.scaleChanged = scaleChanged;
        this.paths = paths;
        this.dialogs = dialogs;
        this.cloud = cloud;
        // A fresh AppRestart is used when none is passed, so the demo commands always have one to
        // call.
        this.restart = restart ?? new AppRestart();
        // The cloud view model exists only when a CloudService is supplied; HasCloud reports
        // exactly this.
        Cloud = cloud is null ? null : new CloudSettingsViewModel(cloud, dialogs, this.restart, runtime);
        // Computed once here. In the demo edition the crash dump registration is never queried.
        CrashDumpsText = IsDemo ? "В демо-версии не используются"
            : CrashDumps.IsRegistered("MivoNia.exe") ? "Включены: при сбое Windows сохраняет дамп в " + CrashDumps.DumpFolder
            : "Не включены";
        isDarkTheme = store.Settings.Theme == "dark";
        scale = store.Settings.Scale;
        GroupEditor = new GroupEditorViewModel(runtime, dialogs);
        Archive = new ArchiveSettingsViewModel(runtime.Archive!, runtime);

        // A null or empty model title is shown as the placeholder text.
        ConfigTitle = string.IsNullOrEmpty(runtime.Model.Title) ? "не задано" : runtime.Model.Title;
        ConfigPath = session.SitePath;
        SignatureText = session.SignatureText;
        SignatureTone = session.SignatureTone;
        DataRoot = paths.DataRoot;
        LogsPath = paths.LogsDirectory;
        SettingsPath = paths.SettingsDirectory;
        ArchivePath = runtime.Archive?.Directory ?? "не используется";
        // Null when the runtime has no archive; HasArchive and both archive support methods return
        // early in that case.
        archiveDirectory = runtime.Archive?.Directory;
        Version = AppInfo.Version;
        // One line per device, "DisplayName — профиль Caption"; two devices give two lines joined
        // by the platform newline.
        Devices = runtime.Model.Devices.Count == 0
            ? "Модулей в составе нет"
            : string.Join(Environment.NewLine, runtime.Model.Devices.Select(device => device.DisplayName + " — профиль "
                + device.Profile.Caption));
    }

    public GroupEditorViewModel GroupEditor { get; }

    public ArchiveSettingsViewModel Archive { get; }

    /// <summary>«Облако программы: обновления и лицензия» — узнать, что выпустили новую версию, можно только при
    /// подключении к облаку.</summary>
    public CloudSettingsViewModel? Cloud { get; }

    public bool HasCloud => Cloud is not null;

    /// <summary>Демо-версия: режим модуля и перезапуск в исходное состояние.</summary>
    public bool IsDemo => ProgramInfo.IsDemoEdition;

    /// <summary>Демо-модуль и его модель — на вкладке «Программа» демо показывает, какой модуль
    /// перезапустить «заново».</summary>
    public string DemoModuleText => demoModule is null
        ? string.Empty
        : demoModule.Title + " · " + demoModule.Model;

    /// <summary>Запускает обучение (оболочка подключает окно при создании).</summary>
    public Action? ShowTour { get; set; }

    /// <summary>
    /// ShowTour is assigned after construction, so invoking the command before then does nothing.
    /// </summary>
    [RelayCommand]
    private void StartTour() => ShowTour?.Invoke();

    /// <summary>Показывает окно выбора модуля при следующем запуске. Стенд уже открыт, но перезапуск проще и
    /// безопаснее, чем менять модуль на ходу.</summary>
    [RelayCommand]
    private async Task ChangeDemoModuleAsync()
    {
        // Declining the dialog returns without any restart.
        if (!await dialogs.ConfirmAsync("Выбрать другой модуль?",
            "Программа перезапустится и откроет окно выбора модуля.", "Выбрать", false))
            return;
        restart.Request(chooseModule: true);
    }

    /// <summary>Убирает метку: при следующем запуске демо-модуль распакуется заново.</summary>
    [RelayCommand]
    private async Task ResetDemoAsync()
    {
        if (!await dialogs.ConfirmAsync("Начать демо заново?",
            "Архив, испытания и настройки модуля «" + demoModule?.Title + "» вернутся к исходным. Программа перезапустится.",
            "Начать заново", false))
            return;

        // The empty marker file is written before the restart is requested, so it exists when the
        // program starts again.
        File.WriteAllText(paths.DemoResetMarker, string.Empty);
        restart.Request(chooseModule: false);
    }

    /// <summary>Обновляет на виде облака программы: есть ли новая версия. Зовётся при открытии вкладки
    /// и после очередной сверки с облаком.</summary>
    public void RefreshCloud()
    {
        // The cloud view model is refreshed first; the update banner is then read straight from
        // the service.
        Cloud?.Refresh();
        ProgramRelease? release = cloud?.AvailableUpdate;
        if (release is null)
        {
            // Only the flag is cleared; UpdateTitle and UpdateNotes keep their previous text.
            HasUpdate = false;
            return;
        }

        HasUpdate = true;
        // The release date is converted from UTC to local time and formatted as day.month.year
        // with TextFormat.Culture.
        UpdateTitle = "Доступна версия " + release.Version + " от " + release.DateUtc.ToLocalTime().ToString("dd.MM.yyyy", TextFormat.Culture);
        UpdateNotes = string.IsNullOrWhiteSpace(release.Notes) ? "Что нового — на странице скачивания." : release.Notes.Trim();
    }

    /// <summary>Страница скачивания — в браузере. Только с адреса облака программы.</summary>
    [RelayCommand]
    private void OpenDownloadPage()
    {
        ProgramRelease? release = cloud?.AvailableUpdate;
        if (release is null)
            return;

        // A release can only come from a non-null cloud here. A null result from TrustedPage means
        // the page is refused: a warning is shown and nothing is opened.
        string? address = CloudService.TrustedPage(cloud!.Address, release.PageUrl);
        if (address is null)
        {
            SupportMessage = "Страница скачивания не на адресе облака программы — не открывается: " + release.PageUrl;
            SupportTone = Tone.Warning;
            return;
        }

        try
        {
            // Shell execution lets the OS open the address with its default handler.
            Process.Start(new ProcessStartInfo(address) { UseShellExecute = true });
        }
        catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            SupportMessage = "Страница не открылась: " + exception.Message + ". Адрес: " + release.PageUrl;
            SupportTone = Tone.Warning;
        }
    }

    public string ConfigTitle { get; }
    public string ConfigPath { get; }
    public string SignatureText { get; }
    public Tone SignatureTone { get; }
    public string DataRoot { get; }
    public string LogsPath { get; }
    public string SettingsPath { get; }
    public string ArchivePath { get; }
    public string Version { get; }
    public string Devices { get; }
    public string CrashDumpsText { get; }

    /// <summary>
    /// The theme is applied first, then stored as "dark" or "light" and saved.
    /// </summary>
    partial void OnIsDarkThemeChanged(bool value)
    {
        ThemeManager.Apply(value ? ThemeKind.Dark : ThemeKind.Light);
        store.Settings.Theme = value ? "dark" : "light";
        store.Save();
    }

    partial void OnScaleChanged(double value)
    {
        // For example, a value of 2.0 is stored and passed on as 1.5, while the Scale property
        // itself still holds 2.0.
        double clamped = Math.Clamp(value, 0.9, 1.5);
        store.Settings.Scale = clamped;
        scaleChanged(clamped);
        store.Save();
    }

    partial void OnSelectedTabChanged(int value)
    {
        // Fire-and-forget: the task is discarded, and EstimateArchiveAsync itself ignores results
        // that have gone stale.
        if (value == AboutTab)
            _ = EstimateArchiveAsync();
    }

    #region Поддержка

    /// <summary>Периоды, за которые собираются архивы (вкладка «Поддержка»).</summary>
    public IReadOnlyList<ArchivePeriod> ArchivePeriods => ArchivePeriod.All;

    /// <summary>Можно ли собирать архив для поддержки: архив должен быть включён.</summary>
    public bool HasArchive => archiveDirectory is not null;

    /// <summary>Период сборки архивов. Оболочка пересчитывает его при открытии вкладки.</summary>
    [ObservableProperty] private ArchivePeriod supportPeriod = ArchivePeriod.All[1];

    /// <summary>Сколько архивов войдёт в сборку за выбранный период.</summary>
    [ObservableProperty] private string archiveEstimate = string.Empty;

    [ObservableProperty] private string supportMessage = string.Empty;
    [ObservableProperty] private Tone supportTone;
    [ObservableProperty] private bool isCollecting;
    private readonly string? archiveDirectory;
    /// <summary>
    /// Incremented by every estimate; only the call holding the latest number may publish its
    /// result.
    /// </summary>
    private int estimateVersion;

    /// <summary>Считает размер сборки по выбранному периоду (в фоне, без нагрузки на UI).</summary>
    private async Task EstimateArchiveAsync()
    {
        if (archiveDirectory is null)
            return;

        // For example, two quick period changes take numbers 1 and 2. When call 1 finishes, the
        // counter is already 2, so its summary is dropped.
        int version = ++estimateVersion;
        // The period is captured before the await so that later selections cannot change this
        // plan.
        ArchivePeriod period = SupportPeriod;
        ArchiveEstimate = "считается…";
        // The plan is built off the UI thread; only the continuation writes ArchiveEstimate.
        ArchiveBundlePlan plan = await Task.Run(() => ArchiveBundle.Plan(archiveDirectory, period, DateTimeOffset.Now, null));
        if (version == estimateVersion)
            ArchiveEstimate = plan.Summary;
    }

    /// <summary>
    /// A period change re-estimates whichever tab is open.
    /// </summary>
    partial void OnSupportPeriodChanged(ArchivePeriod value) => _ = EstimateArchiveAsync();

    /// <summary>Архивы за выбранный календарный период в одном ZIP.</summary>
    [RelayCommand]
    private async Task CollectArchivesAsync()
    {
        if (archiveDirectory is null)
            return;

        DateTimeOffset now = DateTimeOffset.Now;
        ArchivePeriod period = SupportPeriod;
        // The default file name carries the same timestamp and the period title that the bundle is
        // built with.
        string? path = dialogs.SaveFile("Архив ZIP (*.zip)|*.zip",
            $"MIVONIA архив {now:yyyy-MM-dd HH-mm} ({period.Title}).zip", "Сохранить архивы для поддержки");
        if (path is null)
            return;

        IsCollecting = true;
        SupportMessage = "Собираются архивы…";
        SupportTone = Tone.Info;
        try
        {
            // The plan is rebuilt with the same now value that was used for the file name.
            ArchiveBundlePlan plan = await Task.Run(() => ArchiveBundle.Plan(archiveDirectory, period, now));
            // Progress created on the UI thread posts each count back there; the message shows the
            // files done out of plan.Files.Count.
            var progress = new Progress<int>(done => SupportMessage = $"Собираются архивы: {done} из {plan.Files.Count} файлов…");
            // Returns the number of files packed, which is reported in the success message.
            int packed = await Task.Run(() => ArchiveBundle.Create(path, plan, period, archiveDirectory, now, progress));
            SupportMessage = $"Архивы сохранены: {path} (файлов: {packed}). Отправьте их разработчику.";
            SupportTone = Tone.Success;
            ShowInExplorer(path);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            SupportMessage = "Архивы не сохранены: " + exception.Message;
            SupportTone = Tone.Danger;
        }
        finally
        {
            // The finally block clears IsCollecting on every exit path, including exceptions that
            // propagate.
            IsCollecting = false;
        }
    }

    /// <summary>
    /// Failure to start Explorer is swallowed; the success message already shows the path.
    /// </summary>
    private static void ShowInExplorer(string path)
    {
        try
        {
            // The /select argument with the path in quotes opens the folder and highlights the
            // saved file.
            Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + path + "\"") { UseShellExecute = true });
        }
        catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
        }
    }

    /// <summary>Сохраняет всё, что нужно понять нынешнее состояние стенда, в один ZIP (не в облако).</summary>
    [RelayCommand]
    private async Task CollectSupportAsync()
    {
        // Unlike the archive bundle, there is no period and no archive check; the whole report is
        // built from the app paths.
        DateTimeOffset now = DateTimeOffset.Now;
        string? path = dialogs.SaveFile("Архив ZIP (*.zip)|*.zip",
            $"MIVONIA отчёт {now:yyyy-MM-dd HH-mm}.zip", "Сохранить отчёт для поддержки");
        if (path is null)
            return;

        IsCollecting = true;
        SupportMessage = "Собирается отчёт…";
        SupportTone = Tone.Info;
        try
        {
            // Returns the number of files included, which is shown in the success message.
            int included = await Task.Run(() => SupportBundle.Create(path, paths, now));
            SupportMessage = $"Отчёт сохранён: {path} (файлов: {included}). Отправьте его разработчику.";
            SupportTone = Tone.Success;
            ShowInExplorer(path);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            SupportMessage = "Отчёт не сохранён: " + exception.Message;
            SupportTone = Tone.Danger;
        }
        finally
        {
            IsCollecting = false;
        }
    }

    #endregion
}
