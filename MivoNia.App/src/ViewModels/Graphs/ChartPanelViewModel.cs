/*
 * Manages one chart panel: the series shown on it, a picker for adding or removing a source's
 * channels, and building chart data from a TrendStore. Every change to Series, including an undo,
 * goes through its CollectionChanged handler, which updates IsEmpty, the source labels and the
 * picker ticks. User edits call owner.OnPanelsChanged, and removals register an undo with the
 * owning section. Refresh rebuilds ChartSeries from the current Series and must be called again
 * after the series change.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MivoNia.Wpf.Controls;

namespace MivoNia.App.ViewModels.Graphs;

public sealed partial class ChartPanelViewModel : ObservableObject
{
    private readonly GraphsSectionViewModel owner;
    [ObservableProperty]
    private IReadOnlyList<ChartSeries> chartSeries;
    [ObservableProperty]
    private bool isPickerOpen;
    [ObservableProperty]
    private GraphSourceItem pickerSource;
    [ObservableProperty]
    private IReadOnlyList<GraphPickPart> pickerParts;
    [ObservableProperty]
    private string sourceCaption;

    public ChartPanelViewModel(GraphsSectionViewModel owner)
    {
        this.owner = owner;
        ChartSeries = Array.Empty<ChartSeries>();
        PickerParts = Array.Empty<GraphPickPart>();
        SourceCaption = string.Empty;
        // Subscribing here means every add, remove or insert refreshes IsEmpty, the labels and the
        // picker ticks.
        Series.CollectionChanged += (_, _) => OnSeriesChanged();
    }

    public GraphsSectionViewModel Owner => owner;
    public System.Collections.ObjectModel.ObservableCollection<GraphSeriesViewModel> Series { get; } = [];
    public bool IsEmpty => Series.Count == 0;

    [RelayCommand]
    private void OpenPicker() => IsPickerOpen = true;

    [RelayCommand]
    private void ToggleSeries(GraphPickItem item)
    {
        if (item == null || PickerSource == null) return;
        // A channel is on the chart when a series has the same stream id and key, so toggling
        // removes that series (with undo) or adds and persists a new one.
        var found = Series.FirstOrDefault(series => series.StreamId == PickerSource.StreamId
            && series.Key == item.Channel.Key);
        if (found != null) RemoveSeries(found);
        else Add(PickerSource, item.Channel, true);
    }

    [RelayCommand]
    private void RemoveSeries(GraphSeriesViewModel series)
    {
        if (series == null) return;
        // The index is kept for the undo so the series goes back to its old place.
        var index = Series.IndexOf(series);
        if (index < 0) return;
        Series.RemoveAt(index);
        owner.OnPanelsChanged();
        owner.ShowUndo($"С графика убрана величина «{series.FullTitle}».", () =>
        {
            // The undo does nothing if the panel itself was removed in the meantime.
            if (!owner.Panels.Contains(this)) return;
            // The index is clamped because the panel may have fewer series by now, e.g. index 3
            // with 2 series left inserts at 2.
            Series.Insert(Math.Min(index, Series.Count), series);
            owner.OnPanelsChanged();
        });
    }

    [RelayCommand]
    private void Remove()
    {
        IsPickerOpen = false;
        owner.RemovePanel(this);
    }

    internal void Add(GraphSourceItem source, GraphChannelItem channel, bool persist)
    {
        // With persist false the owner is not notified, so a caller can add several series and
        // report once.
        Series.Add(new GraphSeriesViewModel(source, channel, owner.NextColor(this)));
        if (persist) owner.OnPanelsChanged();
    }

    internal void UpdateTitles()
    {
        foreach (var series in Series)
        {
            var source = owner.FindSource(series.StreamId);
            if (source != null) series.SourceLabel = source.Label;
        }

        var picked = PickerSource;
        // The picker source is looked up again by stream id to get the current object; if it is
        // gone it becomes null and OnPickerSourceChanged empties PickerParts.
        if (picked != null) PickerSource = owner.FindSource(picked.StreamId);
        UpdateLabels();
    }

    internal void Refresh(TrendStore store, ArchiveLevel? level)
    {
        // Parameter series always use ParameterPoints; other series use archive points at the
        // given level, or live points when level is null. Parameters and Records-level series draw
        // as steps, Minutes-level series get a one-minute interval, and parameters get no minimum
        // value span.
        ChartSeries = [.. Series.Select(series => new ChartSeries
        {
            Title = series.ChartTitle, Unit = series.Unit, Color = series.Color,
            Points = series.IsParameter ? store.ParameterPoints(series.StreamId, series.Key)
                : level is { } item ? store.ArchivePoints(series.StreamId, series.Key, item)
                : store.Points(series.StreamId, series.Key),
            IsStep = series.IsParameter || level == ArchiveLevel.Records,
            Interval = !series.IsParameter && level == ArchiveLevel.Minutes
                ? TimeSpan.FromMinutes(1) : TimeSpan.Zero,
            ValueText = series.ValueText, IntegerValues = series.IsCode,
            MinimumValueSpan = series.IsParameter ? 0
                : ChartScale.MinimumSpan(series.Unit),
        })];
    }

    private void OnSeriesChanged()
    {
        OnPropertyChanged(nameof(IsEmpty));
        UpdateLabels();
        UpdatePicked();
    }

    private void UpdateLabels()
    {
        // Stream ids are compared ignoring case; with two or more sources each series shows its
        // own source and the panel caption is blank.
        var multiple = Series.Select(series => series.StreamId)
            .Distinct(StringComparer.OrdinalIgnoreCase).Count() > 1;
        foreach (var series in Series) series.ShowSource = multiple;
        // A single source becomes the panel caption; an empty panel has no caption.
        SourceCaption = multiple || Series.Count == 0 ? string.Empty
            : Series[0].SourceLabel;
    }

    private void UpdatePicked()
    {
        var source = PickerSource;
        if (source == null) return;
        foreach (var part in PickerParts)
            foreach (var item in part.Items) item.IsOn = Series.Any(series =>
                series.StreamId == source.StreamId && series.Key == item.Channel.Key);
    }

    partial void OnIsPickerOpenChanged(bool value)
    {
        // Opening the picker with no source chosen selects the owner's first source, or none if it
        // has no sources.
        if (value && PickerSource == null) PickerSource = owner.Sources.FirstOrDefault();
    }

    partial void OnPickerSourceChanged(GraphSourceItem value)
    {
        // One picker group per distinct Part, in the order parts first appear among the channels.
        PickerParts = value == null ? Array.Empty<GraphPickPart>()
            : [.. value.Channels.GroupBy(channel => channel.Part)
                .Select(part => GraphPickPart.Create(part.Key, part))];
        // The new items start unticked, so they are matched against the current series.
        UpdatePicked();
    }
}
