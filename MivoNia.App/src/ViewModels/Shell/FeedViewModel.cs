using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using MivoNia.Runtime.Journal;

namespace MivoNia.App.ViewModels.Shell;

/// <summary>Живая лента событий: подтягивает новые записи журнала.</summary>
public sealed partial class FeedViewModel : ObservableObject
{
    private const int Capacity = 300;
    private readonly EventJournal journal;
    /// <summary>
    /// Id of the last entry read, including skipped service entries, so they are not fetched again.
    /// </summary>
    private long lastId;

    public ObservableCollection<FeedItem> Items { get; } = [];

    [ObservableProperty] private FeedItem? latest;

    public FeedViewModel(EventJournal journal)
    {
        this.journal = journal;
        Refresh();
    }

    public void Refresh()
    {
        var fresh = journal.GetSince(lastId);
        if (fresh.Count == 0) return;
        foreach (var entry in fresh)
        {
            lastId = entry.Id;
            // Inserting at index 0 puts later entries above earlier ones. The oldest beyond
            // Capacity are then trimmed from the end.
            if (entry.Level != JournalLevel.Service) Items.Insert(0, FeedItem.From(entry));
        }
        while (Items.Count > Capacity) Items.RemoveAt(Items.Count - 1);
        Latest = Items.FirstOrDefault();
    }
}
