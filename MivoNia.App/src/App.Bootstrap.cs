using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using MivoNia.Modbus;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using MivoNia.App.Demo;
using MivoNia.App.Services;
using MivoNia.App.ViewModels.Shell;
using MivoNia.Runtime;
using MivoNia.Runtime.Archive;
using MivoNia.Runtime.Journal;
using MivoNia.Runtime.Trials;
using MivoNia.Simulation;
using MivoNia.Wpf;
using MivoNia.Wpf.Diagnostics;
using Serilog;
using Serilog.Events;
using Serilog.Extensions.Hosting;
using Serilog.Extensions.Logging;

namespace MivoNia.App;

public partial class App : System.Windows.Application
{
    /// <summary>
    /// Returns null! on every early exit after calling Shutdown; the caller must not use the result
    /// then. Exit codes: 1 for a failed start, 3 for a refused second copy, whatever
    /// RegisterMachine returns for the registration run.
    /// </summary>
    public async Task<MainViewModel> BootstrapAsync(string[] args)
    {
        // The demo process must never open a network connection of its own. Set before any
        // ModbusClient exists.
        if (ProgramInfo.IsDemoEdition) ModbusConnector.DisableNetwork();

        // Short-lived re-registration process (it is granted the elevation this one
        // is not). It must run before single-instance detection.
        if (CrashDumps.IsRegisterRun(args))
        {
            Shutdown(CrashDumps.RegisterMachine());
            return null!;
        }

        // Assigned only inside the try; the catch always returns, so paths is set for everything
        // below.
        AppPaths paths;
        // Folder creation can still fail in a place the program does not own (network
        // share, an anti-virus lock, a cloud-drive conflict file): the startup object
        // faults and WPF exits with no window and nothing on screen. Say it.
        try
        {
            // Appearance must be applied before anything real is shown: the Modbus
            // gateway dialogs are WPF windows and must inherit the application theme.
            ThemeManager.Initialize(this, AppPaths.Flag(args, "--dark") ? ThemeKind.Dark : ThemeKind.Light);
            // Role-coloured terminal view; merged by the shell but also needed by the
            // scheme window, which this module opens on its own.
            Resources.MergedDictionaries.Add(new ResourceDictionary
            {
                Source = new Uri("pack://application:,,,/Demo/SchemeViews.xaml")
            });

            // The full edition has no module picker: it runs the data folder of the arguments.
            var module = ProgramInfo.IsDemoEdition ? DemoStart.Choose(args) : null;
            // No module chosen means nothing to run, so the process ends with the default exit
            // code.
            if (module == null && ProgramInfo.IsDemoEdition)
            {
                Shutdown();
                return null!;
            }
            demoModule = module?.Module;
            startupArgs = module?.Arguments ?? args;
            paths = module?.Paths ?? AppPaths.FromArguments(args);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Logging is not configured yet, so this dialog is the only trace of the failure.
            MessageBox.Show("Нет доступа к папке данных приложения: " + exception.Message,
                "MIVONIA", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(1);
            return null!;
        }

        // One copy per place: two against the same data folder would both drive the
        // same boards at once.
        if (!AcquireSingleInstance(paths))
        {
            // The snapshot is the installation's own test instrument, launched while
            // the operator's copy is running. Raising a dialog here blocks the one
            // process waiting for its window and exit code — the operator's running
            // copy and its modules would then have to be aborted by hand (observed in
            // the field). The refusal is still here, only shown when a person started
            // the copy that was refused.
            if (AppPaths.Argument(args, "--snapshot") == null)
            {
                MessageBox.Show(
                    "MIVONIA уже запущена с этой папкой данных:\n" + paths.DataRoot +
                    "\n\nВторая копия управляла бы теми же модулями одновременно с первой. " +
                    "Переключитесь на открытое окно программы.",
                    "MIVONIA уже запущена", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            Shutdown(3);
            return null!;
        }

        // Only after single-instance detection, which must keep working in a read-only folder.
        var writable = paths.CheckWritable();
        // Under --snapshot a modal MessageBox here would show and wedge headless
        // runs exactly like the startup-problem dialog — the operator then
        // gets an unexplained dead process instead of a snapshot. The warning is
        // still logged just below.
        if (writable != null && AppPaths.Argument(args, "--snapshot") == null)
        {
            MessageBox.Show(
                "В папку программы нельзя записывать:\n" + paths.DataRoot + "\n\n" + writable +
                "\n\nЖурналы, фоновый архив и настройки сохраняться не будут. " +
                "Управление нагрузкой работает.\n" +
                "Переместите программу в папку с правом записи (например, C:\\MIVONIA) " +
                "или укажите папку данных ключом --data.",
                "MIVONIA — нет доступа на запись", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        // Logging starts only now because it needs the data folder. The writable warning raised
        // earlier is recorded just below.
        ConfigureLogging(paths);
        if (writable != null) Log.Warning("Папка данных недоступна для записи: {Error}", writable);

        DispatcherUnhandledException += OnDispatcherUnhandledException;
        // The process is going down after this handler, so the log is flushed here or the last
        // entries are lost.
        AppDomain.CurrentDomain.UnhandledException += (_, exception) =>
        {
            Log.Fatal(exception.ExceptionObject as Exception, "Необработанное исключение");
            Log.CloseAndFlush();
        };
        TaskScheduler.UnobservedTaskException += (_, exception) =>
        {
            Log.Error(exception.Exception, "Необработанное исключение задачи");
            exception.SetObserved();
        };
        // Dumps for a failure far outside our own call stacks (a fatal native exception
        // in a board library corrupts memory; the process dies before any CLR handler
        // runs). Minidumps only — the complete dump holds logged Modbus payloads.
        CrashReporter.Install(new CrashReporterOptions("MIVONIA Control Center", "mivonia", paths.LogsDirectory)
        {
            LogPattern = "mivonia-*.log",
            Details = () => runtime == null ? [] : [MivoNiaDiagnostics.Report(runtime)]
        });
        Log.Information("Запуск MIVONIA Control Center {Version}. Папка данных: {DataRoot}",
            AppInfo.Version, paths.DataRoot);

        // PreviousCrash is read again after the window exists, where it reaches the journal and
        // the operator.
        var previousCrash = CrashReporter.PreviousCrash;
        if (previousCrash != null) Log.Warning("{Previous}", previousCrash);

        if (AppPaths.Argument(args, "--snapshot") != null)
        {
            // Binding errors are collected only for snapshot runs.
            BindingErrorListener.Attach();
        }
        // Every installed module runs the scenario (the options stay per module).
        var demoProblem = demoModule is null ? null : DemoData.Prepare(paths, demoModule);
        if (demoProblem != null)
        {
            Log.Error("Демо-версия не запущена: {Problem}", demoProblem);
            // Flushed before the dialog, so the log is complete even if the dialog is never
            // dismissed.
            await Log.CloseAndFlushAsync();
            if (AppPaths.Argument(args, "--snapshot") == null)
            {
                MessageBox.Show(demoProblem, "MIVONIA — демо-версия",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            Shutdown(1);
            return null!;
        }

        // Appearance — carried by the shared store, which the operator desk also writes.
        uiStore = new UiSettingsStore(paths);
        // Either the stored setting or the --dark flag turns the theme dark. The flag cannot force
        // light.
        var dark = uiStore.Settings.Theme == "dark" || AppPaths.Flag(args, "--dark");
        ThemeManager.Initialize(this, dark ? ThemeKind.Dark : ThemeKind.Light);

        // The configuration is loaded ONCE and shared: the object's site must match the
        // object actually simulated. Two independent loads made them disagree the moment
        // a settings file was damaged (the desk shows a correctly configured site and a
        // running object that still has no sockets).
        var (model, session, site) = LoadSite(paths);

        // The demo site runs before the host is built. The runtime is given its simulated network
        // as the connector, so every Modbus exchange goes to the simulation; the full edition
        // talks Modbus TCP to the real modules.
        demo = demoModule is null ? null : DemoSite.Start(model, site.Site, DemoSettings.Read(paths.SettingsDirectory));
        ModbusConnector connector = demo is null ? ModbusConnector.Tcp : demo.Network;

        // DisableDefaults leaves out the default configuration sources and logging providers. With
        // ClearProviders and AddSerilog, every ILogger goes to Serilog only.
        var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings
        {
            Args = args,
            ContentRootPath = paths.DataRoot,
            DisableDefaults = true
        });
        builder.Logging.ClearProviders();
        builder.Services.AddSerilog();
        builder.Services.AddSingleton(paths);
        builder.Services.AddSingleton(uiStore);
        builder.Services.AddSingleton(session);
        builder.Services.AddSingleton(model);
        builder.Services.AddSingleton(site);
        // If capturing the window state fails, the restart is cancelled and restartRequested stays
        // false. The process keeps running.
        restart.Requested += () =>
        {
            AppSettings settings;
            Window? window;
            try
            {
                // Snapshot the current UI before the process restarts.
                settings = uiStore.Transaction();
                window = MainWindow;
                // A minimized or maximized window keeps the stored placement, because its bounds
                // are not its normal-state bounds.
                settings.MainWindow = window is null or { WindowState: WindowState.Minimized or WindowState.Maximized }
                    ? settings.MainWindow
                    : new WindowPlacement
                    {
                        Left = window.Left,
                        Top = window.Top,
                        Width = window.Width,
                        Height = window.Height,
                        Maximized = window.WindowState == WindowState.Maximized
                    };
            }
            catch (Exception exception)
            {
                Log.Error(exception, "Перезапуск отменён: не удалось сохранить настройки окон");
                return;
            }
            restartRequested = true;
            // The store may already be disposed; the snapshot taken above still carries the
            // placement.
            try { uiStore.Settings.MainWindow = settings.MainWindow; }
            catch (ObjectDisposedException) { }
            try { panels?.SaveAndCloseAll(); }
            catch (Exception exception) { Log.Error(exception, "Не удалось сохранить положение окон при перезапуске"); }
            // The shutdown handler starts the fresh process and ends this one; it
            // runs through the same close-and-flush path as a normal exit.
            _ = ShutdownAsync();
        };
        builder.Services.AddSingleton(restart);
        if (demoModule is not null) builder.Services.AddSingleton(demoModule);
        // The cloud (upload, updates, profiles) is only for the full edition.
        else builder.Services.AddSingleton(services => new CloudService(paths, site,
            text => services.GetRequiredService<MivoNiaRuntime>().Journal.Add(JournalLevel.Info, "Облако", text)));
        // This factory runs on the first resolve. The runtime gets the site already loaded and
        // the data folder's files for groups, archive and trials.
        builder.Services.AddSingleton<MivoNiaRuntime>(services => new MivoNiaRuntime(model, new RuntimeOptions
        {
            Site = site.Site,
            SiteFile = paths.SiteFile,
            GroupsFile = paths.GroupsFile,
            Connector = connector,
            Archive = new ArchiveOptions(paths.ArchiveDirectory, paths.ArchiveSettingsFile, AppInfo.Product),
            Trials = new TrialOptions(paths.TestsDirectory, paths.TrialProgramsFile, paths.TrialDirectoryFile,
                paths.TrialSettingsFile, AppInfo.Product, session.Fingerprint) { Demo = ProgramInfo.IsDemoEdition },
        }, services.GetRequiredService<ILoggerFactory>()));
        builder.Services.AddSingleton<UiClock>();
        builder.Services.AddSingleton<DialogService>();
        builder.Services.AddSingleton<PanelHostService>();
        builder.Services.AddSingleton<AppearanceSettings>();
        builder.Services.AddSingleton<MainViewModel>();

        host = builder.Build();
        await host.StartAsync();
        // The runtime is resolved only after the host has started, and it is started explicitly.
        runtime = host.Services.GetRequiredService<MivoNiaRuntime>();
        runtime.Start();
        // Site notes, problems and rejected profiles go to the journal only after runtime.Start,
        // so the operator sees them in the journal.
        foreach (var note in site.Notes)
            runtime.Journal.Add(JournalLevel.Warning, "Состав объекта", note);
        foreach (var problem in site.Problems)
            runtime.Journal.Add(JournalLevel.Warning, "Состав объекта", problem.Text);
        foreach (var file in site.Profiles.Where(item => !item.Accepted))
            runtime.Journal.Add(JournalLevel.Warning, "Состав объекта",
                $"Профиль {Path.GetFileName(file.File)} не принят: {file.Problem}.");
        clock = host.Services.GetRequiredService<UiClock>();
        panels = host.Services.GetRequiredService<PanelHostService>();
        var dialogs = host.Services.GetRequiredService<DialogService>();
        var viewModel = host.Services.GetRequiredService<MainViewModel>();
        host.Services.GetService<CloudService>()?.Start();
        // The configuration host is the owner of the ONLY settings session.
        dialogs.SetMainHost(viewModel);
        mainWindow = new Views.MainWindow { DataContext = viewModel };
        // Place the NEW window BEFORE it is made visible — never after. Moving a
        // visible maximized window (by Left/Top or by setting State=Normal first)
        // shows it on the default output and then migrates it: the migration negotiates
        // the maximized client size twice, so a console celled for the first size is
        // resized under it and lays out at a phantom extent past the display.
        RestorePlacement(mainWindow, uiStore.Settings.MainWindow);
        mainWindow.Closing += OnMainWindowClosing;
        // Closing the main window ends the program (ShutdownMode is explicit). SaveAndCloseAll runs
        // in ShutdownAsync and in the restart handler, so it must tolerate repeated calls.
        mainWindow.Closed += async (_, _) => await ShutdownAsync();
        MainWindow = mainWindow;
        // Visible only once it is fully placed, so the displayed state IS the final state.
        mainWindow.Show();
        // Maximized only after Show: the window was first placed at its normal bounds on its own
        // display, so it maximizes there.
        if (uiStore.Settings.MainWindow?.Maximized == true)
        {
            mainWindow.WindowState = WindowState.Maximized;
        }
        clock.Tick += viewModel.Tick;
        clock.Start();
        panels.Restore(viewModel.AllPanels);
        // A previous crash of the module must be visible to the operator and the diagnostics.
        var previous = CrashReporter.PreviousCrash;
        if (previous != null)
        {
            runtime.Journal.Add(JournalLevel.Warning, "Система",
                previous.Split(Environment.NewLine, StringSplitOptions.None)[0]);
            if (AppPaths.Argument(args, "--snapshot") == null)
            {
                MessageBox.Show(mainWindow, previous +
                    "\n\nОтправить сведения разработчику: Настройки → О программе → «Собрать отчёт для поддержки».",
                    "MIVONIA — прошлый сеанс завершился нештатно",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        // The local pins the tour to this window, not to whatever the field holds later.
        var tourWindow = mainWindow;
        viewModel.Settings.ShowTour = () => ShowTour(tourWindow);

        if (AppPaths.Argument(args, "--snapshot") == null && !AppPaths.Flag(args, "--no-tour"))
        {
            // First launch: a short tour of the five movements of the shift.
            Dispatcher.BeginInvoke(() => ShowTour(tourWindow), DispatcherPriority.ApplicationIdle);
        }

        return viewModel;
    }

    /// <summary>The guided tour over the main window (first start, or from «О программе»).</summary>
    private static void ShowTour(Window window) => DemoTour.Start(window, (MainViewModel)window.DataContext);

    /// <summary>
    /// The flag makes any later call, including one set off by the Shutdown at the end, return at
    /// once.
    /// </summary>
    private async Task ShutdownAsync()
    {
        if (shuttingDown)
        {
            return;
        }

        shuttingDown = true;
        // The clock stops first so no tick reaches the view model while services are being
        // disposed.
        clock?.Stop();
        try
        {
            panels?.SaveAndCloseAll();
            uiStore?.Save();
        }
        catch (Exception exception)
        {
            Log.Error(exception, "Не удалось сохранить положение окон при завершении");
        }

        try
        {
            // Order matters: the runtime is disposed before the demo whose network it uses, and
            // the host after both because it owns the services.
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
                // Stopping the host gets at most five seconds before disposal goes ahead.
                await host.StopAsync(TimeSpan.FromSeconds(5));
                if (host is IAsyncDisposable asyncHost)
                {
                    await asyncHost.DisposeAsync();
                }
                else
                {
                    host.Dispose();
                }
            }
        }
        catch (Exception exception)
        {
            Log.Error(exception, "Ошибка при завершении работы");
        }
        Log.Information(restartRequested ? "Работа завершена — перезапуск." : "Работа завершена.");
        // The log is flushed and closed before the new process starts and opens the same log
        // folder.
        await Log.CloseAndFlushAsync();
        if (restartRequested)
        {
            StartAgain();
        }

        // Passes on any exit code already set instead of replacing it with 0.
        Shutdown(Environment.ExitCode);
    }
}
