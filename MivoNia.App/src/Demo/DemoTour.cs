#pragma warning disable IL2026, IL3050 // контролы панели не помечены RequiresUnreferencedCode — как и в основной программе

using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using MivoNia.App.ViewModels.Common;
using MivoNia.App.ViewModels.Groups;
using MivoNia.App.ViewModels.Groups.Tiles;
using MivoNia.App.ViewModels.Shell;
using MivoNia.App.ViewModels.Settings;
using MivoNia.App.Services;
using MivoNia.App.Views;
using MivoNia.Presentation.Tiles;
using MivoNia.Wpf;
using MivoNia.Wpf.Controls;
using Serilog;

namespace MivoNia.App.Demo;

/// <summary>
/// Интерактивная проверка демо-версии: после первого запуска показывает, что в ней
/// проверить, и ведёт по такой же схеме, как обучающий режим.
/// </summary>
/// <remarks>
/// Действия идут тем же путём, что и настоящие щелчки: команды модели вида.
/// </remarks>
internal sealed class DemoTour
{
    /// <summary>Ключ: не показывать экскурсию при следующем запуске.</summary>
    public const string SkipKey = "--no-tour";

    /// <summary>Зазор между панелью демонстрации и краем главного окна.</summary>
    private const double WindowMargin = 24;

    /// <summary>Размер панели, когда она идёт в своё окно; меньше — по размеру монитора.</summary>
    private const double PanelWidth = 1100;
    private const double PanelHeight = 760;

    private static DemoTour? current;

    private readonly TourOverlay overlay = new();
    private TourOverlay? windowOverlay;
    private readonly Window window;
    private readonly MainViewModel viewModel;
    private readonly IReadOnlyList<Step> steps;
    /// <summary>Куда сохраняются кадры демонстрации; без него кадры меню не снимаются.</summary>
    private string? shots;
    private int index;
    /// <summary>
    /// Token for each show: every Go, snapshot step and End bumps it, and any await that finds a
    /// different value abandons its step, so late shows never draw over a newer one.
    /// </summary>
    private int version;

    /// <summary>Шаг, оформление которого снимается при уходе в другой шаг или закрытии экскурсии.</summary>
    private Step? active;

    /// <summary>Шаг, к которому идёт экскурсия: оформление, снятое раньше прихода к нему, повторяется снова.</summary>
    private Step? upcoming;

    /// <summary>Шаг «панель на месте» — тот, что следует за показом панели в отдельном окне.</summary>
    private Step? returnStep;

    /// <summary>Показ включил режим настройки панели: закрывать только его же, а не саму настройку.</summary>
    private bool editStarted;

    /// <summary>Панель ушла в своё окно (сделал показ, а не пользователь): вернуть её за собой.</summary>
    private bool detached;

    private DemoTour(Window window, MainViewModel viewModel)
    {
        this.window = window;
        this.viewModel = viewModel;
        steps = Steps(viewModel);
        // overlay живёт между показами, а гасить его должен вид, где он стоит сейчас.
        Prepare(overlay, () => viewModel.Dialog is not null);
    }

    /// <summary>Подключает кнопки слоя к экскурсии и ставит его на паузу, пока на экране идёт диалог.</summary>
    private void Prepare(TourOverlay layer, Func<bool> paused)
    {
        // Index is read when the button is pressed, so Next and Back always move from the step now
        // shown.
        layer.NextRequested += (_, _) => Go(index + 1);
        layer.BackRequested += (_, _) => Go(index - 1);
        layer.SkipRequested += (_, _) => End();
        layer.Paused = paused;

        // Слой масштабируется вместе с окном, поэтому остаётся поверх своего окна.
        var scale = new ScaleTransform();
        BindingOperations.SetBinding(scale, ScaleTransform.ScaleXProperty, new Binding(nameof(viewModel.Scale)) { Source = viewModel });
        BindingOperations.SetBinding(scale, ScaleTransform.ScaleYProperty, new Binding(nameof(viewModel.Scale)) { Source = viewModel });
        layer.LayoutTransform = scale;
    }

    /// <summary>Запускает экскурсию после показа окна: из «О программе» либо при первом запуске.</summary>
    public static void Start(Window window, MainViewModel viewModel)
    {
        // Only one tour at a time, and the window content must be a Panel to host the overlay.
        if (current is not null || window.Content is not Panel root)
        {
            return;
        }

        current = new DemoTour(window, viewModel);
        Attach(root, current.overlay);
        Log.Information("Обучающие подсказки: шагов {Count}", current.steps.Count);
        current.Go(0);
    }

    private static void Attach(Panel root, TourOverlay overlay)
    {
        // Диалогу на уровне окна нужна опора элемента, так что слой ставится перед ним.
        var dialog = root.Children.OfType<FrameworkElement>().FirstOrDefault(child => child.Name == "DialogLayer");
        // With no dialog layer the overlay goes last, on top of everything; otherwise it goes just
        // below the dialog, so dialogs stay above the hints.
        root.Children.Insert(dialog is null ? root.Children.Count : root.Children.IndexOf(dialog), overlay);
    }

    /// <summary>Кадры для проверки: плашки с номером шага, без чтения текста.</summary>
    public static async Task SnapshotAsync(Window window, MainViewModel viewModel, string directory)
    {
        if (window.Content is not Panel root)
        {
            return;
        }

        // Replaces any running tour without the one-at-a-time check; steps are driven directly and
        // each is awaited in full before its frame is saved.
        var tour = new DemoTour(window, viewModel) { shots = directory };
        current = tour;
        Attach(root, tour.overlay);

        for (var step = 0; step < tour.steps.Count; step++)
        {
            tour.index = step;
            await tour.ShowAsync(step, ++tour.version);
            await Task.Delay(500); // даём переходу и окну в окне освободиться

            // Example: step 0 with key "edition" gives "tour-01-edition"; the number keeps names
            // distinct although several steps share a key.
            var name = $"tour-{step + 1:00}-{tour.steps[step].Key}";
            VisualSnapshot.SavePng(window, Path.Combine(directory, name + ".png"));

            // окно в окне — отдельный корень, в общем снимке его нет.
            foreach (var panelWindow in Application.Current.Windows.OfType<PanelWindow>())
            {
                VisualSnapshot.SavePng(panelWindow, Path.Combine(directory, name + "-window.png"));
            }
        }

        tour.End();
    }

    private void Go(int step)
    {
        // Back on the first step does nothing; Next past the last step ends the tour.
        if (step < 0)
        {
            return;
        }

        if (step >= steps.Count)
        {
            End();
            return;
        }

        index = step;
        _ = ShowAsync(step, ++version);
    }

    private async Task ShowAsync(int step, int token)
    {
        overlay.Wait();

        var current = steps[step];
        // Помнится уже перед открытием раздела: пока выбирают плитку, уход в другой шаг
        // должен снять и его, иначе следующий шаг откроет сам себя снова.
        upcoming = current;

        try
        {
            LeaveActive();
            active = current;
            current.Open(viewModel);
        }
        catch (Exception ex)
        {
            // Не дать интерфейсу остаться без ответа, если раздел не открылся.
            Log.Warning(ex, "Подсказка «{Key}»: раздел не открылся", current.Key);
        }

        // Play awaits, so the token is checked again before this step goes on.
        if (current.Play is not null)
        {
            try
            {
                await current.Play(token);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Подсказка «{Key}»: показ вживую не получился", current.Key);
            }

            if (token != version)
            {
                return;
            }
        }

        // Раздел мог открыть панель в своём окне, а окно перекрыло бы и подпись к панели, и слой подсказок.
        var moved = current.InWindow ? DetachedWindow() : null;
        if (moved is null)
        {
            DropWindowOverlay();
        }
        else
        {
            overlay.Wait(); // у этого окна слой только что поставили — снимать измерения раньше незачем
        }

        var layer = moved is null ? overlay : OverlayOf(moved);

        var target = await FindAsync(moved ?? (Window)window, current.Key, token);
        if (token != version)
        {
            return;
        }

        // Target is null when the search gave up or was cancelled; Show is still called with the
        // step text.
        target?.BringIntoView();
        // Back is offered from the second step on; the last step is flagged so the layer can treat
        // Next as the end.
        layer.Show(target, $"ШАГ {step + 1} ИЗ {steps.Count}", current.Title, current.Text,
            step > 0, step == steps.Count - 1);
    }

    /// <summary>
    /// Вид собирается не сразу, поэтому элемент, которого ещё нет, проверяется снова, пока он не появится.
    /// </summary>
    private async Task<FrameworkElement?> FindAsync(Window host, string key, int token)
    {
        // Up to 20 tries, each waiting for the dispatcher to go idle plus 50 ms, so a missing
        // element costs at least about a second.
        for (var attempt = 0; attempt < 20; attempt++)
        {
            await host.Dispatcher.InvokeAsync(static () => { }, System.Windows.Threading.DispatcherPriority.ContextIdle);
            if (token != version)
            {
                return null;
            }

            // A zero ActualWidth means the element is not laid out yet or is collapsed, so the
            // search keeps trying.
            if (TourAssist.Find(host, key) is { ActualWidth: > 0 } found)
            {
                return found;
            }

            await Task.Delay(50);
        }

        Log.Warning("Подсказка «{Key}»: элемент не найден", key);
        return null;
    }

    private void End()
    {
        // Bumped before the parent check, so a repeated End still cancels pending shows even
        // though the overlay is already gone.
        version++; // догоняющие показы и ожидания отменяются
        // Without a parent, End has already run; the rest of the teardown runs only once.
        if (overlay.Parent is not Panel root)
        {
            return;
        }

        upcoming = null;
        // Трогали настройку панели — её вернуть тоже, иначе экскурсия оставит демонстрацию в режиме правки.
        LeaveActive();
        DropWindowOverlay();
        root.Children.Remove(overlay);
        Log.Information("Обучающие подсказки закрыты на шаге {Step} из {Count}", index + 1, steps.Count);
        if (current == this)
        {
            current = null;
        }

        // Финал экскурсии — чтобы справку и журнал можно было смотреть сразу, без поиска раздела.
        OpenConsole(viewModel, tab: 0);
        BringMain();
        window.Focus();
    }

    /// <summary>Снимает оформление, оставленное ушедшим шагом.</summary>
    private void LeaveActive()
    {
        var left = active;
        // Cleared before Leave runs: if Leave closes the panel window, the Closed handler in
        // OverlayOf sees no in-window step and does not advance the tour a second time.
        active = null;
        try
        {
            left?.Leave?.Invoke(viewModel);
        }
        catch (Exception ex)
        {
            // Ушедший с экрана шаг не должен тянуть за собой обрыв всей экскурсии.
            Log.Warning(ex, "Подсказка «{Key}»: показанное не вернулось", left?.Key);
        }
    }

    /// <summary>Открывает плитку к настройке: «Готово» остаётся настоящей кнопкой программы.</summary>
    private void BeginEdit(MainViewModel vm)
    {
        OpenConsole(vm);
        if (vm.Groups.SelectedGroup is { Load.Tiles.IsEditing: false } group)
        {
            // Обычная кнопка ✎ на панели: отдельный вход настройки показу был бы лишним исключением.
            group.EditPanelCommand.Execute(null);
            // Set from the model after the command, so EndEdit cancels only an edit session this
            // tour actually started.
            editStarted = group.Load.Tiles.IsEditing;
        }
    }

    /// <summary>Закрывает редактор снятием, без «Готово»: иначе следующий шаг открыл бы программу в режиме настройки.</summary>
    private void EndEdit(MainViewModel vm)
    {
        if (editStarted
            && vm.Groups.SelectedGroup?.Load.Tiles is { IsEditing: true } tiles)
        {
            tiles.CancelCommand.Execute(null);
        }

        editStarted = false;
    }

    /// <summary>Показ «Вывести панель в отдельное окно» тем же путём, что щелчок пользователя.</summary>
    private async Task DetachLiveAsync(int token)
    {
        // A panel the user already detached is left alone and the live show is skipped.
        if (viewModel.Groups.SelectedGroup is not { Load.IsDetached: false } group)
        {
            return;
        }

        var menu = await FindAsync(window, "console-menu", token);
        if (token != version || menu is null)
        {
            return;
        }

        overlay.Point(menu);
        if (!await PauseAsync(700, token))
        {
            return;
        }

        overlay.Press();
        group.IsMenuOpen = true; // выпадающее меню открывает модель, как щелчок по ⋯

        Control? option = null;
        try
        {
            if (!await PauseAsync(600, token))
            {
                return;
            }

            option = FindOpen("console-detach") as Control;
            // Привязка меню к модели несёт наведение не всегда: на наведённый пункт положим
            // тот же фон локально, чтобы подсветку было видно и без чужой привязки.
            option?.SetValue(Control.BackgroundProperty, option.TryFindResource("Brush.Hover"));

            // Меню отрисовано отдельным окном, поэтому его снимок берётся со своего корня, а не с window.
            if (shots is not null
                && option is not null
                && PresentationSource.FromVisual(option)?.RootVisual is FrameworkElement menuRoot)
            {
                // Кадр снимается до нажатия, на котором меню закрывается — иначе он всегда пуст.
                VisualSnapshot.SavePng(menuRoot, Path.Combine(shots, $"tour-{index + 1:00}-menu.png"));
            }

            if (!await PauseAsync(450, token))
            {
                return;
            }

            option?.SetValue(Control.BackgroundProperty, option.TryFindResource("Brush.Sunken"));
            if (!await PauseAsync(200, token))
            {
                return;
            }
        }
        finally
        {
            option?.ClearValue(Control.BackgroundProperty);
            // Every early return inside try comes from a token mismatch, so the menu is closed
            // here only when the show was cancelled; on success it stays open until LeaveDetached.
            if (token != version)
            {
                group.IsMenuOpen = false;
            }
        }

        // Reached only when every pause kept the token, so a cancelled show never detaches the
        // panel.
        Detach(viewModel);
    }

    private void Detach(MainViewModel vm)
    {
        OpenConsole(vm);
        if (vm.Groups.SelectedGroup is not { Load.IsDetached: false } group)
        {
            return;
        }

        group.DetachCurrentCommand.Execute(null);
        // Read back from the model, not assumed: if the command did not detach, the tour owns
        // nothing to return.
        detached = group.Load.IsDetached;
        if (PanelWindowOf(group.Load) is not { } panelWindow)
        {
            return;
        }

        var area = MainBounds();
        panelWindow.WindowState = WindowState.Normal;
        // Example: a 1280-wide area gives Min(1100, 1232) = 1100; a 1000-wide area gives 952;
        // MinWidth still wins if it is larger.
        panelWindow.Width = Math.Max(panelWindow.MinWidth, Math.Min(PanelWidth, area.Width - 48));
        panelWindow.Height = Math.Max(panelWindow.MinHeight, Math.Min(PanelHeight, area.Height - 48));
        // Pins the window to the bottom-right of the main window's area, WindowMargin (24) in from
        // the edges.
        panelWindow.Left = area.Right - panelWindow.Width - WindowMargin;
        panelWindow.Top = area.Bottom - panelWindow.Height - WindowMargin;
        // Keeps the panel window above the main window while the tour works in it.
        panelWindow.Topmost = true;
        panelWindow.Activate();
    }

    /// <summary>Показ «Вернуть в главное окно» тем же путём, что щелчок пользователя.</summary>
    private async Task ReturnLiveAsync(int token)
    {
        if (!detached || DetachedWindow() is not { } panelWindow)
        {
            return;
        }

        var control = await FindAsync(panelWindow, "window-return", token);
        if (token != version || control is null)
        {
            return;
        }

        var layer = OverlayOf(panelWindow);
        layer.Point(control);
        if (!await PauseAsync(800, token))
        {
            return;
        }

        layer.Press();
        if (!await PauseAsync(350, token))
        {
            return;
        }

        Reattach(viewModel);
    }

    private PanelWindow? DetachedWindow()
    {
        // Null unless the tour itself detached the panel, so a window the user opened is never
        // treated as the tour's.
        return detached && viewModel.Groups.SelectedGroup?.Load is { IsDetached: true } panel
            ? PanelWindowOf(panel)
            : null;
    }

    /// <summary>Слой подсказок над окном, где показана панель: главный и панели демонстрации разделены в Z-порядке.</summary>
    private TourOverlay OverlayOf(PanelWindow panelWindow)
    {
        // Reused only while it still sits inside this same panel window; a layer from a closed or
        // different window is replaced.
        if (windowOverlay is { Parent: Panel parent } overlay
            && Window.GetWindow(parent) == panelWindow)
        {
            return overlay;
        }

        DropWindowOverlay();
        var created = new TourOverlay();
        // Pauses on the panel window's own dialog, not the main window's.
        Prepare(created, () => panelWindow.DataContext is PanelWindowViewModel { Dialog: not null });
        // Второй Z-порядок после рамки окна и собственного содержимого панели: поставить раньше значит спрятать подсказки за панелью.
        if (panelWindow.Content is Panel content)
        {
            content.Children.Insert(Math.Min(1, content.Children.Count), created);
        }

        // A new handler is added for each created layer; the current == this check ignores closes
        // after this tour has ended or been replaced.
        panelWindow.Closed += (_, _) =>
        {
            // Отдельное окно закрыли во время его шага — показ продолжается в главном окне.
            if (current == this && active?.InWindow == true)
            {
                BringMain();
                Go(index + 1);
            }
        };

        windowOverlay = created;
        return created;
    }

    private void DropWindowOverlay()
    {
        if (windowOverlay?.Parent is Panel parent)
        {
            parent.Children.Remove(windowOverlay);
        }

        windowOverlay = null;
    }

    /// <summary>Закрывает меню и возвращает панель, если следующий шаг — не её возврат.</summary>
    private void LeaveDetached(MainViewModel vm)
    {
        if (vm.Groups.SelectedGroup is { } group)
        {
            group.IsMenuOpen = false;
        }

        // Шаг «панель на месте» сам показывает возврат: перед ним панель остаётся в отдельном окне.
        if (upcoming is null || upcoming != returnStep)
        {
            Reattach(vm);
        }
    }

    /// <summary>Возвращает панель, если показ, а не пользователь вывел её в отдельное окно.</summary>
    private void Reattach(MainViewModel vm)
    {
        // Only a panel the tour detached is attached back; the flag is cleared either way.
        if (detached && vm.Groups.SelectedGroup?.Load is { IsDetached: true, AttachCommand: { } attach })
        {
            attach.Execute(null);
            BringMain();
        }

        detached = false;
    }

    /// <summary>Выводит главное окно вперёд, разворачивая его, если оно свёрнуто.</summary>
    private void BringMain()
    {
        if (window.WindowState == WindowState.Minimized)
        {
            SystemCommands.RestoreWindow(window);
        }

        window.Activate();
    }

    /// <summary>
    /// False means the tour moved on or ended during the wait, and the caller must stop.
    /// </summary>
    private async Task<bool> PauseAsync(int milliseconds, int token)
    {
        await Task.Delay(milliseconds);
        return token == version;
    }

    private static PanelWindow? PanelWindowOf(PanelViewModel panel)
    {
        return Application.Current.Windows.OfType<PanelWindow>()
            .FirstOrDefault(item => item.DataContext is PanelWindowViewModel { Panel: var owner } && owner == panel);
    }

    /// <summary>Элемент ищется по всем открытым окнам: выпадающее меню лежит отдельным окном, вне главного дерева.</summary>
    private static FrameworkElement? FindOpen(string key)
    {
        // The first source whose tree contains the key wins.
        return PresentationSource.CurrentSources.OfType<PresentationSource>()
            .Select(source => source.RootVisual is { } root ? TourAssist.Find(root, key) : null)
            .FirstOrDefault(found => found is not null);
    }

    private Rect MainBounds()
    {
        // На монитор главного окна: иначе окно демонстрации может выехать за экран.
        var near = ScreenBounds(overlay, new Rect(overlay.RenderSize));
        return near.IsEmpty
            ? new Rect(window.Left, window.Top, window.ActualWidth, window.ActualHeight)
            : near;
    }

    /// <summary>Область элемента на экране в единицах, не зависящих от устройства.</summary>
    private static Rect ScreenBounds(Visual visual, Rect local)
    {
        if (local.IsEmpty || PresentationSource.FromVisual(visual)?.CompositionTarget is not { } target)
        {
            return Rect.Empty;
        }

        // PointToScreen returns device pixels; this converts them to device-independent units,
        // e.g. 1920 pixels at 150% scaling become 1280.
        var units = target.TransformFromDevice;
        return new Rect(
            units.Transform(visual.PointToScreen(local.TopLeft)),
            units.Transform(visual.PointToScreen(local.BottomRight)));
    }

    /// <summary>Шаги строятся по фактическому устройству модуля: показывают то, что на нём есть.</summary>
    private List<Step> Steps(MainViewModel main)
    {
        // Steps are built once, from the group selected when the tour is created; a later module
        // switch does not rebuild them.
        var group = main.Groups.SelectedGroup;
        var hasHideMask = group?.Steps.Inputs.Any(input => input.HasHideMask) == true;

        var list = new List<Step>
        {
            new("edition", "Демо-версия",
                "Модуль встроенный: всё работает, как в рабочей программе, только без оборудования и сети. Щелчок по плашке — другой модуль.",
                vm => OpenConsole(vm, tab: 0)),
            new("nav", "Разделы", "Шесть разделов программы; Ctrl+1…6 — быстрый переход.", vm => OpenConsole(vm)),
            new("groups", "Группа", "Группа — нагрузка модуля с одной уставкой: включено, факт и доступно.", vm => OpenConsole(vm)),
            new("tile.Setpoint", "Задание нагрузки",
                "Введите нагрузку и нажмите «Задать» — ступени программа подберёт сама.", vm => OpenConsole(vm)),
            new("unload", "Снять нагрузку", "Уставка 0 одной кнопкой.", vm => OpenConsole(vm)),
        };

        if (HasTile(group, TileKind.Quick))
        {
            list.Add(new Step("tile.Quick", "Быстрые уставки", "Готовые значения — одним касанием.", vm => OpenConsole(vm)));
        }

        if (HasTile(group, TileKind.Measures))
        {
            list.Add(new Step("tile.Measures", "Ключевые измерения",
                "Главные величины измерителя модуля — крупно.", vm => OpenConsole(vm)));
        }

        list.Add(new Step("edit-panel", "Своя панель",
            "Панель пульта собирается под себя: какие плитки, где и какого размера. Значок ✎ — «Настроить панель»; у каждой группы своя раскладка.",
            vm => OpenConsole(vm)));

        list.Add(new Step("load-panel", "Как настроить",
            "Это правка панели: плитку тяните за заголовок, размер — за правый нижний уголок; «+ Плитка» — добавить, у плитки — настройки и «убрать». «Готово» — сохранить, «Отменить» — вернуть как было.",
            BeginEdit, EndEdit));
        list.Add(new Step("console-menu", "Отдельное окно",
            "⋯ → «Открыть вкладку в отдельном окне»: панель — в своё окно, например на второй монитор. «Далее» — подсказка нажмёт сама.",
            vm => OpenConsole(vm)));
        list.Add(new Step("window-return", "Панель в своём окне",
            "Задание нагрузки и графики — теперь в отдельном окне: его можно перенести на второй монитор, а главное окно свернуть. Значок в рамке — «Вернуть в главное окно»; «Далее» — подсказка нажмёт его сама.",
            vm => OpenConsole(vm), LeaveDetached, DetachLiveAsync, InWindow: true));
        // Kept in a field so LeaveDetached can compare against it; it reuses the "load-panel" key,
        // so it highlights the same element as the edit step.
        returnStep = new Step("load-panel", "Панель снова здесь",
            "Панель — снова в главном окне. Вернуть её можно и кнопкой на месте панели, и просто закрыв отдельное окно.",
            vm => OpenConsole(vm), Reattach, ReturnLiveAsync);
        list.Add(returnStep);

        // Several steps share "console-tabs" or "trials" and differ only in the tab they open.
        list.Add(new Step("console-tabs", "Схема",
            "Все ступени модуля и его аппараты: состояние каждой видно сразу." +
                (hasHideMask ? " Правый щелчок по ступени — скрыть её." : string.Empty),
            vm => OpenConsole(vm, tab: 1)));
        list.Add(new Step("console-tabs", "Измерения", "Все величины измерителей группы.", vm => OpenConsole(vm, tab: 2)));
        if (group?.HasAutoLoad == true)
        {
            list.Add(new Step("console-tabs", "АВТО",
                "ПЛК сам догружает источник до уставки: включите АВТО — нагрузка наберётся сама. Уставок несколько, действующую выбирает ПЛК.",
                vm => OpenConsole(vm, tab: 3)));
        }

        list.Add(new Step("alarms", "Аварии и журнал",
            "Активные аварии модуля и журнал событий: что и когда происходило, отбор и поиск.",
            vm => vm.OpenAlarmsCommand.Execute(null)));

        list.Add(new Step("trials", "Испытание",
            "Мастер испытания по ГОСТ: установка, программа и нормы, приборы, проверка перед запуском. Демо-установка уже в справочнике.",
            vm => OpenTrials(vm, tab: 0)));
        list.Add(new Step("trials", "Протоколы",
            "Проведённые испытания: протокол PDF или DOCX одной кнопкой, выгрузка CSV. Готовое испытание этого модуля уже здесь.",
            vm => OpenTrials(vm, tab: 1)));

        list.Add(new Step("graphs", "Графики", "Графики за последние сутки: посекундно, с курсором и приближением.",
            vm => OpenCharts(vm, archive: false)));
        list.Add(new Step("archive", "Архив",
            "Всё записанное в архив: графики, события, поиск и выгрузка CSV.", vm => OpenCharts(vm, archive: true)));

        list.Add(new Step("modules", "Оборудование",
            "Модуль: связь, режим управления, аварии; ниже — аппараты, мощность ступеней, параметры ПЛК и наладка.",
            vm => OpenEquipment(vm, tab: 0)));
        if (main.Devices.Devices.Any(device => device.HasParameters))
        {
            list.Add(new Step("plc-params", "Параметры ПЛК", "Параметры ПЛК модуля: смотреть и записывать.",
                vm => OpenEquipment(vm, tab: 3)));
        }

        list.Add(new Step("settings", "Настройки",
            "Группы и профили, запись архива, оформление. В «О программе» — другой модуль, демо заново и эти подсказки ещё раз.",
            vm =>
            {
                vm.CurrentSection = "settings";
                vm.Settings.SelectedTab = SettingsSectionViewModel.GroupsTab; // группы и подключения
            }));

        list.Add(new Step("help", "Справка", "Справка — F1: что и где нажать, словарь терминов.",
            vm => OpenConsole(vm, tab: 0)));

        return list;
    }

    private static void OpenConsole(MainViewModel vm, int tab = 0)
    {
        vm.CurrentSection = "console";
        if (vm.Groups.SelectedGroup is { } group)
        {
            group.SelectedTab = tab;
        }
    }

    private static void OpenTrials(MainViewModel vm, int tab)
    {
        vm.CurrentSection = "trials";
        vm.Trials.SelectedTab = tab;
    }

    private static void OpenCharts(MainViewModel vm, bool archive)
    {
        vm.Charts.IsArchiveMode = archive;
        vm.CurrentSection = "charts";
    }

    private static void OpenEquipment(MainViewModel vm, int tab)
    {
        vm.CurrentSection = "equipment";
        if (vm.Devices.SelectedDevice is null)
        {
            // With no devices the selection stays null and no tab is set.
            vm.Devices.SelectedDevice = vm.Devices.Devices.FirstOrDefault();
        }

        vm.Devices.IsCompositionOpen = false; // состав — не «аппарат», иначе экскурсия попала бы в него
        if (vm.Devices.SelectedDevice is { } device)
        {
            device.SelectedTab = tab;
        }
    }

    private static bool HasTile(GroupViewModel? group, TileKind kind)
    {
        // A null group has no tiles, so the step is not added.
        return group?.Load.Tiles.Tiles.Any(tile => tile.Kind == kind) == true;
    }

    private sealed record Step(string Key, string Title, string Text, Action<MainViewModel> Open,
        Action<MainViewModel>? Leave = null, Func<int, Task>? Play = null, bool InWindow = false);
}
