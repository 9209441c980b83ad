/*
 * Serves a charts section that keeps up to four chart panels on one shared time window, showing
 * either live data or the archive. A periodic Tick does the work: it expires the status message
 * and the undo offer, drains live data into the trend store, trims cached history around the view,
 * moves the live window once a second, and in archive mode switches between minute summaries and
 * raw records. When the view or data flags are set, Tick requests data and redraws the panels.
 * Navigation commands and the public Show methods change the window only through SetView, which
 * limits live windows to GraphsDepth and raises settingView so UserViewChanged keeps live mode.
 * The layout, window length and band setting are saved after changes and restored in the
 * constructor, with a default layout as fallback.
 */
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MivoNia.App.Services;
using MivoNia.App.ViewModels.Archive;
using MivoNia.App.ViewModels.Common;
using MivoNia.Core;
using MivoNia.Core.Archive;
using MivoNia.Core.Codes;
using MivoNia.Runtime;
using MivoNia.Runtime.Archive;
using MivoNia.Wpf;
using Microsoft.Win32;

namespace MivoNia.App.ViewModels.Graphs;

/// <summary>Секция «Графики»: панели рядом с одним общим окном времени — живые данные или архив.</summary>
public sealed partial class GraphsSectionViewModel : PanelViewModel
{
    /// <summary>
    /// Caps Panels. CanAddPanel, RestorePanels, EnsureShown and the undo closure in RemovePanel all
    /// check it, so a restore is skipped rather than exceeding the cap.
    /// </summary>
    public const int MaxPanels = 4;

    /// <summary>
    /// ShowUndo sets undoExpires this far ahead, and Tick clears the offer once DateTime.UtcNow
    /// passes it.
    /// </summary>
    private static readonly TimeSpan UndoTime = TimeSpan.FromSeconds(20);

    /// <summary>Интервал, при котором на графиках архива точки уже отдельные записи, а не минутная сводка.</summary>
    public static readonly TimeSpan RecordsSpan = TimeSpan.FromHours(6);

    /// <summary>Глубина живой истории на графиках.</summary>
    public static readonly TimeSpan GraphsDepth = TimeSpan.FromDays(1);

    /// <summary>Наибольшее окно просмотра архива.</summary>
    public static readonly TimeSpan ArchiveMaximumSpan = TimeSpan.FromDays(62);

    /// <summary>
    /// NextColor takes the first of these six colours not yet used on the panel.
    /// </summary>
    private static readonly Color[] Palette = [Color.FromRgb(0x2F, 0x7F, 0xC8), Color.FromRgb(0x14, 0x9C, 0x88),
        Color.FromRgb(0xE0, 0x89, 0x2F), Color.FromRgb(0x9B, 0x59, 0xB6), Color.FromRgb(0xD6, 0x4B, 0x4B), Color.FromRgb(0x7F, 0x9C, 0x2E)];

    private readonly MivoNiaRuntime runtime;
    private readonly UiSettingsStore store;
    private readonly DialogService dialogs;
    /// <summary>
    /// Null when the runtime has no archive. In that case Tick stops right after expiring the
    /// message and the undo offer, EnsureData does nothing and HasArchive is false.
    /// </summary>
    private readonly TrendStore? trends;
    /// <summary>
    /// True only while SetView assigns the bounds, so UserViewChanged can tell a programmatic move
    /// from a user pan or zoom.
    /// </summary>
    private bool settingView;
    /// <summary>
    /// Lets Tick move the live window at most once per second.
    /// </summary>
    private DateTime lastLiveMove;

    [ObservableProperty] private GraphWindowOption selectedWindow;
    [ObservableProperty] private DateTime viewStart;
    [ObservableProperty] private DateTime viewEnd;
    [ObservableProperty] private DateTime? cursorTime;
    [ObservableProperty] private bool isLoading;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DetailText), nameof(DetailHint))]
    private bool showsMinutes;

    /// <summary>
    /// Holds a single pending restore action; each ShowUndo replaces it.
    /// </summary>
    private Action? undo;
    private DateTime undoExpires;
    /// <summary>
    /// Both flags start true so the first visible Tick loads data and draws panels. viewDirty is
    /// set by bound, panel and level changes; dataDirty is set by finished loads, drained live
    /// data, and view work.
    /// </summary>
    private bool viewDirty = true;
    private bool dataDirty = true;

    [ObservableProperty] private bool isLive = true;
    [ObservableProperty] private string rangeText = string.Empty;
    [ObservableProperty] private IReadOnlyList<GraphSourceItem> sources = Array.Empty<GraphSourceItem>();
    [ObservableProperty] private bool showBand = true;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasUndo))]
    private string undoText = string.Empty;

    public ObservableCollection<ChartPanelViewModel> Panels { get; } = [];
    public StatusMessage Message { get; } = new();

    public GraphsSectionViewModel(MivoNiaRuntime runtime, UiSettingsStore store, DialogService dialogs, bool forArchive = false)
        : base(forArchive ? "archive-charts" : "graphs", forArchive ? "Архив" : "Графики")
    {
        this.runtime = runtime;
        this.store = store;
        this.dialogs = dialogs;
        ForArchive = forArchive;
        // Only the live section starts following the present.
        isLive = !forArchive;
        if (runtime.Archive is { } archive)
        {
            trends = new TrendStore(archive);
            // A finished load only sets a flag; the panels are redrawn on the next visible Tick.
            trends.Loaded += () => dataDirty = true;
        }
        GraphWindowOption[] windows = [new GraphWindowOption("1 мин", TimeSpan.FromMinutes(1)), new GraphWindowOption("5 мин", TimeSpan.FromMinutes(5)),
            new GraphWindowOption("15 мин", TimeSpan.FromMinutes(15)), new GraphWindowOption("1 ч", TimeSpan.FromHours(1)),
            new GraphWindowOption("6 ч", TimeSpan.FromHours(6)), new GraphWindowOption("24 ч", TimeSpan.FromDays(1))];
        // The archive also gets 7-day and 30-day windows, both inside ArchiveMaximumSpan.
        Windows = forArchive ? [.. windows, new GraphWindowOption("7 сут", TimeSpan.FromDays(7)), new GraphWindowOption("30 сут", TimeSpan.FromDays(30))] : windows;
        var layout = forArchive ? store.Settings.ArchiveGraphs : store.Settings.Graphs;
        // The saved window is matched by whole seconds, defaulting to index 3 ("1 ч") for the
        // archive and index 2 ("15 мин") for live. Fields are assigned directly, so the change
        // handlers, which would move the view and persist, do not run here.
        selectedWindow = Windows.FirstOrDefault(option => (int)option.Span.TotalSeconds == layout?.WindowSeconds) ?? Windows[forArchive ? 3 : 2];
        showBand = layout?.ShowBand ?? true;
        // Sources must exist first because RestorePanels looks saved channels up through
        // FindSource.
        RefreshSources();
        RestorePanels(layout);
        // Both modes start with a window ending just after now; only the live section then keeps
        // following it.
        MoveToNow();
        // Unsubscribed in Dispose.
        runtime.Groups.GroupsChanged += OnGroupsChanged;
    }

    public bool ForArchive { get; }

    /// <summary>Открывает указанный интервал с небольшими полями — для перехода из событий и лога.</summary>
    public void ShowAround(DateTime start, DateTime end)
    {
        // Reversed bounds are swapped, so callers may pass them in any order.
        if (end < start) (start, end) = (end, start);
        var span = end - start;
        // The padding is a quarter of the span, but at least 15 s. For example, a 10-minute event
        // gets 2.5 minutes on each side, giving a 15-minute window.
        var pad = TimeSpan.FromTicks(Math.Max(TimeSpan.FromSeconds(15).Ticks, (long)(span.Ticks * 0.25)));
        (start, end) = (start - pad, end + pad);
        if (end - start < TimeSpan.FromMinutes(1))
        {
            // Adding pad back recovers the original midpoint. A zero-length event padded to 30 s
            // becomes a 1-minute window centred on it.
            var mid = start + pad + span / 2;
            (start, end) = (mid - TimeSpan.FromSeconds(30), mid + TimeSpan.FromSeconds(30));
        }
        // Very long ranges keep their padded start and are cut to one day.
        if (end - start > TimeSpan.FromDays(1)) end = start + TimeSpan.FromDays(1);
        ShowRange(start, end);
    }

    /// <summary>Ровно указанный интервал, без ограничения глубины истории графиков.</summary>
    public void ShowRange(DateTime start, DateTime end)
    {
        IsLive = false;
        SetView(start, end);
    }

    /// <summary>Сдвигает текущее окно так, чтобы оно показывало указанный день целиком.</summary>
    public void ShowDay(DateOnly day)
    {
        // Keeps the current window length and its time of day.
        var span = ViewEnd - ViewStart;
        var start = day.ToDateTime(TimeOnly.FromTimeSpan(ViewStart.TimeOfDay));
        // Сутки укладываются в окно только если оно не длиннее их — иначе показывается начало дня.
        if (start + span > day.ToDateTime(TimeOnly.MinValue).AddDays(1)) start = day.ToDateTime(TimeOnly.MinValue).AddDays(1) - span;
        // If the window is longer than a day, the pull-back above goes before midnight. This clamp
        // then starts the window at midnight, and it runs into the next day. Example: a 2 h window
        // at 23:00 first becomes 22:00–00:00.
        if (start < day.ToDateTime(TimeOnly.MinValue)) start = day.ToDateTime(TimeOnly.MinValue);
        ShowRange(start, start + span);
    }

    public bool HasArchive => trends is not null;

    internal TrendStore? Trends => trends;

    [RelayCommand] private void Undo()
    {
        // The action is taken before ClearUndo wipes the field. The offer disappears even when the
        // restore itself does nothing.
        var restore = undo;
        ClearUndo();
        restore?.Invoke();
    }

    /// <summary>Предлагает отменить действие, при необходимости заменяя предыдущее предложение.</summary>
    internal void ShowUndo(string text, Action restore)
    {
        UndoText = text;
        undo = restore;
        // Compared with DateTime.UtcNow in Tick.
        undoExpires = DateTime.UtcNow + UndoTime;
    }

    private void ClearUndo()
    {
        UndoText = string.Empty;
        undo = null;
    }

    public bool HasUndo => UndoText.Length > 0;

    /// <summary>
    /// Limits exposed to the chart: in the archive from 1 s to 62 days, live from 10 s to one day.
    /// </summary>
    public TimeSpan MinimumSpan => ForArchive ? TimeSpan.FromSeconds(1) : TimeSpan.FromSeconds(10);

    public TimeSpan MaximumSpan => ForArchive ? ArchiveMaximumSpan : GraphsDepth;

    /// <summary>
    /// Zero in the archive; live charts reach back GraphsDepth.
    /// </summary>
    public TimeSpan HistoryDepth => ForArchive ? TimeSpan.Zero : GraphsDepth;

    /// <summary>Уровень архива, которым сейчас рисуются графики.</summary>
    internal ArchiveLevel Level => ShowsMinutes ? ArchiveLevel.Minutes : ArchiveLevel.Records;

    /// <summary>Какие данные на графиках сейчас.</summary>
    public string DetailText => ShowsMinutes ? "поминутно" : "все записи";

    /// <summary>Пояснение к переключению детализации.</summary>
    public string DetailHint => ShowsMinutes
        ? $"Минутная сводка: линия — среднее за минуту, полоса — минимум и максимум за минуту по всем опросам. Приблизьте до {RecordsSpan.TotalHours:0} ч и меньше — графики построятся по всем записям архива."
        : $"Записи архива: каждое изменение величины сверх её зоны нечувствительности, опорные снимки, в быстрых окнах (события, условия, быстрая запись) — каждый опрос. Значение держится до следующей записи — линия ступеньками; кружки — сами записи (видны при сильном приближении). Если записей больше, чем точек экрана, полоса — разброс записей в точке. На интервалах длиннее {RecordsSpan.TotalHours:0} ч — минутная сводка.";

    public IReadOnlyList<GraphWindowOption> Windows { get; }

    public bool CanAddPanel => Panels.Count < MaxPanels;

    /// <summary>
    /// Runs the draining, trimming and undo expiry even when hidden; view movement, loading and
    /// redrawing only happen when visible.
    /// </summary>
    public void Tick(bool visible)
    {
        Message.Expire();
        if (HasUndo && DateTime.UtcNow > undoExpires) ClearUndo();
        if (trends is null) return;
        // The |= keeps a flag already raised by a finished load.
        dataDirty |= trends.DrainLive();
        var span = ViewEnd - ViewStart;
        var reference = IsLive ? DateTime.Now : ViewEnd;
        // Cached data is kept from three spans before the reference point. While browsing it is
        // kept up to two spans after it; live has no upper limit. Example: live with a 1 h window
        // keeps the last 3 h onward.
        trends.Trim(reference - span * 3, IsLive ? DateTime.MaxValue : reference + span * 2);
        if (!visible) return;
        var now = DateTime.Now;
        if (IsLive && now - lastLiveMove >= TimeSpan.FromSeconds(1)) MoveToNow();
        // Окно живых графиков не уходит глубже их истории.
        if (!ForArchive && !IsLive && ViewStart < now - GraphsDepth)
        {
            // SetView moves a start older than GraphsDepth forward while keeping the length; if
            // that reaches now, live mode resumes.
            SetView(ViewStart, ViewEnd);
            if (ViewEnd >= now) GoLive();
        }
        // Сводка по минутам у записей архива только у окон в несколько часов и дольше; приближение переключает,
        // отдавая память минутной сводки и подгружая записи.
        var minutes = ForArchive && ViewEnd - ViewStart > RecordsSpan;
        if (minutes != ShowsMinutes)
        {
            // Called before ShowsMinutes flips, so Level still names the level being left.
            trends.ReleaseArchive(Level);
            ShowsMinutes = minutes;
            // Forces EnsureData for the newly chosen level.
            viewDirty = true;
        }
        if (viewDirty)
        {
            viewDirty = false;
            EnsureData();
            UpdateRangeText();
            dataDirty = true;
        }
        else if (ForArchive) EnsureData();
        if (dataDirty)
        {
            dataDirty = false;
            // Live panels get a null level; archive panels get the level in use.
            foreach (var panel in Panels) panel.Refresh(trends, ForArchive ? Level : null);
        }
        IsLoading = trends.IsLoading;
    }

    [RelayCommand] private void SelectWindow(GraphWindowOption option)
    {
        // Guards against a null command parameter.
        if (option is not null) SelectedWindow = option;
    }

    [RelayCommand] private void GoLive()
    {
        IsLive = true;
        MoveToNow();
    }

    /// <summary>
    /// Moves half a window back or forward; Shift handles the live boundary.
    /// </summary>
    [RelayCommand] private void Back() => Shift(-0.5);

    [RelayCommand] private void Forward() => Shift(0.5);

    [RelayCommand] private void UserViewChanged()
    {
        // Any pan or zoom not made by SetView ends live following.
        if (!settingView) IsLive = false;
    }

    [RelayCommand(CanExecute = nameof(CanAddPanel))]
    private void AddPanel()
    {
        var panel = new ChartPanelViewModel(this);
        Panels.Add(panel);
        // A new panel opens with its channel picker shown. OnPanelsChanged then refreshes
        // CanAddPanel and saves the layout.
        panel.IsPickerOpen = true;
        OnPanelsChanged();
    }

    [RelayCommand] private void ExportPng(FrameworkElement element)
    {
        if (element is null) return;
        // The default name uses the window start; a cancelled dialog returns null.
        var path = dialogs.SaveFile("Изображение PNG (*.png)|*.png", $"Графики {ViewStart:yyyy-MM-dd HH-mm}.png", "Сохранить графики как изображение");
        if (path is null) return;
        try
        {
            VisualSnapshot.SavePng(element, path);
            Message.Show("Сохранено: " + path, Tone.Success);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Message.Show("Не удалось сохранить изображение: " + ex.Message, Tone.Danger);
        }
    }

    /// <summary>Убирает панель, но запоминает её место, чтобы удаление можно было отменить.</summary>
    internal void RemovePanel(ChartPanelViewModel panel)
    {
        // The index is remembered so an undo puts the panel back where it was.
        var index = Panels.IndexOf(panel);
        if (index < 0) return;
        Panels.RemoveAt(index);
        OnPanelsChanged();
        // The undo text lists the captions of the removed panel's series.
        var description = panel.Series.Count == 0 ? "пустой график" : "график «" + string.Join("; ", panel.Series.Select(series => series.Caption)) + "»";
        ShowUndo("Убран " + description + ".", () =>
        {
            if (Panels.Count >= MaxPanels) return;
            // If panels were removed in the meantime, the index is clamped to the end. Example:
            // index 3 with two panels left inserts at 2.
            Panels.Insert(Math.Min(index, Panels.Count), panel);
            OnPanelsChanged();
        });
    }

    internal void OnPanelsChanged()
    {
        // The add command's enabled state depends on Panels.Count, so it must be re-queried after
        // any change.
        AddPanelCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(CanAddPanel));
        // Marks the view dirty so data for new series is requested on the next Tick, and saves the
        // layout.
        viewDirty = true;
        Persist();
    }

    internal Color NextColor(ChartPanelViewModel panel)
    {
        var used = panel.Series.Select(series => series.Color).ToHashSet();
        // Once all six colours are used, the fallback cycles by series count; six series give
        // Palette[0].
        return Palette.FirstOrDefault(color => !used.Contains(color), Palette[panel.Series.Count % Palette.Length]);
    }

    /// <summary>
    /// Stream ids are compared ignoring case.
    /// </summary>
    internal GraphSourceItem? FindSource(string streamId)
        => Sources.FirstOrDefault(source => source.StreamId.Equals(streamId, StringComparison.OrdinalIgnoreCase));

    public override void Dispose()
    {
        runtime.Groups.GroupsChanged -= OnGroupsChanged;
        trends?.Dispose();
    }

    partial void OnSelectedWindowChanged(GraphWindowOption value)
    {
        // In live mode a new window length ends at now; otherwise it keeps the middle of the
        // current window.
        if (IsLive) MoveToNow();
        else
        {
            var middle = ViewStart + (ViewEnd - ViewStart) / 2;
            SetView(middle - value.Span / 2, middle + value.Span / 2);
            // A centred live-section window that reaches now switches back to live.
            if (!ForArchive && ViewEnd >= DateTime.Now) GoLive();
        }
        Persist();
    }

    /// <summary>
    /// Bound changes only set a flag, so several changes in one frame cause one data request in
    /// Tick.
    /// </summary>
    partial void OnViewStartChanged(DateTime value) => viewDirty = true;

    partial void OnViewEndChanged(DateTime value) => viewDirty = true;

    partial void OnShowBandChanged(bool value) => Persist();

    private void Shift(double windows)
    {
        IsLive = false;
        var span = ViewEnd - ViewStart;
        // The shift is a fraction of the current span, e.g. 0.5 of a 1 h window moves it 30
        // minutes.
        var delta = TimeSpan.FromTicks((long)(span.Ticks * windows));
        var now = DateTime.Now;
        // In the live section, a forward step reaching now rejoins live mode instead of showing
        // the future.
        if (!ForArchive && ViewEnd + delta >= now) GoLive();
        else SetView(ViewStart + delta, ViewEnd + delta);
    }

    private void MoveToNow()
    {
        var now = DateTime.Now;
        lastLiveMove = now;
        // The end is rounded up to the next whole second, keeping Kind. Both 12:00:05.3 and
        // 12:00:05.0 give 12:00:06.
        var end = new DateTime(now.Ticks - now.Ticks % TimeSpan.TicksPerSecond + TimeSpan.TicksPerSecond, now.Kind);
        SetView(end - SelectedWindow.Span, end);
    }

    private void SetView(DateTime start, DateTime end)
    {
        if (!ForArchive)
        {
            var oldest = DateTime.Now - GraphsDepth;
            // A start older than GraphsDepth is moved forward and the end moves with it, so the
            // window length is kept.
            if (start < oldest) { end = oldest + (end - start); start = oldest; }
        }
        // The finally block resets the flag even if a property-change handler throws.
        settingView = true;
        try
        {
            ViewStart = start;
            ViewEnd = end;
        }
        finally
        {
            settingView = false;
        }
    }

    private void EnsureData()
    {
        if (trends is null) return;
        // Series are grouped by lower-cased stream and parameter flag, so each stream is requested
        // once per kind with distinct keys. The first series' spelling of the id is passed on.
        foreach (var group in Panels.SelectMany(panel => panel.Series).GroupBy(series => (Stream: series.StreamId.ToLowerInvariant(), IsParameter: series.IsParameter)))
        {
            var stream = group.First().StreamId;
            var keys = group.Select(item => item.Key).Distinct().ToArray();
            // Parameters, archive channels and live channels go to separate loaders; only the
            // archive loader takes the level.
            if (group.Key.IsParameter) trends.EnsureParameters(stream, keys, ViewStart, ViewEnd);
            else if (ForArchive) trends.EnsureArchive(stream, keys, ViewStart, ViewEnd, Level);
            else trends.Ensure(stream, keys, ViewStart, ViewEnd);
        }
    }

    private void UpdateRangeText()
    {
        // A window within one day shows one date and seconds; longer windows show both dates to
        // the minute.
        var sameDay = ViewStart.Date == ViewEnd.Date;
        RangeText = sameDay
            ? $"{ViewStart:dd.MM.yyyy}  {ViewStart:HH:mm:ss} — {ViewEnd:HH:mm:ss}"
            : $"{ViewStart:dd.MM.yyyy HH:mm} — {ViewEnd:dd.MM.yyyy HH:mm}";
    }

    private void OnGroupsChanged()
    {
        // Rebuilds the source list and retitles every panel after groups change.
        RefreshSources();
        foreach (var panel in Panels) panel.UpdateTitles();
    }

    /// <summary>Архивные источники берутся из актуального журнала — вызывается при смене в нём групп и состава.</summary>
    public void RefreshArchiveSources()
    {
        // Only the archive section reacts.
        if (!ForArchive) return;
        RefreshSources();
        foreach (var panel in Panels) panel.UpdateTitles();
    }

    /// <summary>Очищает всю историю, загруженную для просмотра.</summary>
    public void Reload()
    {
        // Drops loaded history and raises both flags, so the next visible Tick requests and
        // redraws everything.
        trends?.Reset();
        viewDirty = true;
        dataDirty = true;
    }

    /// <summary>Показывает текущее окно, заканчивающееся на указанном моменте.</summary>
    public void ShowLast(DateTime last)
    {
        // Uses the same whole-second rounding as MoveToNow, then leaves live mode through
        // ShowRange.
        var end = new DateTime(last.Ticks - last.Ticks % TimeSpan.TicksPerSecond + TimeSpan.TicksPerSecond, last.Kind);
        ShowRange(end - SelectedWindow.Span, end);
    }

    private void RefreshSources()
    {
        var archive = runtime.Archive;
        if (archive is null)
        {
            // Without an archive there are no sources, and RestorePanels falls back to a single
            // empty panel.
            Sources = [];
            return;
        }
        // Каналы берутся из снимка источника; состав параметров — из текущего профиля по тому, что ещё подключено.
        var list = archive.Sources.Select(source =>
        {
            // In archive mode, a non-group source also gets parameter channels from the connected
            // device whose archive id matches. Without such a device it gets none.
            var channels = source.Channels.Select(channel => new GraphChannelItem(channel.Key, channel.Part, channel.Title, channel.Unit, channel.ShowPart))
                .Concat(ForArchive && !source.IsGroup
                    ? runtime.Devices.FirstOrDefault(device => ArchiveIds.Device(device.Device) == source.StreamId) is { } link
                        ? GraphChannelItem.Parameters(link.Device.Type) : []
                    : Array.Empty<GraphChannelItem>());
            return new GraphSourceItem(source.StreamId, source.Title, source.IsGroup, [.. channels]);
        }).ToList();
        if (ForArchive)
        {
            // В архиве добавляются и источники из его каталога, которых уже нет в профиле.
            var known = new HashSet<string>(list.Select(source => source.StreamId), StringComparer.OrdinalIgnoreCase);
            list.AddRange(ArchiveSectionViewModel.SourcesFrom(archive.Directory)
                .Where(source => !known.Contains(source.StreamId))
                .Select(source => source with { Title = source.Title + " — " + (source.IsGroup ? "нет в профиле групп" : "нет в составе") }));
        }
        Sources = list;
    }

    private void RestorePanels(GraphsLayout? layout)
    {
        // Saved panels are rebuilt up to MaxPanels, and references whose source or channel no
        // longer exists are skipped.
        if (layout?.Panels is { Count: > 0 })
        {
            foreach (var refs in layout.Panels.Take(MaxPanels))
            {
                var panel = new ChartPanelViewModel(this);
                foreach (var reference in refs)
                {
                    var source = FindSource(reference.Stream);
                    var channel = source?.Channels.FirstOrDefault(item => item.Key == reference.Channel);
                    if (source is not null && channel is not null) panel.Add(source, channel, false);
                }
                Panels.Add(panel);
            }
            // If every restored panel came back empty while sources exist, they are discarded and
            // the default layout is built.
            if (Panels.Any(panel => !panel.IsEmpty) || Sources.Count == 0) return;
            Panels.Clear();
        }
        // The default layout prefers the first group, otherwise the first source.
        var group = Sources.FirstOrDefault(source => source.IsGroup) ?? Sources.FirstOrDefault();
        if (group is null)
        {
            Panels.Add(new ChartPanelViewModel(this));
            return;
        }
        // Напряжение — межфазное, если такой канал есть, иначе постоянного тока.
        var hasReactive = group.Channels.Any(channel => channel.Key == "installedQ");
        var voltage = group.Channels.Any(channel => channel.Key.EndsWith(":uLine", StringComparison.Ordinal))
            ? "uLine"
            : StateTexts.ToKey(Quantity.Udc);
        // Третья величина — частота.
        var third = group.Channels.Any(channel => channel.Key.EndsWith(":f", StringComparison.Ordinal)) ? "f" : StateTexts.ToKey(Quantity.F);
        // Каналы, которых у источника нет, пропускаются.
        string[][] panes = group.IsGroup
            ? hasReactive
                ? [["installed", "measure:p"], ["installedQ", "measure:q"], ["measure:" + voltage]]
                : [["installed", "measure:p"], ["measure:" + voltage], ["measure:" + third]]
            : [group.Channels.Where(channel => channel.Key.EndsWith(":p", StringComparison.Ordinal) || channel.Key.EndsWith(":on", StringComparison.Ordinal)).Select(channel => channel.Key).ToArray(),
               group.Channels.Where(channel => channel.Key.EndsWith(":" + voltage, StringComparison.Ordinal)).Select(channel => channel.Key).Take(1).ToArray(),
               group.Channels.Where(channel => channel.Key.EndsWith(":" + third, StringComparison.Ordinal)).Select(channel => channel.Key).Take(1).ToArray()];
        // The archive default keeps only the first two panes.
        if (ForArchive) panes = panes.Take(2).ToArray();
        foreach (var keys in panes)
        {
            var panel = new ChartPanelViewModel(this);
            foreach (var key in keys)
            {
                var channel = group.Channels.FirstOrDefault(item => item.Key == key);
                if (channel is not null) panel.Add(group, channel, false);
            }
            Panels.Add(panel);
        }
    }

    internal void Persist()
    {
        // The whole layout is rebuilt and written to the store on each call.
        var layout = new GraphsLayout
        {
            WindowSeconds = (int)SelectedWindow.Span.TotalSeconds,
            ShowBand = ShowBand,
            Panels = Panels.Select(panel => panel.Series.Select(series => new GraphSeriesRef { Stream = series.StreamId, Channel = series.Key }).ToList()).ToList()
        };
        if (ForArchive) store.Settings.ArchiveGraphs = layout; else store.Settings.Graphs = layout;
        store.Save();
    }

    /// <summary>Все ряды в окне, по порядку панелей.</summary>
    public IEnumerable<GraphSeriesViewModel> AllSeries => Panels.SelectMany(panel => panel.Series);

    /// <summary>Показывает недостающие каналы источника: на новой панели, если есть место и все заняты, иначе на пустой или последней.</summary>
    public void EnsureShown(GraphSourceItem source, IEnumerable<string> keys)
    {
        // Keys already shown for this source are skipped, and keys the source has no channel for
        // are dropped.
        var missing = keys.Where(key => !AllSeries.Any(series => series.StreamId == source.StreamId && series.Key == key))
            .Select(key => source.Channels.FirstOrDefault(channel => channel.Key == key)).OfType<GraphChannelItem>().ToList();
        if (missing.Count == 0) return;
        ChartPanelViewModel panel;
        // A new panel is added only when there is room and none is empty; otherwise the first
        // empty panel is used, or the last one.
        if (Panels.Count < MaxPanels && Panels.All(item => !item.IsEmpty))
        {
            panel = new ChartPanelViewModel(this);
            Panels.Add(panel);
        }
        else panel = Panels.FirstOrDefault(item => item.IsEmpty) ?? Panels[^1];
        foreach (var channel in missing) panel.Add(source, channel, false);
        OnPanelsChanged();
    }
}
