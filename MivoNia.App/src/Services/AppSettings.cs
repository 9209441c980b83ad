using MivoNia.App.ViewModels.Graphs;
using MivoNia.Presentation.Tiles;

namespace MivoNia.App.Services;

/// <summary>Настройки интерфейса (Settings/ui.json): окна, оформление, выбор и раскладки по группам.</summary>
public sealed class AppSettings
{
    public WindowPlacement? MainWindow { get; set; }
    /// <summary>"dark" — тёмная тема, иначе светлая.</summary>
    public string? Theme { get; set; }
    public double Scale { get; set; } = 1;
    /// <summary>Раздел, открытый при закрытии программы.</summary>
    public string? Section { get; set; }
    public bool NavCollapsed { get; set; }
    public bool FeedExpanded { get; set; }
    public string? SelectedGroup { get; set; }
    public string? SelectedDevice { get; set; }
    /// <summary>Последнее положение окна каждой панели (по ключу панели).</summary>
    public Dictionary<string, WindowPlacement> PanelPlacements { get; set; } = [];
    /// <summary>Панели, открытые отдельными окнами при закрытии программы.</summary>
    public Dictionary<string, WindowPlacement> DetachedPanels { get; set; } = [];
    /// <summary>Плитки пульта по группам.</summary>
    public Dictionary<string, List<TileLayout>> LoadTiles { get; set; } = [];
    public Dictionary<string, string> SetpointModes { get; set; } = [];
    public Dictionary<string, string> ReactiveCharacters { get; set; } = [];
    /// <summary>Группы, чьи измерения показаны в тысячах (кВт → МВт).</summary>
    public List<string> ThousandsGroups { get; set; } = [];
    /// <summary>Выбранный измеритель группы.</summary>
    public Dictionary<string, string> MeasurementSources { get; set; } = [];
    public GraphsLayout? Graphs { get; set; }
    public GraphsLayout? ArchiveGraphs { get; set; }
    public List<string>? ArchiveHiddenLanes { get; set; }
    public bool? ArchiveCommandsLane { get; set; }
    /// <summary>Свёрнутые группы параметров по модулям.</summary>
    public Dictionary<string, List<string>> CollapsedParameterGroups { get; set; } = [];
}
