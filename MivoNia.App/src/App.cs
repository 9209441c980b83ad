/*
 * Starts the application, shuts it down on a startup failure, guards the close of the main window
 * while a trial runs, and relaunches the process when asked. OnStartup runs BootstrapAsync and,
 * when the `--snapshot` argument is present, a self-check run; any startup exception is routed to
 * FailStartupAsync, which tears down runtime, demo and host before exiting with code 1. The flags
 * closeConfirmed and shuttingDown are shared by the close path: OnMainWindowClosing cancels every
 * close until one of them is set, and ConfirmCloseAsync or CloseAfterTrialAsync set closeConfirmed
 * and call Close again. A named mutex derived from the data root allows one process per data root,
 * and StartAgain releases it before starting the new process. The remaining static helpers walk
 * the visual tree, restore window placement and build trial steps.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using MivoNia.App.Services;
using MivoNia.App.ViewModels.Devices;
using MivoNia.App.ViewModels.Groups;
using MivoNia.App.ViewModels.Settings;
using MivoNia.App.ViewModels.Shell;
using MivoNia.App.ViewModels.Trials;
using MivoNia.App.Views;
using MivoNia.Core;
using MivoNia.Core.Model;
using MivoNia.Core.Signing;
using MivoNia.Core.Site;
using MivoNia.Core.Trials;
using MivoNia.Runtime;
using MivoNia.Runtime.Trials;
using MivoNia.Simulation;
using MivoNia.Wpf;
using MivoNia.Wpf.Controls;
using MivoNia.Wpf.Diagnostics;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Serilog;

namespace MivoNia.App
{
    /// <summary>
    /// Точка входа приложения: композиция узлов и запуск главного окна.
    /// <para>
    /// Здесь собраны запуск, закрытие главного окна, перезапуск, сбои, запись журнала
    /// и расположения окон.
    /// </para>
    /// </summary>
    public partial class App : Application
    {
    /// <summary>Параметры перезапуска.</summary>
    private readonly AppRestart restart = new();

        #region Состояние приложения

    /// <summary>
    /// Arguments of this launch, kept so StartAgain can start the new process with the same
    /// options.
    /// </summary>
    private string[] startupArgs = Array.Empty<string>();

    /// <summary>
    /// Created during bootstrap; FailStartupAsync disposes runtime, then demo, then stops and
    /// disposes host, skipping any that are still null.
    /// </summary>
    private IHost? host;
    private MivoNiaRuntime? runtime;
    private DemoSite? demo;
    private DemoModule? demoModule;
    private UiClock? clock;
    private PanelHostService? panels;
    private UiSettingsStore? uiStore;
    private MainWindow? mainWindow;
    /// <summary>
    /// Once true, OnMainWindowClosing lets the close proceed instead of cancelling it and asking
    /// the operator.
    /// </summary>
    private bool closeConfirmed;
    /// <summary>
    /// Set when the operator has chosen to stop a running trial in order to close; a later close
    /// attempt then only offers to drop the remaining load.
    /// </summary>
    private bool closingAfterTrial;
    private bool shuttingDown;
    private bool restartRequested;
    /// <summary>
    /// Static so the ownership lasts for the life of the process; null when no mutex is held.
    /// </summary>
    private static Mutex? instanceMutex;
    /// <summary>
    /// These three fields throttle the error dialog in OnDispatcherUnhandledException: one dialog
    /// at a time, and no repeat of the same message within a minute of the last shown one.
    /// </summary>
    private bool showingError;
    private string? lastErrorText;
    private DateTime lastErrorTime;

    #endregion

    #region Точка входа и запуск приложения

    /// <summary>
    /// An exception from RunSnapshotsAsync ends the run: it is logged, exit code 2 marks the run
    /// failed, and the window is closed as a finished run closes it.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
        {
            // Culture and timer resolution are set before base.OnStartup and before any window or
            // service is created.
            AppCulture.Apply(TextFormat.Culture);
            TimerResolution.Begin();
            base.OnStartup(e);
            string[] args = e.Args;
            // Stored before bootstrap so a restart can reuse them even if startup later fails.
            startupArgs = args;
            MainViewModel? viewModel;
            try
            {
                // A null view model means there is nothing to check, so the snapshot options below
                // are ignored.
                viewModel = await BootstrapAsync(args);
            }
            catch (Exception exception)
            {
                // FailStartupAsync ends with Shutdown(1), so nothing after this point runs.
                await FailStartupAsync(exception, args);
                return;
            }

            if (viewModel is not null)
            {
                // Only the presence of `--snapshot` selects self-check mode; the other options are
                // passed along and have no effect without it.
                string? snapshotPath = AppPaths.Argument(args, "--snapshot");
                string? setpoint = AppPaths.Argument(args, "--snapshot-setpoint");
                string? reactive = AppPaths.Argument(args, "--snapshot-reactive");
                bool trial = AppPaths.Flag(args, "--snapshot-trial");
                bool aerodrome = AppPaths.Flag(args, "--snapshot-aerodrome");
                bool direct = AppPaths.Flag(args, "--snapshot-dc");
                bool battery = AppPaths.Flag(args, "--snapshot-battery");
                bool tour = AppPaths.Flag(args, "--snapshot-tour");
                if (snapshotPath is not null)
                {
                    try
                    {
                        await RunSnapshotsAsync(viewModel, snapshotPath, setpoint, reactive, trial, aerodrome, direct, battery, tour);
                    }
                    catch (Exception exception)
                    {
                        Log.Error(exception, "Самопроверка прервана");
                        Environment.ExitCode = 2;
                        // Set before Close so OnMainWindowClosing does not cancel it and open the
                        // confirmation dialog.
                        closeConfirmed = true;
                        mainWindow?.Close();
                    }
                }
            }
        }

    private async Task FailStartupAsync(Exception exception, string[] args)
        {
            // Set first so any window closing during teardown passes OnMainWindowClosing without a
            // confirmation dialog.
            shuttingDown = true;
            Log.Fatal(exception, "Ошибка запуска");
            // The report path can be null; the message then omits the developer report line.
            string? report = MivoNia.Wpf.Diagnostics.CrashReporter.Write(exception, "Ошибка запуска — программа завершена");
            // Teardown order is clock, runtime, demo, then host; because all three disposals share
            // one try, a throw from an earlier one skips the later ones and goes straight to the
            // log flush.
            clock?.Stop();
            try
            {
                if (runtime is not null)
                {
                    await runtime.DisposeAsync();
                }

                if (demo is not null)
                {
                    await demo.DisposeAsync();
                }

                if (host is not null)
                {
                    // The host gets at most 5 seconds to stop its services before it is disposed.
                    await host.StopAsync(TimeSpan.FromSeconds(5));
                    host.Dispose();
                }
            }
            catch (Exception shutdownException)
            {
                Log.Error(shutdownException, "Ошибка при остановке после сбоя запуска");
            }

            // The log is flushed before the modal message so the records are on disk while the box
            // waits for the user.
            await Log.CloseAndFlushAsync();
            // In self-check mode no one is there to press OK, so the message is skipped and the
            // process exits directly.
            if (AppPaths.Argument(args, "--snapshot") is null)
            {
                MessageBox.Show(
                    $"Программа не смогла запуститься: {exception.Message}\n\nСвязь с устройствами закрыта." +
                    (report is null ? string.Empty : $"\n\nОтчёт для разработчика: {report}"),
                    "MIVONIA — ошибка запуска",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
            // Exit code 1 marks a startup failure, distinct from code 2 used for a failed
            // self-check.
            Shutdown(1);
        }

    private static bool AcquireSingleInstance(AppPaths paths)
        {
            // The path is made absolute, stripped of trailing separators and upper-cased so
            // different spellings of one folder give one name, for example `C:\Data\` and
            // `c:\data` both become `C:\DATA`.
            string normalized = Path.GetFullPath(paths.DataRoot)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                .ToUpperInvariant();
            // SHA-256 of the UTF-8 bytes as a hex string; the first 16 hex characters, i.e. 8
            // bytes of the hash, go into the mutex name.
            string digest = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(normalized)))[..16];
            // The `Local\` prefix scopes the name to the current session; created is false when
            // another process in that session already holds a mutex for the same data root.
            instanceMutex = new Mutex(true, $@"Local\MIVONIA-App-{digest}", out bool created);
            if (created)
            {
                return true;
            }

            // The handle to the other process's mutex is not kept, and false tells the caller
            // another instance is running.
            instanceMutex.Dispose();
            instanceMutex = null;
            return false;
        }

    private static (SystemModel Model, ConfigSession Session, SiteLoadResult Result) LoadSite(AppPaths paths)
        {
            // Loads the site file and the profiles it uses, checking signatures against the
            // production keys; AppInfo.AllowUnsigned decides whether unsigned profiles are
            // accepted.
            SiteLoadResult result = SiteLoader.Load(paths.SiteFile, paths.ProfilesDirectory,
                                                    TrustedSigningKeys.Production, AppInfo.AllowUnsigned);
            foreach (string note in result.Notes)
            {
                Log.Warning("Состав объекта: {Note}", note);
            }

            foreach (MivoNia.Core.Site.ModuleProblem problem in result.Problems)
            {
                Log.Warning("{Problem}", problem.Text);
            }

            // Only rejected profile files are logged here; accepted ones appear in the count
            // below.
            foreach (ProfileFileInfo file in result.Profiles.Where(item => !item.Accepted))
            {
                Log.Warning("Профиль {File} не принят: {Problem}", file.File, file.Problem);
            }

            SystemModel model = result.Model;
            Log.Information("Объект «{Title}»: модулей {Count}, файлов профилей {Profiles}.",
                            model.Title, model.Devices.Count, result.Profiles.Count);
            // Distinct key ids of the valid signatures, listed in the success message.
            string[] keys = model.Devices.Select(device => device.Profile.Signature)
                                  .Where(signature => signature.IsValid)
                                  .Select(signature => signature.KeyId).Distinct().ToArray();
            (string signatureText, Tone signatureTone) = model.Devices.Count == 0
                ? ("Модулей в составе нет.", Tone.Neutral)
                : MivoNia.Wpf.ProgramInfo.IsDemoEdition
                    ? ("Демо-профили встроенных модулей (без подписи: к настоящим модулям демо-версия не подключается).",
                       Tone.Info)
                    : result.HasUnsigned
                        ? ("Есть профиль без подписи — его принимает только отладочная сборка, производственная не загрузит.",
                           Tone.Warning)
                        : ("Профили модулей подписаны (ключ " + string.Join(", ", keys) + ").",
                           Tone.Success);
            // UnsignedDebug is true only for unsigned profiles outside the demo edition; the
            // caller also gets the full load result.
            return (model, new ConfigSession
            {
                SitePath = paths.SiteFile,
                SignatureText = signatureText,
                SignatureTone = signatureTone,
                UnsignedDebug = result.HasUnsigned && !MivoNia.Wpf.ProgramInfo.IsDemoEdition,
                Fingerprint = result.Fingerprint,
                ProfileFiles = result.UsedProfileFiles,
            }, result);
        }

    #endregion

    #region Закрытие окна и перезапуск

    private void OnMainWindowClosing(object? sender, CancelEventArgs e)
        {
            // The first close request is cancelled and a confirmation starts; the confirmed
            // request arrives here later through a second Close call.
            if (closeConfirmed || shuttingDown)
            {
                // Закрытие уже подтверждено — расположение запоминается.
                if (mainWindow is not null && uiStore is not null)
                {
                    // A null capture leaves the previously stored placement in the settings
                    // unchanged.
                    WindowPlacement? placement = PanelHostService.Capture(mainWindow);
                    if (placement is not null)
                    {
                        uiStore.Settings.MainWindow = placement;
                    }
                }

                return;
            }

            e.Cancel = true;
            // Not awaited: the Closing handler must return at once, and the dialog result later
            // triggers the real close.
            _ = ConfirmCloseAsync();
        }

    private async Task ConfirmCloseAsync()
        {
            // Until bootstrap has built the host and runtime there is nothing to protect, so the
            // window closes without asking.
            DialogService? dialogs = host?.Services.GetRequiredService<DialogService>();
            if (dialogs is null || runtime is null)
            {
                closeConfirmed = true;
                // Close is posted through the dispatcher because this branch runs synchronously
                // inside the Closing handler, where WPF does not allow calling Close.
                Dispatcher.BeginInvoke(() => mainWindow?.Close());
                return;
            }

            // Only a trial in the Running state needs a decision; any other state closes at once.
            TrialRun? run = runtime.Trials?.Current;
            bool shouldClose = true;
            if (run is not null && run.Status == TrialRunStatus.Running)
            {
                await CloseAfterTrialAsync(dialogs, run);
                return;
            }

            if (shouldClose)
            {
                closeConfirmed = true;
                Dispatcher.BeginInvoke(() => mainWindow?.Close());
            }
        }

    private async Task CloseAfterTrialAsync(DialogService dialogs, TrialRun run)
        {
            if (closingAfterTrial)
            {
                // On a repeat attempt the dialog appears only while load is being removed;
                // otherwise the request is ignored and the window closes when the earlier await of
                // run.Completion finishes.
                bool dropNow = run.Unloading is not null
                    && await dialogs.ConfirmAsync(
                        "Закрыть программу: нагрузка снимается",
                        "Нагрузка испытания снимается плавно — программа закроется, когда она будет снята. Сбросить оставшуюся нагрузку сразу и закрыть? Для установки это резкий сброс.",
                        "Сбросить сразу и закрыть", true, cancelText: "Отмена");
                if (dropNow)
                {
                    run.DropNow();
                }

                return;
            }

            (string Summary, bool Planned) stop = TrialHub.StopMessage(run.StopPlan());
            DialogChoice choice = await dialogs.ChooseAsync(
                "Закрыть программу: идёт испытание",
                "Без программы испытание продолжаться не может — оно будет прервано. "
                    + stop.Summary.Replace("Остановить испытание? ", string.Empty, StringComparison.Ordinal),
                stop.Planned ? "Прервать, снять плавно и закрыть" : "Прервать испытание и закрыть",
                stop.Planned ? "Сбросить сразу и закрыть" : string.Empty,
                true,
                cancelText: "Отмена");
            // The trial may have ended while the dialog was open; then nothing is stopped and the
            // window stays open for a new close attempt.
            if (choice == DialogChoice.Cancel || run.Status != TrialRunStatus.Running)
            {
                return;
            }

            closingAfterTrial = true;
            // The Alternative choice asks Stop for an immediate drop of the load; the reason text
            // is passed to the run.
            run.Stop(choice == DialogChoice.Alternative, "программа закрыта оператором");
            // Вкладку хода испытания — к экрану.
            MainViewModel? main = host?.Services.GetRequiredService<MainViewModel>();
            // The progress tab is opened so the operator can watch the stop while the program
            // waits for it.
            main?.TrialHub.OpenProgress();
            // The window closes only after the run has fully completed, including any unloading.
            await run.Completion;
            closeConfirmed = true;
            mainWindow?.Close();
        }

    private void StartAgain()
        {
            try
            {
                // Released before the launch so the new process can take the mutex for the same
                // data root; it stays released even if the launch then fails.
                instanceMutex?.ReleaseMutex();
                instanceMutex?.Dispose();
                instanceMutex = null;
                string? executable = Environment.ProcessPath;
                if (executable is not null)
                {
                    ProcessStartInfo start = new ProcessStartInfo(executable) { UseShellExecute = false };
                    // For a restart that asks for module choice, the `--module` option is removed;
                    // the other arguments are kept as given.
                    string[] arguments = restart.ChooseModule
                        ? AppPaths.Without(startupArgs, "--module")
                        : startupArgs;
                    if (!AppPaths.Flag(arguments, "--no-tour"))
                    {
                        // `--no-tour` is appended only when missing, so repeated restarts do not
                        // pile up copies.
                        arguments = [.. arguments, "--no-tour"];
                    }
                    foreach (string argument in arguments)
                    {
                        // ArgumentList passes each argument separately, so values with spaces need
                        // no manual quoting.
                        start.ArgumentList.Add(argument);
                    }
                    Process.Start(start);
                }
            }
            catch (Exception exception) when (exception is System.ComponentModel.Win32Exception
                                           or InvalidOperationException
                                           or System.Security.Cryptography.CryptographicException)
            {
                MessageBox.Show(
                    $"Программа не смогла запуститься снова: {exception.Message}\n\nЗапустите её вручную.",
                    "MIVONIA — перезапуск", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

protected override void OnExit(ExitEventArgs e)
        {
            // Marked before base.OnExit, on every path that reaches OnExit.
            CrashReporter.MarkCleanExit();
            base.OnExit(e);
        }

    #endregion

    #region Обработка сбоев интерфейса

        private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            Log.Error(e.Exception, "Необработанное исключение интерфейса");
            // Marking the exception handled keeps the dispatcher and the application running.
            e.Handled = true;
            // --snapshot не имеет права модальным окном ждать ответа человека, которого нет.
            if (Environment.GetCommandLineArgs().Any(arg => arg.Equals("--snapshot", StringComparison.OrdinalIgnoreCase)))
            {
                CrashReporter.Write(e.Exception, "Ошибка интерфейса — программа продолжила работу");
                Environment.ExitCode = 2;
                return;
            }

            // Повторяющийся сбой не должен превращаться в стену одинаковых окон.
            DateTime now = DateTime.UtcNow;
            // MessageBox pumps messages, so another exception can arrive while a dialog is open;
            // it is logged above but gets no report and no second dialog.
            if (showingError
                || (e.Exception.Message == lastErrorText && now - lastErrorTime < TimeSpan.FromMinutes(1)))
            {
                return;
            }

            CrashReporter.Write(e.Exception, "Ошибка интерфейса — программа продолжила работу");
            lastErrorText = e.Exception.Message;
            lastErrorTime = now;
            showingError = true;
            try
            {
                MessageBox.Show(
                    $"Непредвиденная ошибка интерфейса: {e.Exception.Message}\n\nПодробности записаны в журнал.",
                    "MIVONIA", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Reset in finally so a failure inside MessageBox.Show cannot block all later
                // dialogs.
                showingError = false;
            }
        }

        #endregion

        #region Структурированный журнал

        /// <summary>
        /// Настройка журнала: общие файлы <c>mivonia-*.log</c> и отдельные файлы <c>operator-*.log</c>
        /// для записей категории <c>MivoNia.OperatorActions</c>.
        /// </summary>
        private static void ConfigureLogging(AppPaths paths)
        {
            // Records from MivoNia.OperatorActions go only to operator-*.log, and everything else
            // goes to mivonia-*.log. Serilog adds the date to each file name, and a numeric suffix
            // once a file reaches 1 GiB. General files are kept for 90 days' worth of files;
            // operator files are never deleted.
            Log.Logger = new LoggerConfiguration()
                .MinimumLevel.Information()
                .MinimumLevel.Override("Microsoft", Serilog.Events.LogEventLevel.Warning)
                .Enrich.FromLogContext()
                .WriteTo.Logger(cfg => cfg
                    .Filter.ByExcluding(Serilog.Filters.Matching.FromSource("MivoNia.OperatorActions"))
                    .WriteTo.File(Path.Combine(paths.LogsDirectory, "mivonia-.log"),
                        rollingInterval: RollingInterval.Day,
                        fileSizeLimitBytes: 1024L * 1024 * 1024,
                        rollOnFileSizeLimit: true,
                        retainedFileCountLimit: 90,
                        outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff} [{Level:u3}] {SourceContext}: {Message:lj}{NewLine}{Exception}"))
                .WriteTo.Logger(cfg => cfg
                    .Filter.ByIncludingOnly(Serilog.Filters.Matching.FromSource("MivoNia.OperatorActions"))
                    .WriteTo.File(Path.Combine(paths.LogsDirectory, "operator-.log"),
                        rollingInterval: RollingInterval.Day,
                        fileSizeLimitBytes: 1024L * 1024 * 1024,
                        rollOnFileSizeLimit: true,
                        retainedFileCountLimit: null,
                        outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss} {Message:lj}{NewLine}"))
                .CreateLogger();
        }

        #endregion

        #region Расположения окон

        /// <summary>
        /// Восстанавливает окно из записанного расположения, если оно видно на имеющихся экранах
        /// (<see cref="PanelHostService.IsVisibleOnScreens"/>).
        /// </summary>
        private static void RestorePlacement(Window window, WindowPlacement? placement)
        {
            // A missing placement or one that lies off every screen leaves the window at its
            // default startup position and size.
            if (placement is null || !PanelHostService.IsVisibleOnScreens(placement))
            {
                return;
            }

            // Manual is needed, otherwise the window's startup location overrides Left and Top.
            window.WindowStartupLocation = WindowStartupLocation.Manual;
            window.Left = placement.Left;
            window.Top = placement.Top;
            // The saved size is clamped up to the window minimum, for example a saved width of 300
            // with MinWidth 800 gives 800.
            window.Width = Math.Max(window.MinWidth, placement.Width);
            window.Height = Math.Max(window.MinHeight, placement.Height);
        }

        #endregion

        #region Обход дерева элементов

        /// <summary>Прокручивает все видимые области прокрутки к началу.</summary>
        private static void ScrollToStart(DependencyObject root)
        {
            // Recursion continues below each ScrollViewer, so nested scroll areas are reset too;
            // viewers with no content beyond the viewport are left alone.
            for (int index = 0; index < VisualTreeHelper.GetChildrenCount(root); index++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(root, index);
                if (child is ScrollViewer viewer && viewer.IsVisible && viewer.ScrollableHeight > 0)
                {
                    viewer.ScrollToHome();
                }

                ScrollToStart(child);
            }
        }

        /// <summary>Прокручивает все видимые области прокрутки к заданному смещению.</summary>
        private static void ScrollTo(DependencyObject root, double offset)
        {
            // Every visible scrollable viewer, nested ones included, gets the same absolute
            // vertical offset.
            for (int index = 0; index < VisualTreeHelper.GetChildrenCount(root); index++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(root, index);
                if (child is ScrollViewer viewer && viewer.IsVisible && viewer.ScrollableHeight > 0)
                {
                    viewer.ScrollToVerticalOffset(offset);
                }

                ScrollTo(child, offset);
            }
        }

        /// <summary>Прокручивает все видимые области прокрутки к концу.</summary>
        private static void ScrollToEnd(DependencyObject root)
        {
            // Like ScrollToStart, nested scrollable viewers are moved as well.
            for (int index = 0; index < VisualTreeHelper.GetChildrenCount(root); index++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(root, index);
                if (child is ScrollViewer viewer && viewer.IsVisible && viewer.ScrollableHeight > 0)
                {
                    viewer.ScrollToEnd();
                }

                ScrollToEnd(child);
            }
        }

        /// <summary>Показывает рамку плитки с заданными данными; <c>false</c>, если рамка не найдена.</summary>
        private static bool BringIntoView(DependencyObject root, object tile)
        {
            // Depth-first search that stops at the first TileFrame whose DataContext is the very
            // same object as the tile.
            for (int index = 0; index < VisualTreeHelper.GetChildrenCount(root); index++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(root, index);
                if (child is TileFrame frame && frame.DataContext == tile)
                {
                    frame.BringIntoView();
                    return true;
                }

                if (BringIntoView(child, tile))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>Первый видимый элемент заданного типа в дереве.</summary>
        private static T? FindVisual<T>(DependencyObject root) where T : DependencyObject
        {
            // Depth-first, parents before children; a match that is a UIElement counts only when
            // visible, other matches always count, and an invisible match's descendants are still
            // searched.
            for (int index = 0; index < VisualTreeHelper.GetChildrenCount(root); index++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(root, index);
                if (child is T match && (child is not UIElement element || element.IsVisible))
                {
                    return match;
                }

                T? nested = FindVisual<T>(child);
                if (nested is not null)
                {
                    return nested;
                }
            }

            return null;
        }

        /// <summary>Содержимое первого открытого всплывающего окна в дереве.</summary>
        private static FrameworkElement? OpenPopupContent(DependencyObject root)
        {
            // Returns the child of the first open Popup found depth-first; an open popup whose
            // child is not a FrameworkElement is passed over and its descendants are searched.
            for (int index = 0; index < VisualTreeHelper.GetChildrenCount(root); index++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(root, index);
                if (child is Popup { IsOpen: true, Child: FrameworkElement content })
                {
                    return content;
                }

                FrameworkElement? nested = OpenPopupContent(child);
                if (nested is not null)
                {
                    return nested;
                }
            }

            return null;
        }

        /// <summary>Переключает вкладку выбранной группы.</summary>
        private static void SetGroupTab(MainViewModel viewModel, int tab)
        {
            // With no group selected the call does nothing.
            GroupViewModel? group = viewModel.Groups.SelectedGroup;
            if (group is not null)
            {
                group.SelectedTab = tab;
            }
        }

        /// <summary>Переключает вкладку выбранного устройства и, если задана, служебную страницу.</summary>
        private static void SetDeviceTab(MainViewModel viewModel, int tab, int? page = null)
        {
            DeviceViewModel? device = viewModel.Devices.SelectedDevice;
            if (device is null)
            {
                return;
            }

            // When page is not given, the device's previous service page is kept.
            device.SelectedTab = tab;
            if (page.HasValue)
            {
                device.ServicePage = page.Value;
            }
        }

        #endregion

    #region Общие вспомогательные части

    /// <summary>Разбор числа из поля: число или <c>null</c>, если пусто либо не число.</summary>
        internal static double? ParseNumber(string? text)
        {
            // Parsing uses the invariant culture with NumberStyles.Float, so "1.5" and "1e3"
            // (1000) parse, while "1,5", null and empty text give null.
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double value)
                ? value : null;
        }

    /// <summary>Одна ступень испытания.</summary>
        internal static TrialStep MakeStep(string caption, double level, HoldMode hold, double holdS, StepChecks checks,
            StepApproach approach = StepApproach.Auto)
        {
            // The settle limit is fixed at 60 for every step; only caption, level, hold, checks
            // and approach vary.
            return new TrialStep
            {
                Caption = caption,
                Level = level,
                Hold = hold,
                HoldS = holdS,
                SettleLimitS = 60,
                Checks = checks,
                Approach = approach,
            };
        }

    /// <summary>Ждёт условие, но не дольше заданного срока.</summary>
        internal static async Task WaitUntilAsync(Func<bool> condition, int seconds)
        {
            // The condition is polled every 200 ms, so a 5-second limit gives about 25 checks;
            // with zero or negative seconds it is checked once.
            DateTime deadline = DateTime.UtcNow.AddSeconds(seconds);
            // Returns when the condition holds or time is up without saying which, so callers must
            // test the condition again.
            while (!condition() && DateTime.UtcNow < deadline)
            {
                await Task.Delay(200);
            }
        }

    #endregion
    }
}
