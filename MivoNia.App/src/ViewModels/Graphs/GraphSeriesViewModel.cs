/*
 * Describes one plotted series: a fixed stream id, channel and colour, and captions built from the
 * channel's title, unit and part, plus the source label when requested. Caption follows
 * ShowSource, FullTitle always names the source, and ChartTitle leaves out the unit.
 */
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;

namespace MivoNia.App.ViewModels.Graphs;

public sealed partial class GraphSeriesViewModel : ObservableObject
{
    private readonly GraphChannelItem channel;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Caption), nameof(FullTitle))]
    private string sourceLabel;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Caption))]
    private bool showSource;

    public GraphSeriesViewModel(
        GraphSourceItem source, GraphChannelItem channel, Color color)
    {
        this.channel = channel;
        StreamId = source.StreamId;
        SourceLabel = source.Label;
        Color = color;
        Brush = new SolidColorBrush(color);
        // A frozen brush is read-only and can be used across threads.
        Brush.Freeze();
    }

    public string StreamId { get; }
    public string Key => channel.Key;
    public string Unit => channel.Unit;
    public bool IsParameter => channel.IsParameter;
    public Func<double, string> ValueText => channel.ValueText;
    public bool IsCode => channel.IsCode;
    public Color Color { get; }
    public SolidColorBrush Brush { get; }
    /// <summary>
    /// Example: title "Flow", unit "m3", part "A" with ShowPart on, source "S1" and ShowSource on
    /// gives "Flow, m3 · S1 · A".
    /// </summary>
    public string Caption => Join(Quantity, Where(ShowSource));
    public string FullTitle => Join(Quantity, Where(true));
    public string ChartTitle => Join(channel.Title, Where(ShowSource));
    private string Quantity => channel.Unit.Length <= 0
        ? channel.Title : $"{channel.Title}, {channel.Unit}";

    private string Where(bool withSource) => Join(
        withSource ? SourceLabel : string.Empty,
        channel.ShowPart ? channel.Part : string.Empty);

    /// <summary>
    /// Empty pieces are dropped, so no stray separator appears: ("", "A") gives "A".
    /// </summary>
    private static string Join(string first, string second) =>
        first.Length == 0 ? second
            : second.Length == 0 ? first : $"{first} · {second}";
}
