/*
 * Holds the data shapes for an archive view: search prefix options, lane visibility filters,
 * timeline event rows and day or period choices. Only the lane filter raises change notification,
 * through the IsVisible property generated from its field.
 */
using System;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using MivoNia.Wpf.Controls;
namespace MivoNia.App.ViewModels.Archive;
public sealed record SearchPartOption(string Prefix, string Title);
public sealed partial class ArchiveLaneFilter : ObservableObject
{
    [ObservableProperty] private bool isVisible;
    /// <summary>
    /// Filters start visible, and LaneTitle falls back to Title when no lane title is given.
    /// </summary>
    public ArchiveLaneFilter(int index, string title, string hint, Color color, string? laneTitle = null) { Index = index; Title = title; LaneTitle = laneTitle ?? title; Hint = hint; Color = color; Brush = Frozen(color); IsVisible = true; }
    public int Index { get; } public string Title { get; } public string LaneTitle { get; } public string Hint { get; } public Color Color { get; } public SolidColorBrush Brush { get; }
    /// <summary>
    /// A frozen brush is read-only, so WPF can share it and use it from any thread.
    /// </summary>
    private static SolidColorBrush Frozen(Color color) { var b = new SolidColorBrush(color); b.Freeze(); return b; }
}
public sealed record ArchiveEventRow(DateTime Time, string TimeText, string Kind, SolidColorBrush KindBrush, string Text, TimelineItem Item);
public sealed record ArchiveDayOption(DateOnly Day, string Title, bool IsPeriod = false);
