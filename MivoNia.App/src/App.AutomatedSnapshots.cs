using System.IO;
using System.Windows;
using System.Windows.Threading;
using MivoNia.App.Demo;
using MivoNia.App.Services;
using MivoNia.App.ViewModels.Groups;
using MivoNia.App.ViewModels.Shell;
using MivoNia.Core.Model;
using MivoNia.Core.Steps;
using MivoNia.Wpf;
using Serilog;

namespace MivoNia.App
{
    public partial class App
    {
        /// <summary>Снимки экранов без окна терминала: из обычной вкладки интерфейса GUI.</summary>
        private async Task RunAutomatedSnapshotsAsync(MainViewModel viewModel, string directory, bool tour, bool aerodrome = false, bool direct = false, bool battery = false, string? setpoint = null, string? reactive = null, bool trial = false)
        {
            // This creates nested folders as needed and does nothing if the folder already exists.
            Directory.CreateDirectory(directory);

            // Окно развернулось только при показе: дать ему опубликовать реальный размер макета.
            await Task.Delay(2500);

            // The tour takes its own shots and returns here. It skips the setpoint, the health
            // preparation and the step list, and it leaves the theme and window state as the tour
            // ends them.
            if (tour)
            {
                await DemoTour.SnapshotAsync(mainWindow, viewModel, directory);
                // The flag is set before Close, so anything that Close runs already sees it set.
                closeConfirmed = true;
                // Close is reached only after every tour shot has been awaited.
                mainWindow.Close();
                return;
            }

            // Проверки прямых и инженерных сценариев изолированы, чтобы один сбой не съедал остальные.
            if (aerodrome || direct || battery)
            {
                // Only one scenario runs per call: battery wins over direct, and direct wins over
                // aerodrome.
                if (battery) await RunBatterySnapshotsAsync(viewModel, ShotAsync, directory);
                else if (direct) await RunDirectSnapshotsAsync(viewModel, ShotAsync, directory);
                else await RunAerodromeSnapshotsAsync(viewModel, ShotAsync, directory);
                // These scenarios return before the end of the method, so they repeat its theme
                // and window restore here.
                ThemeManager.Apply(uiStore?.Settings.Theme == "dark" ? ThemeKind.Dark : ThemeKind.Light);
                // Maximizing brings back the full-size window after scenario steps that may have
                // resized it.
                mainWindow.WindowState = WindowState.Maximized;
                // The flag is set before Close for the same reason as on the tour path.
                closeConfirmed = true;
                mainWindow.Close();
                return;
            }

            // Самопроверка § 5.6: прямая команда уставки с подтверждением и оперативным окном.
            if (setpoint is not null && ParseNumber(setpoint) is double activeSetpoint)
            {
                // The test setpoint is sent only on the full run and before any screen is taken.
                // With no selected group, both the command and the pause are skipped.
                var groupView = viewModel.Groups.SelectedGroup;
                if (groupView is not null)
                {
                    try
                    {
                        // The reactive value is used only when the group supports reactive load
                        // and the text parses. Otherwise the value is dropped without a log entry
                        // and only the active setpoint goes out.
                        if (groupView.Group.HasReactive && reactive is not null && ParseNumber(reactive) is double reactiveValue)
                        {
                            // The sign of the reactive value picks the load kind and its magnitude
                            // is the amount. For example, "-40" sends 40 as Charge and "40" sends
                            // 40 as Discharge. Zero is not negative, so it counts as Discharge.
                            await groupView.Group.ApplySetpointAsync(new LoadSetpoint(SetpointMode.ToOnline, activeSetpoint, Math.Abs(reactiveValue), reactiveValue < 0 ? LoadKind.Charge : LoadKind.Discharge));
                        }
                        else
                        {
                            // This is the active-only call. It is also used when a reactive value
                            // was given but could not be applied.
                            await groupView.Group.ApplySetpointAsync(activeSetpoint);
                        }
                    }
                    catch (Exception exception)
                    {
                        // A failed send is only logged, so the pause and every screen after it
                        // still follow.
                        Log.Warning(exception, "Самопроверка: уставка не передана");
                    }
                    // This gives the console time to show the outcome of the command before the
                    // first screen is captured.
                    await Task.Delay(1500);
                }
            }

            // Контроль состояния обязан открыться до моментальной консоли автоматизации.
            await PrepareHealthAsync(viewModel);

            // Шаги демонстрационного сценария — общие с комплектной документацией.
            var steps = new List<(string File, Action Act)>
            {
                ("01-console-panel", () => viewModel.NavigateTo(NavigationGroup.Kiosk)),
                // Голоса выключены: чтение диагностического файла не должно произносить записи журнала.
                ("01-1-nav-collapsed", () => viewModel.Settings.UpdateUiSettings(viewModel.Settings.UiSettings with { VoiceEnabled = false, TooltipsEnabled = false, NavigationCollapsed = true })),
                // Контур обзора показывает два щита и оперативное сообщение на консоли.
                ("01a-groups-load-message", () => { viewModel.Groups.NavigateTo(NavigationSection.Overview); viewModel.Groups.Kind = LoadKind.Unspecified; viewModel.Groups.StatusMessage = "ПК-1 допустимо работает в пределах максимальной мощности."; viewModel.Groups.ArchiveMessage = "26.05.2026 18:50:20 конец настроек группы"; }),
                ("01b-groups-load-pcos", () => { viewModel.Groups.Kind = LoadKind.Active; viewModel.Groups.SelectedGroup = viewModel.Groups.Groups[0]; }),
                ("01c-groups-load-scos", () => { viewModel.Groups.Kind = LoadKind.Reactive; viewModel.Groups.SelectedGroup = viewModel.Groups.Groups[^1]; }),
                // Пользовательская раскладка окна: широкая форма и настроенные колонки сохраняются между запусками.
                ("01c2-console-default-layout", () => { viewModel.Groups.NavigateTo(NavigationSection.Overview); viewModel.Groups.Kind = LoadKind.Unspecified; viewModel.Groups.SelectedGroup = viewModel.Groups.Groups[0]; viewModel.Groups.ConfigureTiles(false, true); }),
                // В кадре консоли не открывается окно подтверждения цели: снимок документации показывает
                // закрытые исполнители, а сами исполнители покрыты поведенческими тестами ч.4 (плюсы этапа 49).
                ("01c3-console-quick-confirm", () => { }),
                ("01c4-console-quick-hold", () => { }),
                // Каталог полноэкранных плиток показывает назначенные советом пользователя плитки (ТУ без кнопок).
                ("01d-groups-tiles-catalog", () => viewModel.Groups.ConfigureTiles(true, false)),
                // Администратор меняет содержимое кнопок плиток (назначение действия по перетасовке).
                ("01e-groups-tiles-edit", () => viewModel.Groups.ConfigureTiles(true, true)),
                // Настройки плитки раскрывают отдельные дополнительные окна.
                ("01f-groups-tile-settings", () => viewModel.Groups.ConfigureTiles(true, false, "chart")),
                ("01f1-groups-value-settings", () => viewModel.Groups.ConfigureTiles(true, false, "chart-value")),
                // Диаметр записи планшетной диаграммы редактируется в самой настройке графика.
                ("01f1b-groups-kso-settings", () => viewModel.Groups.ConfigureTiles(false, false, "snapshot-kso-settings")),
                ("01f1c-groups-value-param-settings", () => viewModel.Groups.ConfigureTiles(false, false, "chart-value-param")),
                ("01f2-groups-tiles-preview", () => viewModel.Groups.ConfigureTiles(true, false, "catalog-preview")),
                // Тонкая нижняя полоса значений существует только после выбора вкладки «Оборудование».
                ("01g-groups-tiles", () => { viewModel.Groups.ConfigureTiles(false, false); viewModel.Groups.NavigateTo(NavigationSection.Equipment); }),
                // Быстрая запись: сопоставимые значения, диаметр истории и отдельное панельное окно графика.
                ("01g1-groups-fast-record", () => viewModel.Groups.ConfigureTiles(true, false, "fast-record")),
                // Нижний пояс обязан выйти за ось пульта, а не повторять макет прошлого поколения.
                ("01g2-groups-tiles-bottom", () => viewModel.Groups.ConfigureTiles(false, true)),
                // Параметры прибора на совете пользователя доступны рядом с назначенными плитками.
                ("01g3-groups-tiles-param", () => viewModel.Groups.ConfigureTiles(false, true, "param")),
                // Узкое окно остаётся тем же учебным пультом без нативной полосы прокрутки пользователя.
                ("01h-groups-tiles-narrow", () => { viewModel.Groups.ConfigureTiles(false, false); viewModel.Groups.NavigateTo(NavigationSection.Overview); MainWindow.Width = 1239; }),
                ("02-console-scheme", () => viewModel.Groups.NavigateTo(NavigationSection.Scheme)),
                // Шаг выключателя демонстрируется оператору и команде (жест, удержание, отмена).
                ("02b-groups-steps-breaker-confirm", () =>
                {
                    // The scheme is opened and Q1 focused before the request, so the step panel
                    // opens over the apparatus it targets.
                    viewModel.Groups.NavigateTo(NavigationSection.Scheme);
                    viewModel.Groups.FocusApparatus("Q1");
                    // The last argument is the apparatus "Q1" focused just above. "02c" cancels
                    // and closes this request.
                    viewModel.Groups.RequestStep(new LoadStep("STP-1002", StepScenario.Breaker, "Зарядный выключатель", "Положения — выключатель Q1.", "Q1"));
                }),
                ("02c-groups-steps-breaker-cancelled", () => { viewModel.Groups.CancelStep(); viewModel.Groups.CloseStepPanel(); }),
                // Шаг КСО (полностью автоматизированный) показывает шаблон тестовой команды и путь прогона во времени.
                ("02d-groups-steps-kso-confirm", () => { viewModel.Groups.FocusApparatus("Q3"); viewModel.Groups.RequestStep(viewModel.Groups.CatalogSteps.Single(step => step.Id == "STP-1003")); }),
                ("02e-groups-steps-kso-cancelled", () => { viewModel.Groups.CancelStep(); viewModel.Groups.CloseStepPanel(); }),
                // Скрытие объекта коммутации — админское окно подтверждения с выбором входных линий.
                ("02f-groups-steps-hide-confirm", () => { viewModel.Groups.FocusApparatus("Q7"); viewModel.Groups.ToggleSelectedApparatusHidden(); }),
                ("02g-groups-steps-hidden", () => viewModel.Groups.ConfirmSelectedApparatusHidden()),
                ("03-console-measurements", () => { viewModel.Groups.FocusMeasurement(LoadMeasurementKind.ActivePower); viewModel.Alarms.SetSilenced(true); viewModel.Groups.RecordEvent("напряжение на входе Q1 выше установленного предела."); viewModel.Groups.NavigateTo(NavigationSection.Measurements); }),
                ("03a-groups-measurements-thd", () => viewModel.Groups.ConfigureTiles(false, false, "thd")),
                ("03b-groups-measurements-thousands", () => { viewModel.Groups.ConfigureTiles(false, false); viewModel.Settings.UpdateUiSettings(viewModel.Settings.UiSettings with { ThousandsSeparator = true }); }),
                ("04-console-autoload", () => { viewModel.Groups.NavigateTo(NavigationSection.Auto); viewModel.Groups.AutoLoad.Highlight("QS1"); }),
                // Жест по кнопке КСО сразу причиняет действие; только отмена показывает ДА.
                ("04-1-console-auto-confirm", () => viewModel.Groups.AutoLoad.Highlight("QS1")),
                // Keeper Do цепи КСО (обазначение §6.5) передаёт все жалюзи в положение вкл,
                // поэтому следует держать последнее действие сначала Halt, затем Do: в текущем коде
                // состояние consoleCloseRows только квадрупедально паирует их
                ("04-2-console-auto-on", () => { viewModel.Groups.AutoLoad.SendBreaker("QS1", true); viewModel.Groups.AutoLoad.Highlight(null); }),
                ("04-3-console-panel-auto", () => viewModel.Groups.AutoLoad.SysokClosed()),
                ("04-4-console-auto-off", () => { viewModel.Groups.AutoLoad.SendBreaker("QS1", false); viewModel.Groups.AutoLoad.Highlight(null); }),
                ("04a-groups-autoload-units", () => viewModel.Groups.SystemAutoLoad.Highlight(0L)),
                // Навигационная панель системы схода (НПСС): вид CategorySettings ползания контура.
                ("04a1-console-nav-panel", () => viewModel.Groups.SystemAutoLoad.Categories.FirstOrDefault()?.Kind = SystemKsoCategoryKind.CategorySettings),
                // Вкладка «Графики»: компактная графическая форма и переход к многочасовому окну.
                ("04b-graphs", () =>
                {
                    // The trend window is reset and the main window maximized before the tab
                    // opens. This way the shot does not inherit the narrow width from step 01h.
                    GraphsPanel.ResetWindow();
                    MainWindow.WindowState = WindowState.Maximized;
                    // Navigation comes after the reset, so the trends page opens into the reset
                    // window.
                    viewModel.NavigateTo(NavigationGroup.Trends);
                    // Without a selected group the series stay as they were, and the shot is still
                    // taken.
                    if (viewModel.Groups.SelectedGroup is { } graphGroup)
                    {
                        // Clearing first means the loop builds the series from zero, so indexes 0
                        // and 1 below exist once it ends.
                        graphGroup.TrendSeries.Clear();
                        while (graphGroup.TrendSeries.Count < 2) graphGroup.AddTrendSeries();
                        // The two kinds differ so that the shot shows an active and a reactive
                        // series together.
                        graphGroup.TrendSeries[0].Kind = LoadMeasurementKind.ActivePower;
                        graphGroup.TrendSeries[1].Kind = LoadMeasurementKind.ReactivePower;
                        // The trend is loaded only after both kinds are set, so it draws with the
                        // final series.
                        graphGroup.LoadTrend();
                    }
                }),
                // Полчаса накопленной истории раскрывают оба диапазона графика.
                ("04c-graphs-1h", () => { if (viewModel.Groups.SelectedGroup is { } graphGroup) { GraphsPanel.Range = 1; graphGroup.LoadTrend(); } }),
                // Визир графика: значения изучаемого момента и реальная временная метка.
                ("04d-graphs-cursor", () => viewModel.Groups.Trend.CursorPermille = 840),
                // Визир без диапазона выводит плиты значений, но не допускает сдвоенный режим взгляда.
                ("04e-graphs-undo-noband", () => { AppServices.UserSettingsStore.Save(AppServices.UserSettingsStore.Load() with { GraphValuePreference = "cursor" }); viewModel.Groups.Trend.CursorPermille = null; viewModel.Groups.ToggleTrendLayout(false, false); }),
                // Второй накопитель показывается только по явному выбору оператора.
                ("04f-graphs-detached", () => viewModel.Groups.ToggleTrendLayout(false, true)),
                // Периметрный контур не даёт второму окну отделить вёрстку от основного окна.
                ("04g-graphs-attached", () => { viewModel.Groups.ToggleTrendLayout(true, true); GraphsPanel.ResetWindow(); MainWindow.WindowState = WindowState.Maximized; }),
                // Смешанные серии остаются на одной оси; активные и реактивные диаграммы выделяют отдельные ряды палитрой B.
                ("04h-graphs-mixed-picker", () => { if (viewModel.Groups.SelectedGroup is { } graphGroup) { graphGroup.TrendSeries.Clear(); while (graphGroup.TrendSeries.Count < 2) graphGroup.AddTrendSeries(); graphGroup.TrendSeries[0].Kind = LoadMeasurementKind.ActivePower; graphGroup.TrendSeries[1].Kind = LoadMeasurementKind.ReactivePower; graphGroup.LoadTrend(); } }),
                ("04i-graphs-single", () =>
                {
                    if (viewModel.Groups.SelectedGroup is { } graphGroup)
                    {
                        // Clearing first means the loop builds the series from zero, so both
                        // indexes below exist once it ends.
                        graphGroup.TrendSeries.Clear();
                        while (graphGroup.TrendSeries.Count < 2) graphGroup.AddTrendSeries();
                        graphGroup.TrendSeries[0].Kind = LoadMeasurementKind.ActivePower;
                        // Both series are ActivePower, which gives the single-kind view this shot
                        // is named for.
                        graphGroup.TrendSeries[1].Kind = LoadMeasurementKind.ActivePower;
                        // The trend is loaded only after both kinds are set, so it draws with the
                        // final series.
                        graphGroup.LoadTrend();
                    }
                }),
                // Пульт терминального журнала остаётся прежним: кнопка переходит в визуальное окно.
                // Панель переносится в визуальное окно (закладка «Журнал» удалена): переход на «архив».
                ("04j-archive", () => { GraphsPanel.ResetWindow(); viewModel.Groups.Archive.ResetWindow(); MainWindow.WindowState = WindowState.Maximized; viewModel.NavigateTo(NavigationGroup.Journal); }),
                // Экскурсия по полному архиву: переход к окну и запись за нужный момент.
                ("04j2-archive-goto", () => viewModel.Groups.Archive.GoToMoment(new DateTime(2026, 8, 12, 3, 0, 0))),
                // Курсор кривой архивной панели, затем отдельное окно просмотра события.
                ("04k-archive-cursor", () => viewModel.Groups.Archive.CursorPermille = 420),
                ("04k2-archive-event", () => { viewModel.Groups.Archive.SelectEventForZoom(); viewModel.Groups.Archive.OpenEvent(); }),
                // Подрезка окна с экспортом выбранного отрезка резервным маршрутом (заглушка облака).
                ("04k3-archive-event-zoom", () => viewModel.Groups.Archive.ExportWindow()),
                // Мотор последних записей и быстрая запись: отдельное окно с минутной федерацией истории.
                ("04k4-archive-last", () => { viewModel.Groups.Archive.ResetWindow(); viewModel.Groups.Archive.GoLast(); }),
                ("04k5-archive-fast-record", () => { viewModel.Groups.Archive.ResetWindow(); viewModel.Groups.Archive.OpenFastRecord(); }),
                ("04k5a-archive-day", () => { viewModel.Groups.Archive.ResetWindow(); viewModel.Groups.Archive.GoLast(); }),
                ("04k5b-archive-week", () => viewModel.Groups.Archive.Scale = MivoNia.Presentation.Modes.ArchiveScale.Week),
                // Экран параметров архива открывается через карточный список и предоставляет курсорное окно.
                ("04k6-archive-parameters", () => viewModel.Groups.Archive.OpenParameters()),
                ("04k7-archive-parameters-cursor", () => viewModel.Groups.Archive.CursorPermille = 430),
                // Сквозной поиск архива: фильтры, найденные записи и переход в окно на момент.
                ("04l-archive-search", () => { viewModel.Groups.Archive.ResetWindow(); viewModel.Groups.Archive.OpenSearch(); viewModel.Groups.Archive.NarrowStatus(); }),
                ("04l2-archive-search-register", () => viewModel.Groups.Archive.OpenRegisterSearch()),
                // Открытие фильтра не подрезает уже выбранный «Журнал»; сброс
                // остаётся отдельным действием под доверившейся кликом. «Экспорт» сами
                // отворяют панель при запросе и не навязывают её на общем заходе.
                ("04m0-archive-export-customer", () => { viewModel.Groups.Archive.OpenExport(); while (viewModel.Groups.Archive.Journal.Selected.Count > 0) viewModel.Groups.Archive.Journal.Toggle(viewModel.Groups.Archive.Journal.Selected.First()); viewModel.Groups.Archive.Journal.Toggle("Customer"); viewModel.Groups.Archive.Journal.Toggle("Raw"); }),
                ("04m-archive-export", () => viewModel.Groups.Archive.RequestExport()),
                ("04m2-archive-export-raw", () => { viewModel.Groups.Archive.Journal.Toggle("Raw"); viewModel.Groups.Archive.Journal.Selected = new[] { "Raw" }; viewModel.Groups.Archive.RequestExport(); }),
                // Список событий — общая служба ProtocolEvents того же щита (стр. 10 Плана реализации).
                ("04n-archive-events", () => viewModel.Services.ProtocolEvents.Select(viewModel.Services.Groups[0].Group.SystemName)),
                // Тестовые команды лаборатории — управляемый результат, если ни один снимок ранее не открыл их.
                ("04n2-archive-commands", () => viewModel.Services.ControlCommands[0].Select(0L)),
                // Оборудование: обзор щита, план помещения и электрическая схема.
                ("05-equipment-overview", () => viewModel.NavigateTo(NavigationGroup.EquipmentOverview)),
                ("06-equipment-map", () => { viewModel.Groups.NavigateTo(NavigationSection.Equipment); viewModel.Groups.SelectedApparatusId = "Q1"; viewModel.NavigateTo(NavigationGroup.EquipmentMap); }),
                ("07-equipment-apparatus", () => viewModel.NavigateTo(NavigationGroup.EquipmentApparatus)),
                ("07b-equipment-apparatus-end", () => viewModel.Groups.FocusApparatus("QS3")),
                ("07c-equipment-health", () => viewModel.NavigateTo(NavigationGroup.EquipmentHealth)),
                ("07c2-equipment-health-end", () => { }),
                // Оборудование раскрывает единственный подробный просмотр устройства с обеими таблицами парететров.
                ("07d-devices-parameters", () => { viewModel.AppNavigation.NavigateTo(NavigationGroup.Equipment); viewModel.Services.NavigateTo(NavigationSection.Devices); viewModel.Services.Targets[1].Kind = TargetKind.Devices; viewModel.Services.Catalog.DeviceTarget = viewModel.Services.Targets[1]; viewModel.Services.Catalog.Select("comp-ACPL"); viewModel.Services.Catalog.SelectedProfile = viewModel.Services.Catalog.Profiles.FirstOrDefault(profile => profile.Defines("load.mode")); viewModel.Services.Catalog.OpenDeviceParameters(); }),
                // Оборудование настраивает уставку режима: тип устройства, щит «Нагрузка» и устройство — всё из живого каталога.
                ("07e-devices-parameters-edit", () => { viewModel.StoreParameterEditor(new MivoNia.Core.Model.ParameterModel("load.mode", "Уставка режима", "Устройство"), "ACPL-ACT-01", default); viewModel.RequestParameterApply(true); }),
                // Каталог приборов раскрывает полный реестр критериев, используемый при остставке приборов на советы
                // пользователя и было комиссией службы метрологии.
                ("08-equipment-diagnostics", () => viewModel.Instruments.OpenCatalog()),
                ("08a-equipment-connection", () => viewModel.Instruments.RequestConnection()),
                ("08b-equipment-disconnect-confirm", () => viewModel.Instruments.RequestDisconnect(viewModel.Instruments.Items.FirstOrDefault(instrument => instrument.Selected) ?? viewModel.Instruments.Items[0])),
                ("08c-equipment-disconnect-cancelled", () => viewModel.Instruments.CancelDisconnect()),
                ("08d-equipment-composition", () => { viewModel.Instruments.NavigateTo(NavigationSection.Composition); viewModel.Instruments.Catalog.OpenComposition(); viewModel.SelectEquipmentComposition(); }),
                // Оборудование добавляет комплектующие только после выбора устройства столбца назначения.
                ("08e-equipment-composition-add", () => { var columnTarget = viewModel.Instruments.ColumnTarget; columnTarget.AddSearch = "ACPL"; columnTarget.AddDeviceSelected = columnTarget.AddDeviceCatalog.FirstOrDefault(device => device.Unit == "ACPL-ACT-01"); }),
                // Сводка прочитанных устройств показывает только строгие успехи ТУ 410000.6798 и это служебный макет на стр. 15.
                ("08e2-equipment-composition-read", () => { var columnTarget = viewModel.Instruments.ColumnTarget; columnTarget.ReadStatus = string.Empty; columnTarget.ReadDevices = new[] { new MivoNia.App.ViewModels.Instruments.ColumnReadDeviceViewModel("ACPL-ACT-01", "Специальные параметры устройства PL0", "99%"), new MivoNia.App.ViewModels.Instruments.ColumnReadDeviceViewModel("ACB-ELE-01", "Специальные параметры устройства PXL0", "100%"), new MivoNia.App.ViewModels.Instruments.ColumnReadDeviceViewModel("ACFS-FREQ-01", "Специальные параметры устройства UB", "100%") }; columnTarget.ReadSuccessCount = 3; columnTarget.ReadTotalCount = 3; columnTarget.ReadMessage = "Чтение 3 из 3 завершено (100%)"; }),
                // Полный реестр профилей комплектующих указан на виду панелей сводки и не ранглеем её стр. 16.
                ("08f-equipment-composition-profiles", () => { viewModel.Instruments.Catalog.ProfileSearch = string.Empty; viewModel.Instruments.Catalog.ProfileKindFilter = string.Empty; viewModel.Instruments.Catalog.ProfileSourceFilter = string.Empty; if (viewModel.Instruments.Catalog.Departments.Count > 0) viewModel.Instruments.Catalog.SelectedDepartment = viewModel.Instruments.Catalog.Departments[0]; viewModel.Instruments.Catalog.SelectedProfile = viewModel.Instruments.Catalog.Profiles.FirstOrDefault(); }),
                // Стр. 15 показывает, как поиск сводит реестр к лежащей перед глазами регистрации, а не прячет сводки
                ("08f2-equipment-composition-find", () => { viewModel.Instruments.Catalog.ProfileSearch = "напряжен"; viewModel.Instruments.Catalog.ProfileKindFilter = "Регистрация"; viewModel.Instruments.Catalog.SelectedProfile = viewModel.Instruments.Catalog.Profiles.FirstOrDefault(); }),
                // Оборудование открывает состав только в режиме наблюдателя; исполняющая копия принимает изменения.
                ("08g-equipment-observer", () => { viewModel.Instruments.Catalog.IsObserver = true; viewModel.Instruments.OpenComposition(); viewModel.SelectEquipmentComposition(); }),
                // Консоль демонстрирует, что наблюдатель не записывает уставку и не открывает доступ.
                ("08h-console-observer", () => { viewModel.Instruments.Catalog.IsObserver = true; viewModel.Groups.NavigateTo(NavigationSection.Equipment); viewModel.Groups.RequestPass(viewModel.Groups.Passes.FirstOrDefault()); }),
                // Отказ наблюдателя на вкладке испытаний отображается отдельным интерфейсным снимком.
                ("08i-trials-observer-blocked", () => { viewModel.Shell.SelectTrial(); viewModel.Instruments.Catalog.IsObserver = true; }),
                // Наблюдатель может запросить доступ, но действия исполняющей копии должны остаться закрытыми.
                ("08j-equipment-take-control", () => { viewModel.Instruments.Catalog.IsObserver = true; viewModel.Instruments.Catalog.TakeControlCommand.Execute(null); }),
                // Журнал системы (справочник 6.2.1, стр. 107): журналы регистраций и событий и управление источниками.
                ("09-alarms", () => viewModel.NavigateTo(NavigationGroup.Alarms)),
                ("09-1-journal", () => viewModel.Alarms.JournalTabSelected = true),
                ("09-2-journal-filter", () => viewModel.Alarms.Filter = "датчик"),
                // Испытания (справочник 6.2, стр. 113): мастер проведения и реестр испытаний.
                ("09a-trials", () => { viewModel.Shell.SelectTrial(); viewModel.Alarms.JournalTabSelected = false; }),
                ("09b2-trials-launch-passport-end", () => { viewModel.Trials.LaunchTarget = viewModel.Trials.LaunchTargets[0]; viewModel.Trials.PassportPassSelected = viewModel.Trials.PassportPasses.FirstOrDefault(pass => pass.CopyLesson == 3) ?? viewModel.Trials.PassportPasses[0]; }),
                ("09c-trials-launch-program", () => { viewModel.Trials.PassportPassSelected = viewModel.Trials.PassportPasses[0]; viewModel.Trials.Program = TrialProgram.ReactiveLoad; }),
                ("09c2-trials-launch-interruption", () => viewModel.Trials.InterruptRequested = true),
                ("09d-trials-launch-equipment", () => { viewModel.Trials.Program = TrialProgram.LoadTransfer; viewModel.Trials.DeviceControlRequested = true; }),
                ("09e-trials-launch-check", () => viewModel.Trials.Launch()),
                ("09f-trials-programs", () => viewModel.Trials.NewProgramRequested = true),
                // Тестовые и ПСИ образцы рядом: ссылочный совпадает с указанным ТУ, набор и значения — комиссионалиста.
                ("09f2-trials-programs-custom", () => { viewModel.Trials.NewProgramRequested = true; viewModel.Trials.NewProgramName = "Испытание зарядных станций"; viewModel.Trials.AddPassStep(TrialPassKind.LoadControl); }),
                ("09f3-trials-programs-custom-end", () => { viewModel.Trials.NewProgramName = "Трансформатор тяговой подстанции"; viewModel.Trials.AddPassStep(TrialPassKind.TxRatio); }),
                ("09g-trials-norms", () => viewModel.Trials.OpenNormSettings()),
                // ПСИ 53-27-02 создаёт приказ и номенклатурное дело до первого прогона, а номер и подшивка обязательны.
                ("09h-trials-directory", () => { viewModel.Trials.NewTestDirectory(); viewModel.Trials.Passport.OpenTestDirectory(); }),
                ("09i-trials-organization", () => { viewModel.Trials.WaitingHoursText = "2 чел.-ч"; viewModel.Trials.SignatureNote = "согласовано с ПЧ-5"; viewModel.Trials.OpenTestOrganization(); }),
                ("09j-trials-protocols", () => { viewModel.Trials.EngineerLogin = "EngineerA"; viewModel.Trials.EngineerPassword = "demo"; viewModel.Trials.Login(); }),
                // Настройки оборудования (6.3.1, стр.128): условные обозначения оборудования ВЧР.
                ("10-settings-groups", () => { viewModel.BackToEquipment(); viewModel.AppNavigation.NavigateTo(NavigationGroup.Settings); }),
                ("10a-settings-groups-limits", () => viewModel.Groups.ModeChangeEnabled = !viewModel.Groups.ModeChangeEnabled),
                // Настройки (журнал и архив, облако): конфигурация архива из окна «Настройки» (6.3.1).
                ("11-settings-archive", () => viewModel.NavigateTo(NavigationGroup.SettingsArchive)),
                // История (3.2): срабатывания триггеров формы2 с выводом на экран и в архив.
                ("11a-settings-archive-triggers", () => { viewModel.Triggers.Add("Условие формы2 A = 331,7 В"); viewModel.Triggers.Add("Условие формы1 Б = 1687,5 А"); }),
                // Облако и лицензия (5.4): конечная работа службы облака, событие задать стр.7.1.
                ("11b-settings-cloud", () => { viewModel.Cloud.RequestRelay("Q10", "QS4", false); viewModel.Cloud.TestConnection(); }),
                // Оформление (3.2): переименование и выбор поля из журнала вместо фиктивного
                // снимка; спадка §14.5 реализована в HPD 6.2.9-1.
                ("12-settings-appearance", () => { viewModel.NavigateTo(NavigationGroup.SettingsAppearance); viewModel.AppNavigation.Theme = AppTheme.Light; }),
                // Стр.7.1: конечная работа, когда в тексте экран аппаратуры ещё есть —
                // фиктивного кадра больше не производится после HPD 6.2.9-1.
                ("12b-settings-about", () => { }),
                // Стр.7.1: помощь программы, брошюрный контент и наборный экран УРЯ.
                ("12c-help", () => viewModel.NavigateTo(NavigationGroup.Help)),
                // Стр.7.2: фиктивного кадра не производится после HPD 6.2.9-1 — интерфейс
                // старого прибора обязан оставаться за этим учебной пультом.
                ("12d-help-terms", () => { }),
                // Тёмная тема — отдельный набор снимков: палитра пульта смены тёмная.
                ("13-dark-console", () => { viewModel.AppNavigation.Theme = AppTheme.Dark; ThemeManager.Apply(ThemeKind.Dark); viewModel.NavigateTo(NavigationGroup.Kiosk); }),
                ("14-dark-scheme", () => viewModel.Groups.NavigateTo(NavigationSection.Scheme)),
                // Экран devices совпадает с учебным интерфейсом состава: профиль выбирается тем же жестом на том же щите.
                ("15-dark-equipment", () => viewModel.NavigateTo(NavigationGroup.EquipmentApparatus)),
                ("16-dark-alarms", () => viewModel.NavigateTo(NavigationGroup.Alarms)),
                ("16a-dark-journal", () => { viewModel.Alarms.JournalTabSelected = true; viewModel.Alarms.Filter = "датчик"; }),
                ("17-dark-settings", () => { viewModel.BackToEquipment(); viewModel.AppNavigation.NavigateTo(NavigationGroup.SettingsArchive); }),
                // HPD 6.2.9-1 — настройка «график (правая)» выбирает заданный категории canonical (нагрузки).
                ("17b-dark-graphs", () => { viewModel.Groups.NavigateTo(NavigationSection.Scheme); viewModel.NavigateTo(NavigationGroup.Trends); }),
                ("17c-dark-archive", () => { viewModel.Groups.NavigateTo(NavigationSection.Scheme); viewModel.NavigateTo(NavigationGroup.Journal); })
            };
            // Служебный контур показывает параметры устройства устойчиво и до появления обменного журнала,
            // независимо от каталогного файла. Новый снимок вставляется указателем после редактора значений и не
            // вытесняет существующие снимки документации.
            if (runtime?.Parameters.Any(controller => controller.Parameters.Any(parameter => parameter.Service)) == true)
            {
                // The service shots go right after the "07e-devices-parameters-edit" step. If no
                // step has that name, FindIndex gives -1 and the shots are inserted at the very
                // front of the list. When runtime is null, the test compares null with true, so
                // this block is skipped.
                steps.InsertRange(
                    steps.FindIndex(step => step.File == "07e-devices-parameters-edit") + 1,
                    ServiceSnapshotSteps(viewModel));
            }

            // Steps run strictly in list order against one shared view model, so each shot shows
            // the state left by every earlier act. For example, the "cancelled" steps cancel the
            // step requested just before them, and 09-1/09-2 rely on 09-alarms having opened the
            // alarms page. Moving or removing a step changes what the later shots show.
            foreach (var (file, act) in steps)
            {
                // An exception from an act or from a shot leaves the loop, so the trial shots, the
                // theme restore and the close below are all skipped.
                act();
                // The shot is awaited before the next act runs, so a capture never sees the
                // following step's changes.
                await ShotAsync(file);
            }
            // Сценарии испытаний задают настройки приложений перед общим снимком вкладки «Испытания».
            if (trial)
            {
                // Мастер лаборатории открывает прохождение только с выбранных материалов.
                await RunTrialSnapshotsAsync(viewModel, ShotAsync, directory);
            }

            // Вне kiosk восстановить свёрнутое пользовательское окно после самопроверки.
            ThemeManager.Apply(uiStore?.Settings.Theme == "dark" ? ThemeKind.Dark : ThemeKind.Light);
            // The theme is set back only here, so the trial shots above still run in the dark
            // theme switched on by "13-dark-console". Only the exact value "dark" restores the
            // dark theme, and a null uiStore gives light. Maximizing also undoes the 1239-pixel
            // width set by "01h-groups-tiles-narrow".
            mainWindow.WindowState = WindowState.Maximized;

            // The flag is set before Close for the same reason as on the other paths.
            closeConfirmed = true;
            // Close comes last, after the scenario shots and the restore, so nothing that closing
            // triggers can change a captured screen.
            mainWindow.Close();
        }
    }
}
