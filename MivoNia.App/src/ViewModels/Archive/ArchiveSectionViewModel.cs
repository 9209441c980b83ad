using System.Globalization;
using System.IO;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MivoNia.App.Services;
using MivoNia.App.ViewModels.Graphs;
using MivoNia.Core;
using MivoNia.Core.Archive;
using MivoNia.Presentation.Archive;
using MivoNia.Reports;
using MivoNia.Runtime;
using MivoNia.Runtime.Devices;
using MivoNia.Runtime.Groups;
using MivoNia.Wpf.Controls;

namespace MivoNia.App.ViewModels.Archive;

/// <summary>
/// Archive viewer: lane timeline, event table and measurement graphs.
/// Graph logic and chart settings are reused from `GraphsSectionViewModel`.
/// </summary>
public sealed partial class ArchiveSectionViewModel : ObservableObject, IDisposable
{
    /// <summary>Events are read this far before the visible range, so a pair that began earlier still shows.</summary>
    private static readonly TimeSpan PairingLookBack = TimeSpan.FromDays(1);

    /// <summary>Events are reloaded no more often than once per this period.</summary>
    private static readonly TimeSpan LiveReload = TimeSpan.FromSeconds(5);

    /// <summary>Fixed timeline lane indexes.</summary>
    public const int AlarmsLane = 0;
    public const int TriggersLane = 1;
    public const int StepsLane = 2;
    public const int LinkLane = 3;
    public const int OperatorLane = 4;
    public const int FoundLane = 5;
    /// <summary>PLC command writes; their toggle is stored apart from the hidden lanes.</summary>
    public const int CommandsLane = 6;
    public const int EventsTab = 0;
    public const int SearchTab = 1;
    public const int ExportTab = 2;

    private readonly MivoNiaRuntime runtime;
    private readonly UiSettingsStore store;
    private readonly string? root;
    private CancellationTokenSource? loading;
    private DateTime lastLoad;
    private DateTime lastDaysRefresh;
    private bool settingDay;
    /// <summary>A day tab is being followed to its sheet; sync back once</summary>
    private bool choosingDay;
    /// <summary>The tab was followed while its sheet was away; sync once back</summary>
    private bool daySyncPending;
    private bool eventsDirty = true;
    private IReadOnlyList<ArchiveDayOption> archiveDays = [];
    private IReadOnlyList<TimelineItem> found = [];
    private List<(ArchiveEventRecord Record, TimelineItem Item)> loaded = [];

    [ObservableProperty]
    private IReadOnlyList<TimelineLane> lanes = [];
    [ObservableProperty]
    private IReadOnlyList<TimelineItem> timelineItems = [];
    [ObservableProperty]
    private IReadOnlyList<ArchiveEventRow> events = [];
    [ObservableProperty]
    private string eventsSummary = string.Empty;
    [ObservableProperty]
    private string eventsFilter = string.Empty;
    [ObservableProperty]
    private bool isLoadingEvents;
    [ObservableProperty]
    private int sideTab;
    [ObservableProperty]
    private IReadOnlyList<ArchiveDayOption> days = [];
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DaysToolTip))]
    private ArchiveDayOption? selectedDay;
    [ObservableProperty]
    private IReadOnlyList<ArchiveStreamInfo> streams = [];
    [ObservableProperty]
    private string goToText = string.Empty;
    [ObservableProperty]
    private string goToError = string.Empty;

    /// <summary>
    /// The day tab now holds a visible period (a drag, zoom or wheel scroll crossed a day),
    /// not a plain clicked day — tell them apart at a glance.
    /// </summary>
    public string DaysToolTip => SelectedDay?.IsPeriod == true
        ? "Видимый период. Выберите сутки — окно того же размера начнётся с них"
        : "Сутки, за которые есть записи архива";

    /// <summary>Lane checkboxes above the timeline, with an independent time range each.</summary>
    public IReadOnlyList<ArchiveLaneFilter> LaneFilters { get; }

    /// <summary>Title of the open object, for the objects header of the analysis dialogs.</summary>
    internal string ObjectTitle => runtime.Model.Title;

    public ArchiveSectionViewModel(
        MivoNiaRuntime runtime,
        UiSettingsStore store,
        DialogService dialogs)
    {
        this.runtime = runtime;
        this.store = store;
        root = runtime.Archive?.Directory;
        // Follow the chart's visible range (zoom, drag, wheel) — that decides the period
        Charts = new(runtime, store, dialogs, forArchive: true);
        Charts.PropertyChanged += (_, e) =>
        {
            // This only marks the events stale. The actual read waits for the next Tick.
            if (e.PropertyName is nameof(GraphsSectionViewModel.ViewStart) or nameof(GraphsSectionViewModel.ViewEnd))
            {
                eventsDirty = true;
                SyncDay();
            }
        };

        LaneFilters = [
            new(AlarmsLane, "Аварии", "Аварии устройств: от возникновения до снятия", Color.FromRgb(214, 75, 75)),
            new(TriggersLane, "Условия", "Свои условия («Настройки → Запись архива»): от срабатывания до снятия", Color.FromRgb(224, 137, 47)),
            new(StepsLane, "Ступени", "Переключения ступеней, аппаратов (автоматы, КСО) и смена уставки АВТО", Color.FromRgb(20, 156, 136)),
            new(LinkLane, "Связь", "Время без связи; начало и конец записи", Color.FromRgb(139, 151, 166)),
            new(OperatorLane, "Оператор", "Действия оператора: уставка, режим, ступени, вентиляторы, сброс аварий, быстрая запись", Color.FromRgb(47, 127, 200)),
            new(FoundLane, "Найдено", "Результаты поиска (вкладка «Поиск»)", Color.FromRgb(155, 89, 182)),
            new(CommandsLane, "Команды ПЛК", "Записи программы в ПЛК и их исход: выполнено, не отправлено (с причиной), отклонено ПЛК, исход неизвестен", Color.FromRgb(93, 109, 126), "Команды"),
        ];
        var hidden = store.Settings.ArchiveHiddenLanes ?? [];
        foreach (var f in LaneFilters)
        {
            // The commands lane has its own setting and is off when it was never saved. The other
            // lanes are shown unless their title is in the hidden list.
            f.IsVisible = f.Index == CommandsLane ? store.Settings.ArchiveCommandsLane ?? false : !hidden.Contains(f.Title);
            f.PropertyChanged += (_, _) => OnFiltersChanged();
        }
        UpdateLanes();
        Search = new(this);
        Export = new(this, dialogs);
        RefreshDays();
        RefreshStreams();
        ShowLastData();
    }

    /// <summary>No archive folder — the dialogs are disabled rather than failing later</summary>
    public bool HasArchive => root is not null;

    /// <summary>The open archive's folder — nested analysis dialogs read the same records</summary>
    internal string? Root => root;

    /// <summary>Tab bodies reuse the measurement graphs view model.</summary>
    public GraphsSectionViewModel Charts { get; }

    /// <summary>Time search results, merged with the table and the graphs.</summary>
    public ArchiveSearchViewModel Search { get; }

    /// <summary>Export presets, graph and table previews.</summary>
    public ArchiveExportViewModel Export { get; }

    /// <summary>Search results shown on their own timeline lane.</summary>
    internal void SetFound(IReadOnlyList<TimelineItem> items)
    {
        found = items;
        ApplyFilters();
    }

    /// <summary>Opens the chart at the last recorded moment, or at the current time when there is none.</summary>
    private void ShowLastData()
    {
        var last = root is null ? null : ArchiveSummaryReader.LastTime(root);
        // The last record time is shown in local time. An empty archive opens at the current time.
        Charts.ShowLast(last is { } value ? value.LocalDateTime : DateTime.Now);
    }

    /// <summary>Saved streams of the open archive, marked when the current object no longer has them</summary>
    private void RefreshStreams()
    {
        if (root is null)
        {
            Streams = [];
            return;
        }
        var days = ArchiveTrendReader.Days(root);
        if (days.Count == 0)
        {
            Streams = [];
            return;
        }
        // The range runs from midnight UTC of the last entry in the day list to the midnight after
        // the first entry.
        var first = new DateTimeOffset(days[^1].ToDateTime(TimeOnly.MinValue), TimeSpan.Zero);
        var last = new DateTimeOffset(days[0].ToDateTime(TimeOnly.MinValue), TimeSpan.Zero).AddDays(1);
        var current = CurrentStreams();
        Streams = ArchiveDetailReader.Streams(root, first, last)
            .Select(header =>
            {
                var group = header.Kind == ArchiveStreamKind.GroupDetail;
                // Matched ignoring case. A stream missing from the live devices and groups keeps
                // its title with a note.
                var title = current.Contains(header.StreamId)
                    ? header.Title
                    : header.Title + " — " + (group ? "нет в профиле групп" : "нет в составе");
                return new ArchiveStreamInfo(header.StreamId, title, group, header, ArchiveDetailReader.Parameters(header));
            })
            .ToArray();
    }

    /// <summary>Identifiers of the live devices and groups, to mark streams that are gone</summary>
    private HashSet<string> CurrentStreams() =>
        runtime.Devices.Select(device => ArchiveIds.Device(device.Device))
            .Concat(runtime.Groups.Groups.Select(group => ArchiveIds.Group(group.Id)))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Every saved stream, both roles: the devices this PC reads and the whole
    /// network, for PCs that only open the records. The parameters are the
    /// channels the stream file declares.
    /// </summary>
    internal static IReadOnlyList<GraphSourceItem> SourcesFrom(string directory) =>
        ArchiveSummaryReader.StreamHeaders(directory)
            .Select(header =>
            {
                var done = GraphChannelItem.Parameters(header.Parameters ?? []);
                var channels = header.Channels
                    .Select(channel =>
                    {
                        // The title is "Источник · Параметр[ (ед.)]" — in the stream's display order
                        var cut = channel.Title.LastIndexOf(" · ", StringComparison.Ordinal);
                        // With no separator the header is empty and the whole title is the label.
                        return (channel.Key, Header: cut >= 0 ? channel.Title[..cut] : string.Empty,
                            Label: cut >= 0 ? channel.Title[(cut + 3)..] : channel.Title, channel.Unit);
                    })
                    .ToArray();
                // A stream holds one meter — the type repeats on every channel, so
                // naming it again would say nothing
                var meters = channels.Where(channel => channel.Key.StartsWith("meter:", StringComparison.Ordinal))
                    .Select(channel => channel.Header).Distinct().Count() > 1;
                // Inputs: device-model names repeat across devices; "Вход N" is unique
                var inputs = channels.Where(channel => channel.Key.StartsWith("input:", StringComparison.Ordinal))
                    .Select(channel => channel.Header).Distinct().Count() > 1;
                // Meter and input channels get true only when their stream has more than one
                // distinct header of that kind. Every other channel gets false. The declared
                // parameters follow the channels.
                return new GraphSourceItem(header.StreamId, header.Title, header.Kind == ArchiveStreamKind.GroupSummary,
                    channels.Select(channel => new GraphChannelItem(
                            channel.Key, channel.Header, channel.Label, channel.Unit,
                            channel.Key.StartsWith("meter:", StringComparison.Ordinal) ? meters
                            : channel.Key.StartsWith("input:", StringComparison.Ordinal) ? inputs : false,
                            false))
                        .Concat(done).ToArray());
            })
            .ToArray();

    public void Tick(bool visible)
    {
        Charts.Tick(visible);
        Search.Tick();
        Export.Tick();
        // The tab followed a day while its sheet was away — catch up now
        if (daySyncPending)
        {
            daySyncPending = false;
            SyncDay();
        }
        // Nothing is read from the folder while the section is hidden or there is no archive.
        if (!visible || root is null)
        {
            return;
        }
        // The day list is a folder listing — keep it fresh at an interval, not each frame
        var now = DateTime.Now;
        if (now - lastDaysRefresh > TimeSpan.FromSeconds(30))
        {
            RefreshDays();
        }
        // Event queries are heavier than charts — a live range reloads at an interval that grows with its width
        var period = TimeSpan.FromTicks(Math.Clamp((Charts.ViewEnd - Charts.ViewStart).Ticks / 500, LiveReload.Ticks, TimeSpan.FromMinutes(10).Ticks));
        // Only a view that reaches to within 10 seconds of now counts as live. A view of the past
        // reloads only when it moves or the lanes change.
        if (!eventsDirty && Charts.ViewEnd >= now.AddSeconds(-10) && now - lastLoad > period)
        {
            eventsDirty = true;
        }
        // Only one load runs at a time. A dirty flag raised during a load stays set, so the next
        // tick after it finishes loads again.
        if (eventsDirty && loading is null)
        {
            LoadEvents();
        }
    }

    /// <summary>Highlights the clicked timeline mark or table row in the graphs.</summary>
    [RelayCommand]
    private void ShowItem(object? parameter)
    {
        var item = parameter switch
        {
            TimelineItem timelineItem => timelineItem,
            ArchiveEventRow row => row.Item,
            _ => null,
        };
        if (item is null)
        {
            return;
        }
        // A mark cut off at an edge of the range shows the minute next to its known end,
        // so the table click still leads to the chart
        var from = item.OpenStart ? item.Last.AddMinutes(-1) : item.Start;
        var to = item.OpenEnd ? item.Start.AddMinutes(1) : item.Last;
        Charts.ShowAround(from, to);
        Charts.CursorTime = item.Start;
    }

    /// <summary>"08:30", wall time of the open day, or a full date and time; takes the chart to the moment</summary>
    [RelayCommand]
    private void GoTo()
    {
        // A bare time goes to the selected day, or to the date of the view start when no day is
        // selected.
        var day = SelectedDay?.Day ?? DateOnly.FromDateTime(Charts.ViewStart);
        // A date without a time opens the whole day rather than a moment.
        if (TryParseDay(GoToText, out var date))
        {
            GoToError = string.Empty;
            Charts.ShowDay(date);
            return;
        }
        if (!TryParseMoment(GoToText, day, DateTime.Now, out var moment))
        {
            GoToError = "Время: «чч:мм», «дд.мм чч:мм» или «дд.мм.гггг чч:мм».";
            return;
        }
        GoToError = string.Empty;
        // The window keeps its width and is centred on the moment. A 2-hour window sent to 08:30
        // shows 07:30–09:30.
        var span = Charts.ViewEnd - Charts.ViewStart;
        // An empty or inverted view falls back to the chart's selected window width.
        if (span <= TimeSpan.Zero)
        {
            span = Charts.SelectedWindow.Span;
        }
        Charts.ShowRange(moment - span / 2, moment + span / 2);
        Charts.CursorTime = moment;
    }

    /// <summary>"08:30" in the given day, "14.5 08:30" in the current year or a full date/time; false when unreadable</summary>
    internal static bool TryParseMoment(string? text, DateOnly day, DateTime now, out DateTime moment)
    {
        moment = default;
        // Punctuation is typed as spaces; whatever is left must read as an instant
        var normal = string.Join(' ', (text ?? string.Empty).Replace(',', ' ').Split(' ', StringSplitOptions.RemoveEmptyEntries));
        if (normal.Length == 0)
        {
            return false;
        }
        var culture = CultureInfo.InvariantCulture;
        if (DateTime.TryParseExact(normal, TimeFormats, culture, DateTimeStyles.None, out var time))
        {
            // Only the time of day is taken. The date comes from `day`.
            moment = day.ToDateTime(TimeOnly.FromTimeSpan(time.TimeOfDay));
            return true;
        }
        if (DateTime.TryParseExact(normal, DayTimeFormats, culture, DateTimeStyles.None, out var dayTime))
        {
            // The year always comes from `now`, never from the parse.
            moment = new DateTime(now.Year, dayTime.Month, dayTime.Day, dayTime.Hour, dayTime.Minute, dayTime.Second);
            return true;
        }
        // A full date: explicit day.month fields, never the culture's own order
        return DateTime.TryParseExact(normal, DateTimeFormats, culture, DateTimeStyles.None, out moment);
    }

    /// <summary>"14.5.2026" or "14.5.26" — a whole day, not a moment</summary>
    internal static bool TryParseDay(string? text, out DateOnly day)
    {
        day = default;
        // Unlike TryParseMoment, commas are not turned into spaces here.
        var value = (text ?? string.Empty).Trim();
        if (!DateTime.TryParseExact(value, DateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
        {
            return false;
        }
        day = DateOnly.FromDateTime(date);
        return true;
    }

    [RelayCommand]
    private void Refresh()
    {
        RefreshDays();
        RefreshStreams();
        Charts.RefreshArchiveSources();
        Charts.Reload();
        eventsDirty = true;
    }

    public void Dispose()
    {
        // Stops a running read. Its continuation still clears the busy state.
        loading?.Cancel();
        Charts.Dispose();
        Search.Dispose();
    }

    private void LoadEvents()
    {
        // The flag is cleared before the read starts, so a range change during the read marks the
        // result stale instead of being lost.
        eventsDirty = false;
        lastLoad = DateTime.Now;
        var start = Charts.ViewStart;
        var end = Charts.ViewEnd;
        // A pair can start right before the visible range; the lane clips every mark
        var from = new DateTimeOffset(start - PairingLookBack);
        // One minute past the view end, so a record at the very edge is still read.
        var to = new DateTimeOffset(end.AddMinutes(1));
        var source = new CancellationTokenSource();
        loading = source;
        IsLoadingEvents = true;
        // Only reached from Tick, which returns earlier when there is no archive folder.
        var directory = root!;
        // Captured here on the UI thread, so the continuation sets the bound properties on that
        // thread.
        var scheduler = TaskScheduler.FromCurrentSynchronizationContext();
        Task.Run(() => Build(ArchiveEventReader.Read(directory, from, to, source.Token), from.LocalDateTime, to.LocalDateTime), source.Token)
            .ContinueWith(task =>
            {
                // The continuation runs whether the task succeeded, failed or was cancelled, so
                // the busy state always clears. Only a completed read replaces the records.
                loading = null;
                IsLoadingEvents = false;
                if (task.IsCompletedSuccessfully)
                {
                    loaded = task.Result;
                    ApplyFilters();
                }
                // Disposed only after `loading` is cleared, so Dispose never cancels a disposed
                // source.
                source.Dispose();
            }, CancellationToken.None, TaskContinuationOptions.None, scheduler);
    }

    /// <summary>The lane mapping used by both the chart and the table, toggles not applied</summary>
    internal static List<(ArchiveEventRecord Record, TimelineItem Item)> Build(IReadOnlyList<ArchiveEventRecord> events, DateTime from, DateTime to) =>
        ArchiveTimeline.Build(events, new DateTimeOffset(from), new DateTimeOffset(to))
            .Select(pair =>
            {
                var (record, mark) = pair;
                // Mark times are converted to local time, the time the chart and the table use.
                return (record, new TimelineItem(mark.Lane, mark.Start.LocalDateTime, mark.End?.LocalDateTime, mark.Text, mark.OpenStart, mark.OpenEnd));
            })
            .ToList();

    private void OnFiltersChanged()
    {
        // Lanes are saved by title. The commands lane is kept out of the hidden list because its
        // toggle is stored on its own.
        store.Settings.ArchiveHiddenLanes = LaneFilters.Where(f => !f.IsVisible && f.Index != CommandsLane).Select(f => f.Title).ToList();
        // Indexed by lane number, which equals the position in LaneFilters.
        store.Settings.ArchiveCommandsLane = LaneFilters[CommandsLane].IsVisible;
        UpdateLanes();
        ApplyFilters();
    }

    private IEnumerable<ArchiveLaneFilter> VisibleLanes() =>
        LaneFilters.Where(filter => filter.IsVisible && (filter.Index != FoundLane || found.Count > 0));

    private void UpdateLanes() =>
        Lanes = VisibleLanes().Select(filter => new TimelineLane(filter.LaneTitle, filter.Color)).ToArray();

    /// <summary>Rebuilds the timeline row and the event table from the records</summary>
    private void ApplyFilters()
    {
        UpdateLanes();
        var visible = VisibleLanes().Select(filter => filter.Index).ToList();
        // Items are filtered to the shown lanes, then renumbered by their place among them. With
        // only Аварии and Связь shown, lane 3 becomes row 1. `with` makes copies, so `loaded`
        // keeps the original lane numbers.
        TimelineItems = loaded.Select(pair => pair.Item)
            .Concat(found)
            .Where(item => visible.Contains(item.Lane))
            .Select(item => item with { Lane = visible.IndexOf(item.Lane) })
            .ToArray();
        var culture = CultureInfo.CurrentCulture;
        var viewStart = Charts.ViewStart;
        var viewEnd = Charts.ViewEnd;
        var sameDay = viewStart.Date == viewEnd.Date;
        var rows = new List<ArchiveEventRow>();
        var filter = EventsFilter.Trim();
        var total = 0;
        foreach (var (record, item) in loaded)
        {
            // The read includes a day of look-back, so the table keeps only marks that overlap the
            // visible range.
            if (!visible.Contains(item.Lane) || item.Last < viewStart || item.Start > viewEnd)
            {
                continue;
            }
            // Counted before the text filter, so the summary can give "N of total".
            total++;
            if (filter.Length > 0 && !item.Text.Contains(filter, StringComparison.CurrentCultureIgnoreCase)
                && !record.StreamTitle.Contains(filter, StringComparison.CurrentCultureIgnoreCase))
            {
                continue;
            }
            // LaneFilters is built in lane-index order, so the lane number is also its position.
            var lane = LaneFilters[item.Lane];
            // A mark cut off at the start is listed at the view start, not at a time outside the
            // range.
            var shown = item.OpenStart ? viewStart : item.Start;
            // The date is added only when the view spans more than one calendar day.
            var time = shown.ToString(sameDay ? "HH:mm:ss" : "dd.MM HH:mm:ss", culture);
            // The duration is added to cut-off marks and to condition marks.
            var noted = item.End is { } end && (item.OpenEnd || item.OpenStart || item.Lane == TriggersLane)
                ? item.Text + " (" + ArchiveSearch.Duration(end - item.Start) + ")"
                : item.Text;
            rows.Add(new(shown, time, lane.Title, lane.Brush, noted, item));
        }
        Events = rows;
        EventsSummary = filter.Length > 0
            ? rows.Count == 0
                ? $"По «{filter}» в видимом интервале ничего нет (событий в нём: {total})."
                : $"Найдено по «{filter}»: {rows.Count} из {total}."
            : rows.Count == 0
                ? "Событий в видимом интервале нет."
                : $"Событий в видимом интервале: {rows.Count}.";
    }

    partial void OnEventsFilterChanged(string value) => ApplyFilters();

    private void RefreshDays()
    {
        lastDaysRefresh = DateTime.Now;
        if (root is null)
        {
            return;
        }
        var culture = CultureInfo.CurrentCulture;
        var days = ArchiveTrendReader.LocalDays(ArchiveTrendReader.Days(root))
            .Select(day => new ArchiveDayOption(day,
                day.ToString("dd.MM.yyyy", culture) + (day == DateOnly.FromDateTime(DateTime.Today) ? "  (сегодня)" : string.Empty)))
            .ToList();
        var today = DateOnly.FromDateTime(DateTime.Today);
        // Today is always offered, even before any record exists for it.
        if (days.All(option => option.Day != today))
        {
            days.Insert(0, new(today, today.ToString("dd.MM.yyyy", culture) + "  (сегодня)"));
        }
        archiveDays = days;
        // rebuild forces Days to be replaced even when the period entry is unchanged.
        SyncDay(rebuild: true);
    }

    /// <summary>Fills the day combo from the visible range: the range first, then the rest of the folder</summary>
    private void SyncDay(bool rebuild = false)
    {
        if (root is null)
        {
            return;
        }
        // The tab was followed to its sheet — keep the mark through the switch, sync once back
        if (choosingDay)
        {
            daySyncPending = true;
            return;
        }
        var day = DateOnly.FromDateTime(Charts.ViewStart);
        // A period entry exists only for views wider than one day. Narrower views select a plain
        // day.
        var period = PeriodTitle(Charts.ViewStart, Charts.ViewEnd, DateTime.Today) is { } title
            ? new ArchiveDayOption(day, title, true) : null;
        var pinned = Days.Count > 0 && Days[0].IsPeriod ? Days[0] : null;
        var selected = period ?? archiveDays.FirstOrDefault(option => option.Day == day);
        // When nothing changed, Days is not replaced, so the combo is not reset on every chart
        // move.
        if (!rebuild && pinned == period && SelectedDay == selected)
        {
            return;
        }
        // While set, OnSelectedDayChanged ignores the change. Otherwise this programmatic
        // selection would call ShowDay and move the chart.
        settingDay = true;
        try
        {
            if (rebuild || pinned != period)
            {
                // The period entry always goes first, ahead of the folder's days.
                Days = period is null ? archiveDays : [period, .. archiveDays];
            }
            SelectedDay = selected;
        }
        finally
        {
            settingDay = false;
        }
    }
    /// <summary>Tab title for the visible range — "dd.MM" for a range inside one year, with the year when it is elsewhere; figures only, whatever the culture</summary>
    internal static string? PeriodTitle(DateTime start, DateTime end, DateTime today)
    {
        // One day or less gets no period title.
        if (end - start <= TimeSpan.FromDays(1))
        {
            return null;
        }
        const string dot = ".";
        var invariant = CultureInfo.InvariantCulture;
        var first = DateOnly.FromDateTime(start);
        // One tick before the end, so a range ending exactly at midnight does not name the next
        // day. 10.05 00:00 to 12.05 00:00 gives "10.05–11.05".
        var last = DateOnly.FromDateTime(end.AddTicks(-1));
        if (first.Year != last.Year)
        {
            return first.ToString("dd" + dot + "MM" + dot + "yyyy", invariant) + "–" + last.ToString("dd" + dot + "MM" + dot + "yyyy", invariant);
        }
        var title = first.ToString("dd" + dot + "MM", invariant) + "–" + last.ToString("dd" + dot + "MM", invariant);
        // The year is added only when it is not the current year.
        return last.Year == today.Year ? title : $"{title}{dot}{last.Year}";
    }

    /// <summary>Switching the tab opens the day the range is settled on</summary>
    partial void OnSelectedDayChanged(ArchiveDayOption? value)
    {
        // Picking the period entry leaves the chart as it is.
        if (settingDay || value is null || value.IsPeriod)
        {
            return;
        }
        // ShowDay moves the view, and that raises SyncDay. The flag defers that sync to the next
        // Tick.
        choosingDay = true;
        try
        {
            Charts.ShowDay(value.Day);
        }
        finally
        {
            choosingDay = false;
        }
    }

    /// <summary>
    /// Wall time in the open day for the go-to box — run through `DateTime.TryParseExact`
    /// so the order of the fields never depends on the culture.
    /// </summary>
    private static readonly string[] TimeFormats = ["H:mm", "H:mm:ss"];

    /// <summary>Day and time in the current year</summary>
    private static readonly string[] DayTimeFormats = ["d.M H:mm", "d.M H:mm:ss"];

    /// <summary>Explicit field order — day . month . year, with or without seconds</summary>
    private static readonly string[] DateTimeFormats = ["d.M.yyyy H:mm", "d.M.yyyy H:mm:ss", "d.M.yy H:mm", "d.M.yy H:mm:ss"];

    private static readonly string[] DateFormats = ["d.M.yyyy", "d.M.yy"];
}
