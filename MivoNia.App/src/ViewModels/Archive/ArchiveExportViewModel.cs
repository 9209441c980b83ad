/*
 * Drives the archive export panel: it keeps the time range, step and mode, mirrors the owner's
 * archive streams as a checkable source tree, and starts one of four exports — customer, chart
 * values, raw records or events. Each Export command validates the range and row count, asks for a
 * target through the dialog service and hands off to an internal method ending in To, which passes
 * a background job to Start. Start runs the job off the UI thread and shows its outcome back on
 * the UI thread. The job reports progress through progressTicks, which Tick reads once a second.
 * Only one export runs at a time: every entry point returns while IsRunning is set.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MivoNia.App.Services;
using MivoNia.App.ViewModels.Common;
using MivoNia.App.ViewModels.Graphs;
using MivoNia.Core;
using MivoNia.Core.Archive;
using MivoNia.Core.Codes;
using MivoNia.Presentation;
using MivoNia.Presentation.Archive;

namespace MivoNia.App.ViewModels.Archive;

/// <summary>
/// Выгрузка архива в CSV для анализа в табличном процессоре. Режимы: для заказчика (строка на шаг по
/// времени со средними по группам архива), величины с графиков (статистика за шаг) и записи отмеченных
/// параметров «как есть» — по файлу на источник. Отдельно выгружаются события архива.
/// </summary>
public sealed partial class ArchiveExportViewModel : ObservableObject
{
    /// <summary>
    /// Row ceiling for one CSV file. Both value exports refuse a range whose row count exceeds it
    /// before anything is written; the raw export only notes it in its result text.
    /// </summary>
    private const long MaxRows = 1_000_000;

    /// <summary>
    /// Quantities of the customer export in column order, each with the decimal places passed to
    /// the writer. A quantity becomes a column for a group only when that group's archive records
    /// it.
    /// </summary>
    private static readonly (string Key, string Title, int Decimals)[] CustomerQuantities =
    [
        ("measure:p", "P, кВт", 1),
        ("measure:q", "Q, квар", 1),
        ("measure:s", "S, кВА", 1),
        ("measure:uLine", "U линейное, В", 1),
        ("measure:i", "I, А", 1),
        ("measure:uDc", "U, В", 1),
        ("measure:iDc", "I, А", 1),
        ("measure:f", "f, Гц", 2),
        ("measure:pf", "cos φ", 3),
    ];

    /// <summary>
    /// Quantities whose presence is checked under a different archive key: the value is the key of
    /// the first phase, looked up among the group's parameters.
    /// </summary>
    private static readonly Dictionary<string, string> CustomerPhaseAverages = new(StringComparer.Ordinal)
    {
        ["measure:uLine"] = "measure:uAB",
        ["measure:i"] = "measure:iA",
    };

    private readonly ArchiveSectionViewModel owner;
    private readonly DialogService dialogs;

    /// <summary>
    /// Source of the current export's token: set by Start, cleared by its continuation, and used by
    /// Cancel.
    /// </summary>
    private CancellationTokenSource? running;
    /// <summary>
    /// Archive time last reached by the writer, stored as DateTime ticks; 0 means nothing reported
    /// yet. The worker thread writes it and Tick reads it, so both sides go through Interlocked.
    /// </summary>
    private long progressTicks;

    [ObservableProperty] private string fromText;
    [ObservableProperty] private string toText;
    [ObservableProperty] private ExportStepOption step;
    [ObservableProperty] private bool isRunning;
    [ObservableProperty] private string status = string.Empty;
    [ObservableProperty] private string seriesText = string.Empty;
    /// <summary>
    /// Changing Mode also refreshes the three boolean mode properties below, which are views over
    /// this one value.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsCustomerMode), nameof(IsStatisticsMode), nameof(IsRawMode))] private ExportMode mode;
    [ObservableProperty] private string filter = string.Empty;
    [ObservableProperty] private IReadOnlyList<ExportSourceItem> sources = [];
    /// <summary>
    /// File path after a single-file export, or folder after a raw export; set only when an export
    /// succeeds.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasLast), nameof(LastIsFile))] private string? lastTarget;

    public StatusMessage Message { get; } = new();

    public bool HasLast => LastTarget is not null;

    /// <summary>
    /// Checked against the disk on each read, so it turns false once the file is gone.
    /// </summary>
    public bool LastIsFile => LastTarget is string path && File.Exists(path);

    public bool IsCustomerMode
    {
        get => Mode == ExportMode.Customer;
        // Setting false is ignored: unchecking one option never clears Mode; the newly chosen
        // option sets it.
        set
        {
            if (value)
            {
                Mode = ExportMode.Customer;
            }
        }
    }

    public bool IsStatisticsMode
    {
        get => Mode == ExportMode.Statistics;
        set
        {
            if (value)
            {
                Mode = ExportMode.Statistics;
            }
        }
    }

    public bool IsRawMode
    {
        get => Mode == ExportMode.Raw;
        set
        {
            if (value)
            {
                Mode = ExportMode.Raw;
            }
        }
    }

    public ArchiveExportViewModel(ArchiveSectionViewModel owner, DialogService dialogs)
    {
        this.owner = owner;
        this.dialogs = dialogs;
        // Every change of the owner's Streams rebuilds the source tree, keeping the current marks.
        owner.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(ArchiveSectionViewModel.Streams))
            {
                RebuildSources();
            }
        };
        Steps =
        [
            new ExportStepOption("1 с", TimeSpan.FromSeconds(1)),
            new ExportStepOption("10 с", TimeSpan.FromSeconds(10)),
            new ExportStepOption("1 мин", TimeSpan.FromMinutes(1)),
            new ExportStepOption("10 мин", TimeSpan.FromMinutes(10)),
            new ExportStepOption("1 ч", TimeSpan.FromHours(1)),
        ];
        // The default step is one minute, which customer mode also allows.
        step = Steps.First(option => option.Step == TimeSpan.FromMinutes(1));
        // The default range is today from midnight to the next midnight.
        fromText = ArchiveTime.Format(DateTime.Today);
        toText = ArchiveTime.Format(DateTime.Today.AddDays(1));
    }

    public IReadOnlyList<ExportStepOption> Steps { get; }

    /// <summary>Для выгрузки для заказчика секундный шаг не нужен: секунды там не видны.</summary>
    public IReadOnlyList<ExportStepOption> CustomerSteps =>
        [.. Steps.Where(option => option.Step >= TimeSpan.FromMinutes(1))];

    partial void OnModeChanged(ExportMode value)
    {
        // On entering customer mode, a step shorter than a minute is replaced by the first
        // customer step, 1 min; a step of 1 min or more is kept.
        if (value == ExportMode.Customer && Step.Step < TimeSpan.FromMinutes(1))
        {
            Step = CustomerSteps[0];
        }
    }

    partial void OnFilterChanged(string value) => ApplyFilter();

    /// <summary>Раз в секунду время выгрузки, чтобы строка состояния шла живая, а не замерла на старте.</summary>
    public void Tick()
    {
        // The message is expired here as well, so this once-a-second call is what makes a shown
        // StatusMessage lapse.
        Message.Expire();
        // Parameter series are counted apart because value export skips them; only the raw export
        // writes them.
        int series = owner.Charts.AllSeries.Count(series => !series.IsParameter);
        int parameters = owner.Charts.AllSeries.Count(series => series.IsParameter);
        SeriesText = (series == 0
            ? "На графиках нет величин — добавьте их кнопкой «+ Величина»."
            : $"Величины с графиков: {series}.")
            + (parameters > 0 ? " Параметры (у них нет статистики) выгружаются записями «как есть»." : string.Empty);
        if (IsRunning)
        {
            // The value stays 0 until the writer first reports, so the plain status set by Start
            // stays until then.
            long ticks = Interlocked.Read(ref progressTicks);
            if (ticks > 0)
            {
                Status = "Выгрузка… " + new DateTime(ticks).ToString("dd.MM.yyyy HH:mm");
            }
        }
    }

    [RelayCommand]
    private void UseVisible()
    {
        FromText = ArchiveTime.Format(owner.Charts.ViewStart);
        // The range ends one minute past the visible end: a view ending at 12:30 gives a range
        // ending at 12:31.
        ToText = ArchiveTime.Format(owner.Charts.ViewEnd.AddMinutes(1));
    }

    [RelayCommand]
    private void DayShift()
    {
        DateTime day = ShiftDay();
        // The day shift runs from 08:00 to 20:00 of the chosen day.
        FromText = ArchiveTime.Format(day.AddHours(8));
        ToText = ArchiveTime.Format(day.AddHours(20));
    }

    [RelayCommand]
    private void NightShift()
    {
        DateTime day = ShiftDay();
        FromText = ArchiveTime.Format(day.AddHours(20));
        // The night shift runs from 20:00 to 08:00 of the next day.
        ToText = ArchiveTime.Format(day.AddDays(1).AddHours(8));
    }

    /// <summary>
    /// Midnight of the day picked in the section, or of today when none is picked.
    /// </summary>
    private DateTime ShiftDay() => owner.SelectedDay?.Day.ToDateTime(TimeOnly.MinValue) ?? DateTime.Today;

    [RelayCommand]
    private void OpenLastFile()
    {
        // Does nothing when the file has since been removed.
        if (LastTarget is { } path && File.Exists(path))
        {
            Shell(path, null);
        }
    }

    [RelayCommand]
    private void OpenLastFolder()
    {
        // When the stored path is neither a file nor a folder, nothing is opened.
        if (LastTarget is not { } path)
        {
            return;
        }

        if (File.Exists(path))
        {
            // Открывается папка с выделенным файлом, а не редактор, заданный расширением.
            Shell("explorer.exe", $"/select,\"{path}\"");
        }
        else if (Directory.Exists(path))
        {
            Shell("explorer.exe", $"\"{path}\"");
        }
    }

    private void Shell(string file, string? arguments)
    {
        try
        {
            // UseShellExecute lets a data file open in the program tied to its extension and lets
            // explorer.exe be found by name alone.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(file, arguments ?? string.Empty)
            {
                UseShellExecute = true,
            });
        }
        catch (Exception ex) when (ex is IOException or System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            // Launch failures of these kinds go to the status message instead of leaving the
            // command as exceptions.
            Message.Show("Не удалось открыть: " + ex.Message, Tone.Danger);
        }
    }

    /// <summary>
    /// Столбцы выгрузки для заказчика: структура архива, не графики. По каждой группе архива берутся
    /// величины из <see cref="CustomerQuantities"/>, записанные в ней. Порядок электрический —
    /// мощность, затем напряжение и ток, затем частота и коэффициент мощности.
    /// </summary>
    internal (string Station, string Key, string Title)[] CustomerColumns(out int[] decimals)
    {
        // Columns follow stream order, and within a stream the order of CustomerQuantities. The
        // decimals array is built from the same list, so decimals[i] belongs to column i.
        List<(string Station, string Key, string Title, int Decimals)> columns = [];
        foreach (ArchiveStreamInfo stream in owner.Streams)
        {
            // Only streams whose id starts with "group:", in any letter case, yield customer
            // columns.
            if (!stream.StreamId.StartsWith("group:", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            foreach ((string key, string title, int quantityDecimals) in CustomerQuantities)
            {
                // У величины с фазами наличие в архиве проверяется по её первой фазе.
                string present = CustomerPhaseAverages.TryGetValue(key, out string? phaseAverage)
                    ? phaseAverage : key;
                // Example: a group that records measure:uAB but not measure:uLine still gets the
                // linear voltage column, keyed measure:uLine; a group without measure:uAB gets no
                // such column.
                if (stream.Parameters.Any(parameter => parameter.Key == present))
                {
                    // The column title joins the stream label and the quantity title with " · ".
                    columns.Add((stream.StreamId, key, stream.Label + " · " + title, quantityDecimals));
                }
            }
        }

        decimals = [.. columns.Select(column => column.Decimals)];
        return [.. columns.Select(column => (column.Station, column.Key, column.Title))];
    }

    /// <summary>
    /// Выгрузка для заказчика: по одной строке на шаг по времени, не короче минуты, с оговорённой
    /// точностью. Столбцы берутся из архива, не из графиков, — <see cref="CustomerColumns"/>.
    /// </summary>
    [RelayCommand]
    private void ExportCustomer()
    {
        if (IsRunning || owner.Root is null)
        {
            return;
        }

        // Checked before the range so an archive without groups reports that first;
        // ExportCustomerTo builds the columns again.
        if (CustomerColumns(out _).Length == 0)
        {
            Message.Show("В архиве нет групп с измерениями — выгружать нечего.", Tone.Danger);
            return;
        }

        if (!ArchiveTime.TryRange(FromText, ToText, out DateTime from, out DateTime to, out string error))
        {
            Message.Show(error, Tone.Danger);
            return;
        }

        // A step under a minute, such as 10 s, becomes 1 min here.
        TimeSpan bucket = Step.Step >= TimeSpan.FromMinutes(1) ? Step.Step : TimeSpan.FromMinutes(1);
        // Integer division of ticks gives the number of whole steps. One year at 1 min is 525,600
        // rows and passes; two years is 1,051,200 and is refused.
        if ((to - from).Ticks / bucket.Ticks > MaxRows)
        {
            Message.Show($"Больше {MaxRows:N0} строк — Excel не откроет файл целиком. Выберите шаг больше или интервал короче.", Tone.Danger);
            return;
        }

        // A cancelled dialog returns null and nothing is exported.
        string? path = dialogs.SaveFile(
            "CSV (*.csv)|*.csv",
            $"{owner.ObjectTitle} {from:yyyy-MM-dd HH-mm} — {to:yyyy-MM-dd HH-mm}.csv",
            "Выгрузить для заказчика в CSV");
        if (path is null)
        {
            return;
        }

        ExportCustomerTo(path, from, to, bucket);
    }

    internal void ExportCustomerTo(string path, DateTime from, DateTime to, TimeSpan bucket)
    {
        // The guards are repeated because this method can be called without ExportCustomer. It
        // does not check the row count or empty columns itself.
        if (IsRunning || owner.Root is not { } root)
        {
            return;
        }

        (string station, string key, string title)[] columns = CustomerColumns(out int[] decimals);
        CultureInfo culture = TextFormat.CsvCulture;
        // The offset is the one in effect at the start of the range: +03:00 gives UTC+03:00, and
        // −05:00 gives UTC−05:00 with a typographic minus.
        TimeSpan offset = TimeZoneInfo.Local.GetUtcOffset(from);
        string offsetName = "UTC" + (offset < TimeSpan.Zero ? "−" : "+") + offset.Duration().ToString(@"hh\:mm", CultureInfo.InvariantCulture);
        // Key;value lines describing the file, handed to the writer as the preamble.
        string[] preamble =
        [
            "Объект;" + CsvText.Field(owner.ObjectTitle),
            "Интервал;" + from.ToString("dd.MM.yyyy HH:mm", culture) + " — " + to.ToString("dd.MM.yyyy HH:mm", culture),
            "Время;местное (" + offsetName + ")",
            "Шаг;" + CsvText.Field(StepCaption(bucket) + ": среднее, минимум и максимум за шаг по всем опросам"),
            string.Empty,
        ];
        // The lambda runs on the worker thread; the row count it returns becomes part of the
        // success message.
        Start(token => $"Выгружено строк: {WriteValues(root, path, columns, from, to, bucket, token, preamble, decimals):N0}. Файл: {path}", path);
    }

    private string StepCaption(TimeSpan bucket) =>
        Steps.FirstOrDefault(option => option.Step == bucket)?.Title ?? bucket.TotalMinutes.ToString("0") + " мин";

    [RelayCommand]
    private void Cancel() => running?.Cancel();

    /// <summary>
    /// Перед перестройкой запоминается, что выбрано: <see cref="owner"/>.<c>Streams</c> меняется, когда
    /// заново читается индекс архива, и без этого каждое такое чтение сбрасывало бы ручной выбор.
    /// </summary>
    private void RebuildSources()
    {
        // Выбор запоминается по имени источника и ключам отмеченных величин: объекты источников
        // при перестройке создаются заново.
        Dictionary<string, (bool Checked, HashSet<string> Parameters)> previous =
            Sources.ToDictionary(
                source => source.Stream.StreamId,
                source => (source.IsChecked, source.Items.Where(item => item.IsChecked).Select(item => item.Parameter.Key).ToHashSet()),
                StringComparer.OrdinalIgnoreCase);

        // New items start fully checked; a stream seen before has its marks restored below.
        ExportSourceItem[] rebuilt = [.. owner.Streams.Select(stream => new ExportSourceItem(stream))];
        foreach (ExportSourceItem source in rebuilt)
        {
            // Streams not seen before keep that all-checked default.
            if (!previous.TryGetValue(source.Stream.StreamId, out var was))
            {
                continue;
            }

            source.IsChecked = was.Checked;
            foreach (ExportParameterGroup group in source.Groups)
            {
                foreach (ExportParameterItem item in group.Items)
                {
                    // Parameters that were unchecked before, and any parameter new to this stream,
                    // end up unchecked.
                    item.IsChecked = was.Parameters.Contains(item.Parameter.Key);
                }
            }

            // Refreshes each group's tri-state and count after the restored marks.
            foreach (ExportParameterGroup group in source.Groups)
            {
                group.Notify();
            }
        }

        Sources = rebuilt;
        // Reapplied because the new items are all visible until filtered.
        ApplyFilter();
    }

    private void ApplyFilter()
    {
        // A blank or whitespace-only filter shows everything.
        string needle = Filter.Trim();
        foreach (ExportSourceItem source in Sources)
        {
            foreach (ExportParameterGroup group in source.Groups)
            {
                foreach (ExportParameterItem item in group.Items)
                {
                    // A match on the group title shows every item of that group.
                    item.IsVisible = needle.Length == 0
                        || item.Title.Contains(needle, StringComparison.CurrentCultureIgnoreCase)
                        || group.Title.Contains(needle, StringComparison.CurrentCultureIgnoreCase);
                }

                group.IsVisible = group.Items.Any(item => item.IsVisible);
                // Expansion is only forced while a filter is set; clearing the filter leaves
                // groups and sources as they were.
                if (needle.Length > 0 && group.IsVisible)
                {
                    group.IsExpanded = true;
                }
            }

            if (needle.Length > 0)
            {
                // A source with no matching group is collapsed.
                source.IsExpanded = source.Groups.Any(group => group.IsVisible);
            }
        }
    }

    [RelayCommand]
    private void SelectAll()
    {
        foreach (ExportSourceItem source in Sources)
        {
            source.IsChecked = true;
            // The source flag and the parameter marks are separate; SetAll touches only
            // parameters.
            source.SetAll(true);
        }
    }

    [RelayCommand]
    private void SelectNone()
    {
        foreach (ExportSourceItem source in Sources)
        {
            // Sources stay checked, but with no parameters checked they drop out of the raw
            // selection anyway.
            source.SetAll(false);
        }
    }

    /// <summary>
    /// Отмечает в источниках в точности те величины, что стоят на графиках. Источник берётся по
    /// <see cref="GraphSeriesViewModel.StreamId"/> без учёта регистра, ключи архива — по
    /// <see cref="ChartKeys"/>.
    /// </summary>
    [RelayCommand]
    private void SelectCharts()
    {
        foreach (ExportSourceItem source in Sources)
        {
            // Every source starts unchecked, so only sources with a matched series end up
            // exported.
            source.SetAll(false);
            source.IsChecked = false;
        }

        foreach (GraphSeriesViewModel series in owner.Charts.AllSeries)
        {
            // A series whose stream is not among the sources is skipped.
            ExportSourceItem? source = Sources.FirstOrDefault(item => item.Stream.StreamId.Equals(series.StreamId, StringComparison.OrdinalIgnoreCase));
            if (source is null)
            {
                continue;
            }

            // Ordinal comparison: archive keys must match exactly, letter case included, unlike
            // stream ids.
            HashSet<string> keys = ChartKeys(series.Key, source.Stream.IsGroup).ToHashSet(StringComparer.Ordinal);
            bool marked = false;
            foreach (ExportParameterGroup group in source.Groups)
            {
                foreach (ExportParameterItem item in group.Items.Where(item => keys.Contains(item.Parameter.Key)))
                {
                    item.IsChecked = true;
                    marked = true;
                }
            }

            // Источник без отметок в выгрузку не включается.
            if (marked)
            {
                source.IsChecked = true;
            }

            foreach (ExportParameterGroup group in source.Groups)
            {
                // Refreshes every group of this source after the marks are set.
                group.Notify();
            }
        }
    }

    /// <summary>
    /// Ключи архива, которые показывает ключ ряда графика. У группы — «measure:…», у прибора —
    /// «meters/…» в быстрых и секундных записях либо, для THD, в гармониках. Линейное и фазное
    /// напряжение и ток раскрываются на три фазы.
    /// </summary>
    private static IEnumerable<string> ChartKeys(string trendKey, bool group)
    {
        // Parameter series map to themselves, for groups and meters alike.
        if (trendKey.StartsWith("params/", StringComparison.Ordinal))
        {
            yield return trendKey;
            yield break;
        }

        string? meter = null;
        string name;
        if (group)
        {
            // These two group keys map to themselves without the measure: prefix.
            if (trendKey is "installed" or "installedQ")
            {
                yield return trendKey;
                yield break;
            }

            if (!trendKey.StartsWith("measure:", StringComparison.Ordinal))
            {
                yield break;
            }

            name = trendKey["measure:".Length..];
        }
        else
        {
            string[] parts = trendKey.Split(':');
            // A meter key must split into exactly three parts — meter, station and name; any other
            // shape yields no keys.
            if (parts is not ["meter", string station, string part])
            {
                yield break;
            }

            meter = station;
            name = part;
        }

        // Linear voltage, phase voltage and current each stand for three per-phase ids; any other
        // name maps to itself. Example: the group key measure:i gives measure:iA, measure:iB and
        // measure:iC.
        string[] ids = name switch
        {
            "uLine" => ["uAB", "uBC", "uCA"],
            "uPhase" => ["uA", "uB", "uC"],
            "i" => ["iA", "iB", "iC"],
            _ => [name],
        };
        foreach (string id in ids)
        {
            if (group)
            {
                yield return "measure:" + id;
            }
            else if (StateTexts.TryParseQuantity(id, out Quantity quantity) && StateTexts.IsThd(quantity))
            {
                // A THD quantity maps to one key under thd.
                yield return "meters/" + meter + "/thd/" + id;
            }
            else
            {
                // Other meter quantities map to both a fast and a sec1 key: meter:X:i yields
                // meters/X/fast/iA and meters/X/sec1/iA, and likewise for iB and iC.
                yield return "meters/" + meter + "/fast/" + id;
                yield return "meters/" + meter + "/sec1/" + id;
            }
        }
    }

    [RelayCommand]
    private void ExportRaw()
    {
        if (IsRunning || owner.Root is null || !TryRawSelection(out var selection, out DateTime from, out DateTime to))
        {
            return;
        }

        // A cancelled folder dialog exports nothing.
        string? folder = dialogs.SelectFolder("Папка для выгрузки записей архива");
        if (folder is not null)
        {
            ExportRawTo(folder);
        }
    }

    internal void ExportRawTo(string folder)
    {
        // The selection and range are taken again here, so this call works without ExportRaw.
        if (IsRunning || owner.Root is not { } root
            || !TryRawSelection(out var selection, out var from, out var to))
        {
            return;
        }

        // Creates the folder when it is missing; an existing folder is used as it is.
        Directory.CreateDirectory(folder);
        // No file path is passed, so a cancelled raw export deletes nothing, and the folder
        // becomes LastTarget on success.
        Start(token => WriteRaw(root, folder, selection, from, to, token), null, folder);
    }

    private bool TryRawSelection(
        out (ArchiveStreamInfo Stream, ArchiveParameter[] Parameters)[] selection,
        out DateTime from, out DateTime to)
    {
        // Keeps checked sources that have at least one checked parameter; a checked source with
        // none is dropped.
        selection = [.. Sources
            .Where(source => source.IsChecked)
            .Select(source => (source.Stream, Parameters: source.Items
                .Where(item => item.IsChecked)
                .Select(item => item.Parameter)
                .OrderBy(parameter => parameter.Kind is ArchiveParameterKind.Register or ArchiveParameterKind.RawWord ? parameter.Address : 0)
                .ToArray()))
            .Where(item => item.Parameters.Length > 0)];
        // The range is validated before an empty selection is reported.
        if (!ArchiveTime.TryRange(FromText, ToText, out from, out to, out string error))
        {
            Message.Show(error, Tone.Danger);
            return false;
        }

        if (selection.Length == 0)
        {
            Message.Show("Отметьте источники и параметры для выгрузки.", Tone.Danger);
            return false;
        }

        return true;
    }

    private string WriteRaw(string root, string folder,
        (ArchiveStreamInfo Stream, ArchiveParameter[] Parameters)[] selection,
        DateTime from, DateTime to, CancellationToken token)
    {
        long total = 0;
        long biggest = 0;
        int files = 0;
        // names[i] is the file name for selection[i].
        string[] names = ArchiveExport.FileNames([.. selection.Select(item => item.Stream)], from, to);
        for (int index = 0; index < selection.Length; index++)
        {
            (ArchiveStreamInfo stream, ArchiveParameter[] parameters) = selection[index];
            using StreamWriter writer = new(Path.Combine(folder, names[index]), false, new UTF8Encoding(true));
            files++;
            // Each writer is disposed at the end of its loop pass, so one file is closed before
            // the next is opened.
            long rows = ArchiveExport.WriteRaw(writer, root, stream, parameters, from, to, token, Progress);
            total += rows;
            // Only the largest file is compared with MaxRows, because the limit applies per sheet.
            biggest = Math.Max(biggest, rows);
        }

        return $"Выгружено файлов: {files}, строк: {total.ToString("N0", TextFormat.CsvCulture)}. Папка: {folder}"
            + (biggest > MaxRows
                ? $" В одном из файлов строк больше, чем помещается на лист Excel."
                : string.Empty);
    }

    /// <summary>
    /// Called from the worker thread; Interlocked keeps the 64-bit write whole for Tick's read.
    /// </summary>
    private void Progress(DateTime time) => Interlocked.Exchange(ref progressTicks, time.Ticks);

    [RelayCommand]
    private void ExportValues()
    {
        if (IsRunning || owner.Root is null)
        {
            return;
        }

        (string stream, string key, string title)[] columns = [.. owner.Charts.AllSeries
            .Where(series => !series.IsParameter)
            .Select(series => (series.StreamId, series.Key, series.FullTitle))
            .DistinctBy(column => (column.StreamId, column.Key), null!)];
        if (columns.Length == 0)
        {
            // The message tells charts holding only parameters apart from charts holding nothing.
            Message.Show(owner.Charts.AllSeries.Any()
                ? "На графиках только параметры — у них нет статистики; выгрузите их записями «как есть»."
                : "На графиках нет величин — выгружаются величины, стоящие на графиках.", Tone.Danger);
            return;
        }

        if (!ArchiveTime.TryRange(FromText, ToText, out DateTime from, out DateTime to, out string error))
        {
            Message.Show(error, Tone.Danger);
            return;
        }

        // Unlike the customer export, any step is allowed here, including 1 s.
        TimeSpan bucket = Step.Step;
        // The same ceiling applies: one day at 1 s is 86,400 rows and passes, 12 days at 1 s is
        // 1,036,800 and is refused.
        if ((to - from).Ticks / bucket.Ticks > MaxRows)
        {
            Message.Show($"Больше {MaxRows:N0} строк — Excel не откроет файл целиком. Выберите шаг больше или интервал короче.", Tone.Danger);
            return;
        }

        string suggested = $"Архив {from:yyyy-MM-dd HH-mm} — {to:yyyy-MM-dd HH-mm}.csv";
        string? path = dialogs.SaveFile("CSV (*.csv)|*.csv", suggested,
            "Выгрузить величины из архива в CSV");
        if (path is null)
        {
            return;
        }

        ExportValuesTo(path, columns, from, to, bucket);
    }

    /// <summary>
    /// Takes the columns and path directly; only the running and root guards are repeated here.
    /// </summary>
    internal void ExportValuesTo(string path, (string Station, string Key, string Title)[] columns,
        DateTime from, DateTime to, TimeSpan bucket)
    {
        if (IsRunning || owner.Root is not { } root)
        {
            return;
        }

        Start(token => $"Выгружено строк: {WriteValues(root, path, columns, from, to, bucket, token):N0}. Файл: {path}", path);
    }

    [RelayCommand]
    private void ExportEvents()
    {
        if (IsRunning || owner.Root is not { } root)
        {
            return;
        }

        if (!ArchiveTime.TryRange(FromText, ToText, out DateTime from, out DateTime to, out string error))
        {
            Message.Show(error, Tone.Danger);
            return;
        }

        string? path = dialogs.SaveFile("CSV (*.csv)|*.csv",
            $"События {from:yyyy-MM-dd HH-mm} — {to:yyyy-MM-dd HH-mm}.csv",
            "Выгрузить события архива в CSV");
        if (path is null)
        {
            return;
        }

        // Events need no step and no row check.
        Start(token => $"Выгружено событий: {WriteEvents(root, path, from, to, token):N0}. Файл: {path}", path);
    }

    /// <summary>
    /// Запись идёт в фоне: на больших диапазонах она длится долго, и поток интерфейса не должен замереть.
    /// Отменённая выгрузка в один файл удаляет этот файл — обрезанный файл читался бы как данные.
    /// Выгрузка записей пишет каталог, не один файл, и удалять у неё нечего.
    /// </summary>
    private void Start(Func<CancellationToken, string> work, string? path, string? folder = null)
    {
        // progressTicks is reset so Tick does not show the previous export's time.
        Message.Clear();
        IsRunning = true;
        Status = "Выгрузка…";
        Interlocked.Exchange(ref progressTicks, 0);
        CancellationTokenSource cancellation = new();
        running = cancellation;
        // Captured on the calling thread. FromCurrentSynchronizationContext throws when that
        // thread has no synchronization context, so Start must be called from the UI thread.
        TaskScheduler context = TaskScheduler.FromCurrentSynchronizationContext();
        // If the job ends with an OperationCanceledException for this token, the task ends as
        // canceled rather than faulted.
        Task.Run(() => work(cancellation.Token), cancellation.Token)
            .ContinueWith(task =>
            {
                // Runs on the captured context whatever the outcome, since it gets
                // CancellationToken.None and no continuation options.
                running = null;
                IsRunning = false;
                cancellation.Dispose();
                Status = string.Empty;
                if (task.IsCanceled)
                {
                    if (path is not null)
                    {
                        // Only single-file exports pass a path, so only they remove a partial
                        // file.
                        TryDelete(path);
                    }

                    Message.Show("Выгрузка остановлена.", Tone.Warning);
                    return;
                }

                if (task.Exception is { } exception)
                {
                    // GetBaseException unwraps the AggregateException to the innermost error.
                    Message.Show("Не удалось выгрузить: " + exception.GetBaseException().Message, Tone.Danger);
                    return;
                }

                Message.Show(task.Result, Tone.Success);
                // Set only on success, so a failed or cancelled export keeps the previous target.
                LastTarget = path ?? folder;
            }, CancellationToken.None, TaskContinuationOptions.None, context);
    }

    internal int WriteValues(string root, string path, (string Station, string Key, string Title)[] columns,
        DateTime from, DateTime to, TimeSpan bucket, CancellationToken token,
        IReadOnlyList<string>? preamble = null, int[]? decimals = null)
    {
        using StreamWriter writer = new(path, false, new UTF8Encoding(true));
        // The writer is disposed when this returns, whether the write succeeds, fails or is
        // cancelled, so the file is closed before Start's continuation may delete it.
        return ArchiveExport.WriteValues(writer, root, columns, from, to, bucket, token, preamble, decimals, Progress);
    }

    private static int WriteEvents(string root, string path, DateTime from, DateTime to, CancellationToken token)
    {
        using StreamWriter writer = new(path, false, new UTF8Encoding(true));
        // Written with a UTF-8 byte order mark, like the other exports, and overwriting any
        // existing file.
        return ArchiveExport.WriteEvents(writer, root, from, to, token);
    }

    private static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Файл занят или недоступен — он остаётся на месте.
        }
    }
}
