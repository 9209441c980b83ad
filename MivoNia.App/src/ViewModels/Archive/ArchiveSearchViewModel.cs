/*
 * Runs an archive search in one of two modes: measurement mode checks a chart source's trend
 * channels against a threshold condition, and parameter mode checks one recorded parameter of an
 * archive stream. Run checks the time range, then gets a work delegate from
 * PrepareMeasurementSearch or PrepareParameterSearch, which return null after showing a warning
 * when input is bad. The work runs on the thread pool, and its continuation runs on the captured
 * synchronization context to fill Results and hand them to the owner through SetFound. The scan
 * reports progress through the shared progressTicks field, and Tick reads it for the status text.
 * Constructor subscriptions to the owner keep the selected source and stream valid when the
 * owner's lists change.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MivoNia.App.Services;
using MivoNia.App.ViewModels.Common;
using MivoNia.App.ViewModels.Graphs;
using MivoNia.App.ViewModels.Settings;
using MivoNia.Core;
using MivoNia.Core.Archive;
using MivoNia.Core.Codes;
using MivoNia.Core.Model;
using MivoNia.Core.Site;
using MivoNia.Presentation;
using MivoNia.Presentation.Archive;
using MivoNia.Wpf.Controls;

namespace MivoNia.App.ViewModels.Archive;

/// <summary>Поиск по архиву: производная величина или параметр системы, режим, длительность.</summary>
public sealed partial class ArchiveSearchViewModel : ObservableObject, IDisposable
{
    /// <summary>Что искать: измерения (производные величины) или параметры системы.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsMeasurementMode), nameof(ShowsDuration))] private bool isParameterMode;

    /// <summary>Показывать производные величины вместо параметров системы.</summary>
    public bool IsMeasurementMode { get => !IsParameterMode; set => IsParameterMode = !value; }

    /// <summary>Источники параметров — те же потоки архива, что и для графиков.</summary>
    public IReadOnlyList<ArchiveStreamInfo> ParameterSources => owner.Streams;

    /// <summary>Источник, по которому искать.</summary>
    [ObservableProperty] private ArchiveStreamInfo? parameterSource;

    /// <summary>Текст фильтра параметров.</summary>
    [ObservableProperty] private string parameterFilter = string.Empty;

    /// <summary>Параметры выбранного источника, прошедшие фильтр.</summary>
    [ObservableProperty] private IReadOnlyList<ArchiveParameter> parameters = Array.Empty<ArchiveParameter>();

    /// <summary>Выбранный параметр.</summary>
    [ObservableProperty] private ArchiveParameter? parameter;

    /// <summary>Условие параметра.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(NeedsValue), nameof(NeedsHigh), nameof(NeedsBit), nameof(NeedsDuration), nameof(ShowsDuration))]
    private RecordMatchOption match = Matches[0];

    /// <summary>Сравниваемое значение параметра.</summary>
    [ObservableProperty] private string parameterValue = string.Empty;

    /// <summary>Верхняя граница диапазона параметра.</summary>
    [ObservableProperty] private string parameterHigh = string.Empty;

    /// <summary>Номер бита слова аварий.</summary>
    [ObservableProperty] private string parameterBit = "0";

    /// <summary>Нужно ли сравниваемое значение параметра.</summary>
    public bool NeedsValue => Match.Value is RecordMatch.Below or RecordMatch.Above or RecordMatch.Outside or RecordMatch.Equal or RecordMatch.NotEqual;

    /// <summary>Нужна ли верхняя граница диапазона.</summary>
    public bool NeedsHigh => Match.Value is RecordMatch.Outside;

    /// <summary>Нужен ли номер бита.</summary>
    public bool NeedsBit => Match.Value is RecordMatch.BitSet or RecordMatch.BitClear;

    /// <summary>Длительность имеет смысл для всех условий, кроме изменения.</summary>
    public bool NeedsDuration => Match.Value is not RecordMatch.Changed;

    /// <summary>Длительность настраивается в обоих режимах: и в цепочке фильтров, и для параметров.</summary>
    public bool ShowsDuration => !IsParameterMode || NeedsDuration;

    /// <summary>Список потоков архива изменился.</summary>
    private void OnStreamsChanged()
    {
        // Keeps the selected stream if one with the same StreamId is still listed, otherwise takes
        // the first stream, or null when there are none. A newly assigned instance rebuilds the
        // parameter list through OnParameterSourceChanged.
        OnPropertyChanged(nameof(ParameterSources));
        ParameterSource = ParameterSources.FirstOrDefault(stream => stream.StreamId == ParameterSource?.StreamId) ?? ParameterSources.FirstOrDefault();
    }

    /// <summary>Обновляет список параметров по текущему источнику и фильтру.</summary>
    private void FilterParameters()
    {
        // The filter text is trimmed, so text of only spaces counts as empty and keeps every
        // parameter.
        string text = ParameterFilter.Trim();
        IReadOnlyList<ArchiveParameter> items = ParameterSource?.Parameters ?? Array.Empty<ArchiveParameter>();
        // Text that parses as an alarm display code selects the alarm word directly. For example,
        // word 3 and bit 5 look for the key "alarms/3", pick it, and set the bit field to "5".
        if (AlarmBlockModel.TryParseDisplayCode(text, out int word, out int bit))
        {
            ArchiveParameter? exact = items.FirstOrDefault(item => item.Key == $"alarms/{word}");
            if (exact is not null)
            {
                Parameters = new[] { exact };
                Parameter = exact;
                // Match is set after Parameter, so BitSet wins over whatever OnParameterChanged
                // chose for the new parameter.
                Match = Matches.First(option => option.Value is RecordMatch.BitSet);
                ParameterBit = bit.ToString(System.Globalization.CultureInfo.InvariantCulture);
                return;
            }
        }

        // Matching is a case-insensitive substring test on address, caption and group joined by
        // spaces, so a query can run across the boundary between address and caption.
        IReadOnlyList<ArchiveParameter> filtered = text.Length == 0
            ? items
            : items.Where(item => $"{item.Address} {item.Caption} {item.Group}".Contains(text, StringComparison.CurrentCultureIgnoreCase)).ToArray();
        Parameters = filtered;
        // Keeps the current selection while it survives the filter. Otherwise it takes the first
        // match, or null when nothing matches.
        if (Parameter is null || !filtered.Contains(Parameter))
            Parameter = filtered.FirstOrDefault();
    }

    /// <summary>Поиск по записанному параметру системы.</summary>
    private Func<System.Threading.CancellationToken, (List<ArchiveSearchResult>, bool)>? PrepareParameterSearch(string root, DateTime from, DateTime to)
    {
        // Each failed check shows a warning and returns null, and Run then stops before it clears
        // the previous results.
        if (ParameterSource is not { } source || Parameter is not { } target) { Message.Show("Выберите источник и параметр.", Tone.Warning); return null; }
        double low = 0, high = 0;
        int bit = 0;
        // Bounds that the condition does not use stay at 0, and the scan receives them anyway.
        if (NeedsValue && !Fmt.TryParseNumber(ParameterValue, out low)) { Message.Show("Значение — число.", Tone.Warning); return null; }
        // The upper bound must be strictly greater: value 10 with upper bound 10 is rejected, and
        // upper bound 10.5 is accepted.
        if (NeedsHigh && (!Fmt.TryParseNumber(ParameterHigh, out high) || high <= low)) { Message.Show("Верхняя граница — число больше нижней.", Tone.Warning); return null; }
        // The bit number is parsed with the current culture's integer rules and must fall in 0 to
        // 31.
        if (NeedsBit && (!int.TryParse(ParameterBit, out bit) || bit < 0 || bit > 31)) { Message.Show("Номер бита — от 0 до 31.", Tone.Warning); return null; }
        // MinDuration is shared with measurement mode and is parsed even for the Changed
        // condition, whose duration field is hidden. An invalid leftover value therefore still
        // blocks the search.
        if (!Fmt.TryParseNumber(MinDuration, out double seconds) || seconds < 0) { Message.Show("Длительность — число секунд.", Tone.Warning); return null; }
        // The condition and the bounds are copied into locals, so edits on screen while the scan
        // runs on a worker thread do not change it.
        RecordMatch condition = Match.Value;
        TimeSpan minimum = TimeSpan.FromSeconds(seconds);
        return token => ArchiveSearch.ScanParameter(root, source.StreamId, target, condition, low, high, bit, minimum, from, to, token, Progress);
    }

    /// <summary>Условия поиска по записанным уставкам и параметрам.</summary>
    public static IReadOnlyList<RecordMatchOption> Matches { get; } =
    [
        new(RecordMatch.Below, "меньше"),
        new(RecordMatch.Above, "больше"),
        new(RecordMatch.Outside, "вне диапазона"),
        new(RecordMatch.Equal, "равно"),
        new(RecordMatch.NotEqual, "не равно"),
        new(RecordMatch.Changed, "изменилось"),
        new(RecordMatch.BitSet, "бит = 1"),
        new(RecordMatch.BitClear, "бит = 0"),
    ];

    /// <summary>Найденные интервалы — их рисуют своей полосой на ленте графиков.</summary>
    public ObservableCollection<ArchiveSearchResult> Results { get; } = new();

    /// <summary>Подсказки поиска — временные.</summary>
    public StatusMessage Message { get; } = new();

    /// <summary>Владелец — раздел архива с графиками.</summary>
    private readonly ArchiveSectionViewModel owner;

    /// <summary>Идёт ли поиск.</summary>
    [ObservableProperty] private bool isRunning;

    /// <summary>Отменяет текущий поиск.</summary>
    private System.Threading.CancellationTokenSource? running;

    /// <summary>Дата последнего просмотренного бакета — отсчёт прогресса.</summary>
    private long progressTicks;

    /// <summary>Сущности для поиска — те же, что для графиков.</summary>
    public IReadOnlyList<GraphSourceItem> Sources => owner.Charts.Sources;

    /// <summary>Величина цепочки фильтров.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsThreePhase), nameof(Unit))]
    private TriggerOption<TriggerQuantity> quantity = TriggerRowViewModel.Quantities.First(item => item.Value == TriggerQuantity.P);

    /// <summary>Варианты частей выбранной сущности.</summary>
    [ObservableProperty] private IReadOnlyList<SearchPartOption> parts = Array.Empty<SearchPartOption>();

    /// <summary>Часть сущности, по которой идёт поиск.</summary>
    [ObservableProperty] private SearchPartOption? part;

    /// <summary>Есть ли выбор частей у выбранной сущности.</summary>
    public bool HasParts => Parts.Count > 1;

    /// <summary>Режим фаз трёхфазной величины.</summary>
    [ObservableProperty] private TriggerOption<TriggerPhases> phases = TriggerRowViewModel.PhaseModes[0];

    /// <summary>Построена ли величина из трёх фаз.</summary>
    public bool IsThreePhase => TriggerMath.IsThreePhase(Quantity.Value);

    /// <summary>Условие.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsRange))]
    private TriggerOption<TriggerCondition> condition = TriggerRowViewModel.Conditions[0];

    /// <summary>Диапазонное условие — нужна верхняя граница.</summary>
    public bool IsRange => Condition.Value == TriggerCondition.Outside;

    /// <summary>Порог.</summary>
    [ObservableProperty] private string threshold = "380";

    /// <summary>Верхняя граница диапазонного условия.</summary>
    [ObservableProperty] private string high = "420";

    /// <summary>Единица порога — выводится из выбранной величины.</summary>
    public string Unit => TriggerMath.Unit(Quantity.Value);

    /// <summary>Сколько должно держаться условие, чтобы оно считалось найденным.</summary>
    [ObservableProperty] private string minDuration = "1";

    /// <summary>Начало интервала поиска.</summary>
    [ObservableProperty] private string fromText = string.Empty;

    /// <summary>Конец интервала поиска.</summary>
    [ObservableProperty] private string toText = string.Empty;

    /// <summary>Состояние поиска.</summary>
    [ObservableProperty] private string status = string.Empty;

    /// <summary>Создаёт ViewModel.</summary>
    public ArchiveSearchViewModel(ArchiveSectionViewModel owner)
    {
        this.owner = owner;
        DateTime today = DateTime.Today;
        // The default range spans seven whole days including today: on day 10 it runs from day 4
        // 00:00 to day 11 00:00.
        FromText = ArchiveTime.Format(today.AddDays(-6));
        ToText = ArchiveTime.Format(today.AddDays(1));
        // The backing field is assigned directly, so the generated change handler does not run,
        // and OnSourceChanged is called by hand to build Parts.
        source = owner.Charts.Sources.FirstOrDefault();
        OnSourceChanged(source);

        // When the chart sources list is replaced, the selection is kept by StreamId or falls back
        // to the first source. Assigning Source rebuilds Parts.
        owner.Charts.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName != nameof(GraphsSectionViewModel.Sources)) return;
            OnPropertyChanged(nameof(Sources));
            Source = Sources.FirstOrDefault(item => item.StreamId == Source?.StreamId) ?? Sources.FirstOrDefault();
        };
        // Only the Streams property of the owner matters here; other property changes are ignored.
        owner.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(ArchiveSectionViewModel.Streams)) OnStreamsChanged(); };
    }

    /// <summary>Сущность, по которой ищем.</summary>
    [ObservableProperty] private GraphSourceItem? source;

    /// <summary>Тик таймера — истекающие сообщения и прогресс поиска.</summary>
    public void Tick()
    {
        // Tick is also the only place where search messages expire, so it runs whether or not a
        // search is active.
        Message.Expire();
        if (!IsRunning) return;
        // The 64-bit progress value is read atomically because the worker thread writes it through
        // Progress.
        long ticks = System.Threading.Interlocked.Read(ref progressTicks);
        // Zero means the scan has reported no bucket since Run reset the counter, so the plain
        // "Поиск…" status stays.
        if (ticks > 0) Status = "Поиск… " + new DateTime(ticks).ToString("dd.MM.yyyy HH:mm", System.Globalization.CultureInfo.CurrentCulture);
    }

    /// <summary>Интервал поиска — интервал видимой части графиков.</summary>
    [RelayCommand]
    private void UseVisible()
    {
        FromText = ArchiveTime.Format(owner.Charts.ViewStart);
        ToText = ArchiveTime.Format(owner.Charts.ViewEnd.AddMinutes(1));
    }

    /// <summary>Последние несколько суток.</summary>
    [RelayCommand]
    private void UseDays(string? days)
    {
        // A non-numeric argument is ignored. A count of 1 gives today 00:00 to tomorrow 00:00, and
        // 7 gives the same range as the constructor default.
        if (!int.TryParse(days, out int count)) return;
        FromText = ArchiveTime.Format(DateTime.Today.AddDays(1 - count));
        ToText = ArchiveTime.Format(DateTime.Today.AddDays(1));
    }

    /// <summary>Запускает поиск.</summary>
    [RelayCommand]
    private void Run()
    {
        // A second Run while a search is active does nothing, and nothing runs without an archive
        // root.
        if (IsRunning || owner.Root is not { } root) return;
        Status = string.Empty;
        if (!ArchiveTime.TryRange(FromText, ToText, out DateTime from, out DateTime to, out string error))
        {
            Message.Show(error, Tone.Warning);
            return;
        }
        // Only the preparer for the current mode runs, so only that mode's input is checked.
        Func<System.Threading.CancellationToken, (List<ArchiveSearchResult> Results, bool Truncated)>? work = IsParameterMode
            ? PrepareParameterSearch(root, from, to)
            : PrepareMeasurementSearch(root, from, to);
        if (work is null) return;
        // Old results, messages and progress are cleared only after the input has been accepted.
        Results.Clear();
        Message.Clear();
        IsRunning = true;
        Status = "Поиск…";
        // The progress counter is reset, so Tick does not show the last time from the previous
        // search.
        System.Threading.Interlocked.Exchange(ref progressTicks, 0);
        var cancellation = new System.Threading.CancellationTokenSource();
        running = cancellation;
        // The scheduler is captured on the calling thread, so the continuation updates Results and
        // the bound properties on that thread.
        var scheduler = System.Threading.Tasks.TaskScheduler.FromCurrentSynchronizationContext();
        // The token also goes to Task.Run: if Cancel runs before the work starts, the task ends
        // canceled without calling the work.
        _ = System.Threading.Tasks.Task.Run(() => work(cancellation.Token), cancellation.Token).ContinueWith(task =>
        {
            // running is cleared before the source is disposed, so a later Cancel or Dispose does
            // not reach a disposed source.
            running = null;
            IsRunning = false;
            cancellation.Dispose();
            // A canceled task reports that it was stopped and publishes nothing, even partial
            // results.
            if (task.IsCanceled) { Status = "Поиск остановлен."; return; }
            // The innermost exception's message is shown, not the AggregateException wrapper text.
            if (task.Exception is { } failure) { Status = string.Empty; Message.Show("Поиск не выполнен: " + failure.GetBaseException().Message, Tone.Danger); return; }
            (List<ArchiveSearchResult> found, bool truncated) = task.Result;
            foreach (ArchiveSearchResult result in found) Results.Add(result);
            // The 2000 in the message is only text; the truncated flag returned by the scan
            // decides which message appears.
            Status = found.Count == 0 ? "Ничего не найдено."
                : truncated ? "Найдено больше 2000: показаны первые 2000."
                : $"Найдено: {found.Count}.";
            // Results go to the owner only after the collection has been filled.
            PublishFound();
        }, System.Threading.CancellationToken.None, System.Threading.Tasks.TaskContinuationOptions.None, scheduler);
    }

    /// <summary>Прогресс поиска — последний просмотренный бакет.</summary>
    private void Progress(DateTime time) => System.Threading.Interlocked.Exchange(ref progressTicks, time.Ticks);

    /// <summary>Поиск производной величины по тренду.</summary>
    private Func<System.Threading.CancellationToken, (List<ArchiveSearchResult>, bool)>? PrepareMeasurementSearch(string root, DateTime from, DateTime to)
    {
        // Without a source or a part, no channel keys can be built, so the search is refused.
        if (Source is null || Part is null) { Message.Show("Выберите источник.", Tone.Warning); return null; }
        // High is checked only for the range condition. For other conditions a bad upper-bound
        // field does not block the search.
        if (!Fmt.TryParseNumber(Threshold, out double threshold) || IsRange && !Fmt.TryParseNumber(High, out _)) { Message.Show("Порог — число.", Tone.Warning); return null; }
        // The result is ignored on purpose: high is used only when IsRange, and then the previous
        // line has already checked that it parses.
        Fmt.TryParseNumber(High, out double high);
        if (IsRange && high <= threshold) { Message.Show("Верхняя граница должна быть больше нижней.", Tone.Warning); return null; }
        if (!Fmt.TryParseNumber(MinDuration, out double seconds) || seconds < 0) { Message.Show("Длительность — число секунд.", Tone.Warning); return null; }
        string[] keys = Keys(Part!.Prefix);
        string stream = Source.StreamId;
        // Non-range conditions pass the threshold as both bounds. Phase mode is sent only for
        // three-phase quantities; any other quantity gets TriggerPhases.All.
        var criteria = (Condition.Value, IsThreePhase ? Phases.Value : TriggerPhases.All, threshold, IsRange ? high : threshold, TimeSpan.FromSeconds(seconds));
        string unit = Unit;
        // Keys, stream, criteria and unit are all read before the delegate is built, so the worker
        // thread reads no view-model state.
        return token => ArchiveSearch.Scan(root, stream, keys, from, to, criteria, unit, token, Progress);
    }

    /// <summary>Останавливает поиск.</summary>
    [RelayCommand]
    private void Cancel() => running?.Cancel();

    /// <summary>Перейти к найденному интервалу: показать графики на его моменте.</summary>
    [RelayCommand]
    private void Show(ArchiveSearchResult? result)
    {
        // In measurement mode the searched channels are added to the charts first, so the interval
        // opens with the data that matched. Parameter mode only moves the time window.
        if (result is null) return;
        if (!IsParameterMode && Source is not null && Part is not null) owner.Charts.EnsureShown(Source, Keys(Part.Prefix));
        owner.Charts.ShowAround(result.Start, result.End);
        // The cursor is placed at the interval start, even when the interval has an end.
        owner.Charts.CursorTime = result.Start;
    }

    /// <summary>Останавливает поиск при закрытии вкладки.</summary>
    public void Dispose() => running?.Cancel();

    /// <summary>Ключи каналов: усреднённый тренд или по каналу на каждую фазу.</summary>
    private string[] Keys(string prefix)
    {
        // Averaged or single-phase quantities give one key, prefix + ":" + the average trend key.
        // Per-phase mode gives one key per phase quantity with the same prefix.
        if (!IsThreePhase || Phases.Value == TriggerPhases.Average) return new[] { prefix + ":" + TriggerMath.AverageTrendKey(Quantity.Value) };
        return TriggerMath.Quantities(Quantity.Value).Select(item => prefix + ":" + StateTexts.ToKey(item)).ToArray();
    }

    /// <summary>Источник параметров изменился — состав параметров тоже.</summary>
    partial void OnParameterSourceChanged(ArchiveStreamInfo? value) => FilterParameters();

    /// <summary>Фильтр изменился — состав параметров тоже.</summary>
    partial void OnParameterFilterChanged(string value) => FilterParameters();

    /// <summary>Выбран параметр — подстраиваем то, что его касается.</summary>
    partial void OnParameterChanged(ArchiveParameter? value)
    {
        // A cleared selection keeps the current condition.
        if (value is null) return;
        // A bit-word parameter switches to BitSet unless a bit condition is already chosen. A code
        // parameter cannot use Below or Above, so it falls back to Equal. Other conditions are
        // kept.
        if (value.IsBits && !NeedsBit) Match = Matches.First(option => option.Value is RecordMatch.BitSet);
        else if (value.IsCode && Match.Value is RecordMatch.Below or RecordMatch.Above)
            Match = Matches.First(option => option.Value is RecordMatch.Equal);
    }

    /// <summary>Источник изменился — варианты частей следуют за ним.</summary>
    partial void OnSourceChanged(GraphSourceItem? value)
    {
        // Parts come from channels whose key ends in ":p", and the last two characters are cut off
        // to form the prefix. For example, "abc:p" becomes "abc", and Keys later adds ":" and a
        // trend key to it.
        Parts = value is null ? Array.Empty<SearchPartOption>()
            : value.Channels.Where(channel => channel.Key.EndsWith(":p", StringComparison.Ordinal))
                .Select(channel => { string key = channel.Key; return new SearchPartOption(key[..^2], channel.Part); }).ToArray();
        // The part resets to the first option whenever the source changes, and to null when the
        // source has no such channels.
        Part = Parts.FirstOrDefault();
    }

    /// <summary>Список частей обновился — надо перерисовать вид переключателя частей.</summary>
    partial void OnPartsChanged(IReadOnlyList<SearchPartOption> value) => OnPropertyChanged(nameof(HasParts));

    /// <summary>Показать найденное во всех областях графиков.</summary>
    private void PublishFound()
    {
        // The caption is built from the fields as they are now, not from the values used when the
        // search ran.
        string caption = IsParameterMode ? Parameter?.Caption ?? string.Empty
            : $"{TriggerMath.Caption(Quantity.Value)} {Condition.Title} {Threshold}";
        // Intervals with an end at or before the start are passed without an end, as single
        // moments.
        owner.SetFound(Results.Select(result => new TimelineItem(5, result.Start,
            result.End <= result.Start ? null : result.End, caption + ": " + result.ValueText)).ToArray());
    }
}
