using CommunityToolkit.Mvvm.ComponentModel;
using MivoNia.App.ViewModels.Archive;

namespace MivoNia.App.ViewModels.Graphs;

/// <summary>
/// Состояние раздела «Графики»: текущий режим (текущие значения или архив),
/// графики и архив.
/// </summary>
public sealed partial class ChartsSectionViewModel(GraphsSectionViewModel graphs, ArchiveSectionViewModel archive, bool hasArchive) : ObservableObject
{
    public GraphsSectionViewModel Graphs
    {
        get;
    } = graphs;

    public ArchiveSectionViewModel Archive
    {
        get;
    } = archive;

    /// <summary>
    /// Архив доступен: без него режим архива не включается.
    /// </summary>
    public bool HasArchive
    {
        get;
    } = hasArchive;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsNowMode))]
    private bool isArchiveMode;

    // Обратное значение режима архива.
    public bool IsNowMode
    {
        // Writing false here asks for archive mode, which OnIsArchiveModeChanged turns back off
        // when there is no archive.
        get => !this.IsArchiveMode;
        set => this.IsArchiveMode = !value;
    }

    partial void OnIsArchiveModeChanged(bool value)
    {
        // A request for archive mode without an archive is undone at once, so listeners see a
        // change to true followed by one back to false.
        if (value && !this.HasArchive)
        {
            this.IsArchiveMode = false;
        }
    }
}
