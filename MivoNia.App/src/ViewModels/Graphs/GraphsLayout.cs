namespace MivoNia.App.ViewModels.Graphs;

/// <summary>Сохранённый вид раздела «Графики» (ui.json): окно времени, полоса мин–макс и ряды по панелям.</summary>
public sealed class GraphsLayout
{
    /// <summary>Окно просмотра, целые секунды.</summary>
    public int WindowSeconds { get; set; }

    public bool ShowBand { get; set; } = true;

    /// <summary>Панели по порядку, в каждой — её ряды.</summary>
    public List<List<GraphSeriesRef>> Panels { get; set; } = [];
}

/// <summary>Ряд графика: поток архива (источник) и канал в нём.</summary>
public sealed class GraphSeriesRef
{
    public string Stream { get; set; } = string.Empty;

    public string Channel { get; set; } = string.Empty;
}
