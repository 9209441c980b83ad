using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MivoNia.App.ViewModels.Shell;
using MivoNia.Runtime.Journal;

namespace MivoNia.App.ViewModels.Alarms;

/// <summary>
/// Event journal: every event of the current session with filtering. The full session
/// lives in a plain list while the UI collection is bounded and rebuilt only when a
/// filter changes — inserting into the collection one alarm at a time would freeze a
/// burst.
/// </summary>
public sealed partial class JournalViewModel : ObservableObject
{
    /// <summary>
    /// Upper bound for both the session list and the visible list; the oldest entries are dropped
    /// first.
    /// </summary>
    public const int Capacity = 5000;
    public const string AllSources = "Все источники";
    private readonly EventJournal journal;
    private readonly List<FeedItem> entries = [];
    private readonly List<FeedItem> pending = [];
    private bool rebuild = true;
    private long lastId;

    public static IReadOnlyList<JournalLevelOption> Levels { get; } =
    [
        new("Все события", null),
        new("Аварии", JournalLevel.Alarm),
        new("Предупреждения", JournalLevel.Warning),
        new("Действия оператора", JournalLevel.Action),
        new("Сведения", JournalLevel.Info),
    ];

    [ObservableProperty] private ObservableCollection<FeedItem> items = [];

    /// <summary>Sources of the session, "all" first; kept sorted as they appear.</summary>
    public ObservableCollection<string> Sources { get; } = [AllSources];

    [ObservableProperty] private JournalLevelOption selectedLevel;
    [ObservableProperty] private string selectedSource = AllSources;
    [ObservableProperty] private string filter = string.Empty;
    [ObservableProperty] private string countText = string.Empty;

    /// <summary>Service messages are hidden by default and switched on when needed.</summary>
    [ObservableProperty] private bool showService;

    /// <summary>
    /// Fields are assigned directly here, so the generated change handlers and their Rebuild do not
    /// run during construction.
    /// </summary>
    public JournalViewModel(EventJournal journal)
    {
        this.journal = journal;
        selectedLevel = Levels[0];
        // Runs as hidden: it loads the session so far but leaves Items empty, and the pending
        // rebuild happens on the first visible Refresh.
        Refresh(false);
    }

    public bool IsFiltered => SelectedLevel.Level is not null
                              || SelectedSource != AllSources
                              || Filter.Trim().Length > 0;

    [RelayCommand]
    private void ResetFilters()
    {
        SelectedLevel = Levels[0];
        SelectedSource = AllSources;
        Filter = string.Empty;
    }

    /// <summary>Pulls new events from the journal. New entries are inserted into the
    /// visible list only while the tab is shown; otherwise they wait, and the list is
    /// rebuilt once it is actually looked at.</summary>
    public void Refresh(bool visible)
    {
        foreach (var entry in journal.GetSince(lastId))
        {
            var item = FeedItem.From(entry);
            entries.Add(item);
            pending.Add(item);
            // The next GetSince call starts from the last id taken, so an entry is never added
            // twice.
            lastId = entry.Id;
            AddSource(entry.Source);
        }

        // Removes from the front, so the newest Capacity entries survive. With 5003 entries, the
        // first 3 go.
        if (entries.Count > Capacity)
            entries.RemoveRange(0, entries.Count - Capacity);

        if (!visible)
        {
            // No point keeping an unbounded change list while nobody looks at it.
            if (pending.Count > 200)
            {
                pending.Clear();
                rebuild = true;
            }
            return;
        }
        // A rebuild reads everything from entries, so the pending items it covers are discarded
        // inside Rebuild.
        if (rebuild)
        {
            Rebuild();
            return;
        }
        if (pending.Count == 0)
            return;

        // Pending is in arrival order, and inserting each at index 0 leaves the newest on top, the
        // same order Rebuild produces.
        foreach (var item in pending.Where(Matches))
            Items.Insert(0, item);
        pending.Clear();
        while (Items.Count > Capacity)
            Items.RemoveAt(Items.Count - 1);
        UpdateCount();
    }

    private void Rebuild()
    {
        rebuild = false;
        pending.Clear();

        var filtered = new List<FeedItem>();
        // Walks backwards so the new collection is newest first.
        for (var index = entries.Count - 1; index >= 0; index--)
        {
            if (Matches(entries[index]))
                filtered.Add(entries[index]);
        }
        // Replaces the whole collection, so the view gets one reset instead of one notification
        // per item.
        Items = new ObservableCollection<FeedItem>(filtered);
        // IsFiltered is computed and has no change notification of its own.
        OnPropertyChanged(nameof(IsFiltered));
        UpdateCount();
    }

    private bool Matches(FeedItem item)
    {
        if (item.Level == JournalLevel.Service && !ShowService)
            return false;
        if (SelectedLevel.Level is { } level && item.Level != level)
            return false;
        if (SelectedSource != AllSources && !string.Equals(item.Source, SelectedSource, StringComparison.Ordinal))
            return false;
        var text = Filter.Trim();
        return text.Length == 0
               || item.Text.Contains(text, StringComparison.CurrentCultureIgnoreCase)
               || item.Source.Contains(text, StringComparison.CurrentCultureIgnoreCase);
    }

    private void UpdateCount()
    {
        if (entries.Count == 0)
        {
            CountText = "Записей пока нет.";
            return;
        }
        // When ShowService is on, nothing is hidden. With 100 entries, 10 of them service, the
        // unfiltered text reads 90 records with 10 hidden.
        var hidden = ShowService
            ? 0
            : entries.Count(item => item.Level == JournalLevel.Service);
        var hiddenText = hidden > 0 ? $" Служебных скрыто: {hidden}." : string.Empty;
        CountText = IsFiltered
            ? $"Показано {Items.Count} из {entries.Count} записей сеанса.{hiddenText}"
            : $"Записей сеанса: {entries.Count - hidden}.{hiddenText}";
    }

    private void AddSource(string source)
    {
        if (string.IsNullOrWhiteSpace(source) || Sources.Contains(source))
            return;
        // Keep the list sorted so the combo is predictable; "all" stays on top.
        var index = 1;
        // Starts at index 1, so the "all" entry stays first while the others keep current-culture
        // order.
        while (index < Sources.Count && string.Compare(Sources[index], source, StringComparison.CurrentCulture) < 0)
            index++;
        Sources.Insert(index, source);
    }

    /// <summary>
    /// Every filter change rebuilds from the full session list.
    /// </summary>
    partial void OnSelectedLevelChanged(JournalLevelOption value) => Rebuild();
    partial void OnSelectedSourceChanged(string value) => Rebuild();
    partial void OnFilterChanged(string value) => Rebuild();
    partial void OnShowServiceChanged(bool value) => Rebuild();
}
