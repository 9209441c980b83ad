/*
 * Shows the trial archive as a filterable table, opens any trial file in a viewer, and exports it
 * to CSV or saves a protocol or act for it. RefreshAsync reads the archive through the hub's
 * service and maps each entry to a row with outcome text, tone and protocol dates. ApplyFilter
 * then fills the visible Rows from that full list and restores the selection by file path.
 * Commands that act on "the current trial" prefer the open viewer's path over the selected row.
 * Any failure of a command ends as a status message rather than an exception.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MivoNia.App.ViewModels.Common;
using MivoNia.Core;
using MivoNia.Core.Trials;
using MivoNia.Runtime.Trials;
namespace MivoNia.App.ViewModels.Trials;
/// <summary>Журнал проведённых испытаний: таблица по архиву, просмотр любого файла и его выгрузка в CSV.</summary>
public sealed partial class TrialArchiveViewModel : ObservableObject
{
    /// <summary>
    /// Source of the archive service, folder dialogs and protocol saving; when hub.Service is null,
    /// refreshing does nothing and Folder is empty.
    /// </summary>
    private readonly TrialHub hub;
    /// <summary>
    /// Unfiltered rows from the last successful refresh; Rows holds only the filtered subset, and
    /// EmptyText and CountText compare against this list.
    /// </summary>
    private List<TrialArchiveRow> all = [];
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelection))]
    private TrialArchiveRow? selectedRow;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EmptyText), nameof(IsEmpty))]
    private bool isLoading;

    /// <summary>Открытое испытание; пока оно есть, вместо таблицы показывается его содержимое.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsViewing))]
    private TrialFileViewModel? viewer;
    /// <summary>Подстрока для поиска по номеру, устройству, программе и дате.</summary>
    [ObservableProperty]
    private string filter = string.Empty;

    /// <summary>
    /// Summary shown above the table; ApplyFilter sets it.
    /// </summary>
    [ObservableProperty]
    private string countText = string.Empty;

    /// <summary>Строки, прошедшие фильтр.</summary>
    public ObservableCollection<TrialArchiveRow> Rows { get; } = new();

    /// <summary>Итог последнего действия: выгрузка, протокол, открытие.</summary>
    public StatusMessage Message { get; } = new();
    public TrialArchiveViewModel(TrialHub hub) => this.hub = hub;
    /// <summary>Выбрана ли строка в таблице.</summary>
    public bool HasSelection => SelectedRow is not null;
    /// <summary>Конкретное испытание вместо таблицы, а не длинное условие в разметке.</summary>
    public bool IsViewing => Viewer is not null;
    /// <summary>Когда показывать пустую таблицу пояснением, а не записями без имён: пока загрузка не окончена, строк ещё нет по определению.</summary>
    public bool IsEmpty => !IsLoading && Rows.Count == 0;
    /// <summary>Пустая таблица бывает двух причин: архива нет или фильтр никого не нашёл.</summary>
    public string EmptyText => all.Count == 0
        ? "Испытаний пока нет. Проведённые испытания появятся здесь: просмотр результатов, протокол PDF или DOCX, выгрузка в CSV."
        : $"Ничего не найдено по «{Filter.Trim()}».";
    /// <summary>Папка архива, по которой команда «Открыть папку».</summary>
    public string Folder => hub.Service?.Root ?? string.Empty;
    /// <summary>Перечитать архив; выбранное испытание при этом сохраняется.</summary>
    [RelayCommand]
    private async Task RefreshAsync()
    {
        var service = hub.Service;
        // Guards against overlapping refreshes, for example the unawaited refresh started after
        // saving a protocol while another is still loading.
        if (service is null || IsLoading) return;
        IsLoading = true;
        try
        {
            var culture = CultureInfo.GetCultureInfo("ru-RU");
            // The archive is enumerated on a worker thread so the window stays responsive.
            var entries = await Task.Run(service.Archive);
            all = entries.Select(entry =>
            {
                // A null Outcome falls to the default arm: a path ending in ".writing" reads as in
                // progress, anything else as not completed.
                var (outcome, tone) = entry.Outcome switch
                {
                    TrialOutcomeKind.Conforms => (entry.WithReservations ? "соответствует, с оговорками" : "соответствует", Tone.Success),
                    TrialOutcomeKind.NotConforms => ("не соответствует", Tone.Danger),
                    TrialOutcomeKind.Interrupted => ($"прервано: {entry.InterruptReason}", Tone.Warning),
                    TrialOutcomeKind.Measured => ("измерения выполнены", Tone.Accent),
                    TrialOutcomeKind.Undetermined => ("соответствие не установлено", Tone.Warning),
                    _ => (entry.Path.EndsWith(".writing", StringComparison.OrdinalIgnoreCase) ? "идёт" : "не завершено", Tone.Accent),
                };
                // A problem is appended only to an incomplete entry that still has an outcome, and
                // it forces the Danger tone.
                if (entry.Problem != null && !entry.Complete && entry.Outcome is not null)
                    (outcome, tone) = ($"{outcome}; {entry.Problem}", Tone.Danger);
                // Protocol issue dates are read separately for every entry in the archive.
                var issues = TrialProtocolIssues.Read(entry.Path);
                // ProtocolText gives a dash when there are no issues, one date when the first and
                // last issues fall on the same local day, and otherwise both dates joined with
                // "повторно".
                return new TrialArchiveRow(entry,
                    entry.Started.LocalDateTime.ToString("dd.MM.yyyy HH:mm", culture), outcome, tone)
                {
                    ProtocolText = ProtocolText(issues, culture),
                };
            }).ToList();
            // Rebuilds Rows from the new list and keeps the previously selected trial selected if
            // it still matches the filter.
            ApplyFilter();
        }
        catch (Exception exc) when (exc is IOException or UnauthorizedAccessException)
        {
            // On a read failure the previous list stays in place; only IO and access errors are
            // caught here.
            Message.Show($"Архив испытаний не прочитан: {exc.Message}", Tone.Danger);
        }
        finally { IsLoading = false; }
    }
    /// <summary>Выдачи протокола текстом: одна или две даты, если свидетельство перевыдали.</summary>
    internal static string ProtocolText(TrialProtocolIssues? issues, CultureInfo culture) => issues is not { Count: > 0 }
        ? "—"
        : issues.LastIssued.LocalDateTime.Date == issues.FirstIssued.LocalDateTime.Date
            ? issues.FirstIssued.LocalDateTime.ToString("dd.MM.yyyy", culture)
            : $"{issues.FirstIssued.LocalDateTime.ToString("dd.MM.yyyy", culture)}, " +
                $"повторно {issues.LastIssued.LocalDateTime.ToString("dd.MM.yyyy", culture)}";
    /// <summary>Открыть строку или, без аргумента, выбранную: одна и та же команда для кнопки на строке и для выделенной.</summary>
    [RelayCommand]
    private async Task OpenAsync(TrialArchiveRow? row)
    {
        // A row passed from its own button wins over the current selection.
        var item = row ?? SelectedRow;
        if (item is null) return;
        try
        {
            var path = item.Entry.Path;
            // An unreadable or malformed file leaves Viewer unchanged, so the table stays visible.
            var content = await Task.Run(() => TrialFileReader.Read(path));
            Viewer = new TrialFileViewModel(path, content);
        }
        catch (Exception exc) when (exc is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            Message.Show($"Файл испытания не прочитан: {exc.Message}", Tone.Danger);
        }
    }
    /// <summary>Вернуться к таблице из открытого испытания; фильтр и выделение при этом сохраняются.</summary>
    [RelayCommand]
    private async Task BackAsync()
    {
        // Clearing Viewer switches back to the table before the reload; the reload is skipped if
        // one is already running.
        Viewer = null;
        await RefreshAsync();
    }
    /// <summary>Выгрузить открытое испытание или выбранную строку в CSV.</summary>
    [RelayCommand]
    private async Task ExportAsync()
    {
        // The open trial comes first; with neither a viewer nor a selection there is nothing to
        // export.
        if ((Viewer?.Path ?? SelectedRow?.Entry.Path) is not { } path) return;
        // Cancelling the folder dialog ends the command without a message.
        if (hub.Dialogs.SelectFolder("Папка для выгрузки испытания в CSV") is not { } folder) return;
        try
        {
            // When viewing, the already loaded content is reused instead of reading the file
            // again.
            var content = Viewer?.Content ?? await Task.Run(() => TrialFileReader.Read(path));
            // Exported files are named after the trial file without its extension.
            var baseName = Path.GetFileNameWithoutExtension(path);
            var files = await Task.Run(() => TrialCsv.Export(content, folder, baseName));
            Message.Show($"Выгружено файлов: {files.Count} — {folder}.", Tone.Success);
        }
        catch (Exception exc) when (exc is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            Message.Show($"Выгрузка не выполнена: {exc.Message}", Tone.Danger);
        }
    }
    /// <summary>Протокол выбранного испытания.</summary>
    [RelayCommand]
    private Task ProtocolAsync() => SaveProtocolAsync(null, true);

    /// <summary>Акт по выбранному испытанию.</summary>
    [RelayCommand]
    private Task ActAsync() => SaveProtocolAsync(null, true, true);

    /// <summary>
    /// Returns the saved file's path, or null when there is no current trial, the hub returns null,
    /// or saving fails.
    /// </summary>
    internal async Task<string?> SaveProtocolAsync(string? target, bool open, bool act = false)
    {
        var path = Viewer?.Path ?? SelectedRow?.Entry.Path;
        if (path is null) return null;
        var what = act ? "Акт" : "Протокол";
        try
        {
            // Viewer?.Content is null when the table is shown, so only the path is given in that
            // case.
            var saved = await hub.SaveProtocolAsync(path, Viewer?.Content, target, open, act);
            if (saved is null) return null;
            // The table is reloaded, unawaited, only when it is visible, so the protocol date
            // column shows the new issue.
            if (!IsViewing) _ = RefreshAsync();
            // A warning from the save keeps the success text but switches the tone to Warning.
            Message.Show(saved.Warning is null
                ? $"{what} сохранён: {saved.Path}"
                : $"{what} сохранён: {saved.Path}. {saved.Warning}",
                saved.Warning is null ? Tone.Success : Tone.Warning);
            return saved.Path;
        }
        catch (Exception exc) when (exc is IOException or UnauthorizedAccessException or InvalidDataException or InvalidOperationException)
        {
            Message.Show($"{what} не сохранён: {exc.Message}", Tone.Danger);
            return null;
        }
    }

    /// <summary>
    /// Selects the current trial's file in Explorer if it exists; otherwise opens the archive
    /// folder itself.
    /// </summary>
    [RelayCommand]
    private void OpenFolder()
    {
        try
        {
            // Открытое испытание важнее выделенного в таблице: команда на открытом листе должна вести к нему, даже если под строкой тоже что-то выбрано.
            if ((Viewer?.Path ?? SelectedRow?.Entry.Path) is { } path && File.Exists(path))
            {
                _ = Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{path}\"") { UseShellExecute = true });
                return;
            }
            if (Folder.Length == 0) return;
            // Creating the folder first lets Explorer open it even before any trial has been
            // recorded.
            _ = Directory.CreateDirectory(Folder);
            _ = Process.Start(new ProcessStartInfo("explorer.exe", $"\"{Folder}\"") { UseShellExecute = true });
        }
        catch (Exception exc) when (exc is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        {
            Message.Show($"Не удалось открыть папку: {exc.Message}", Tone.Warning, 10);
        }
    }
    /// <summary>
    /// Each call lets the table's status message and the open viewer's message expire.
    /// </summary>
    public void Tick()
    {
        Message.Expire();
        Viewer?.Message.Expire();
    }

    /// <summary>Фильтр применяется сразу при вводе.</summary>
    partial void OnFilterChanged(string value) => ApplyFilter();
    /// <summary>
    /// Matching is a case-insensitive substring test over number, unit, program and formatted date;
    /// an empty filter shows every row.
    /// </summary>
    private void ApplyFilter()
    {
        var text = Filter.Trim();
        // Номер ищется без метки переиздания.
        var number = ProtocolNumbers.WithoutIndex(text);
        // The selection is remembered by path because Rows.Clear drops the selected row object
        // from the view.
        var selected = SelectedRow?.Entry.Path;
        Rows.Clear();
        foreach (var row in all.Where(row => text.Length == 0
            || row.Number.Contains(number, StringComparison.CurrentCultureIgnoreCase)
            || row.Unit.Contains(text, StringComparison.CurrentCultureIgnoreCase)
            || row.Program.Contains(text, StringComparison.CurrentCultureIgnoreCase)
            || row.Date.Contains(text, StringComparison.CurrentCultureIgnoreCase)))
            Rows.Add(row);
        // Falls back to the first visible row, or null when nothing matches.
        SelectedRow = Rows.FirstOrDefault(row => row.Entry.Path == selected) ?? Rows.FirstOrDefault();
        // With 10 trials and 3 matching this gives "Испытаний: 10, показано 3."; when all match,
        // only the total is shown.
        CountText = all.Count == 0
            ? string.Empty
            : $"Испытаний: {all.Count}{(Rows.Count != all.Count ? $", показано {Rows.Count}" : string.Empty)}.";
        // IsEmpty and EmptyText depend on Rows and the full list, which raise no change
        // notifications of their own, so they are raised here.
        OnPropertyChanged(nameof(IsEmpty));
        OnPropertyChanged(nameof(EmptyText));
    }
}
/// <summary>Редактируемая строка текста.</summary>
public sealed partial class TextItem : ObservableObject
{
    /// <summary>
    /// The generated Text property raises change notifications, so bound edits update the UI.
    /// </summary>
    [ObservableProperty]
    private string text = string.Empty;
}
/// <summary>Лицо: имя и должность.</summary>
public sealed partial class PersonItem : ObservableObject
{
    /// <summary>
    /// Each of these fields becomes an observable property with change notification.
    /// </summary>
    [ObservableProperty]
    private string name = string.Empty;
    [ObservableProperty]
    private string position = string.Empty;
}
