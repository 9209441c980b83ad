/*
 * Builds the checkable tree used to pick what to export. Each source item groups its archive
 * stream's parameters by their Group value into groups of parameter items. A change to one item's
 * IsChecked travels up through the group's Changed event to the source. The source then refreshes
 * that group's tri-state and count and its own Summary. Bulk changes made through a group's
 * IsChecked setter silence the per-item events and raise Changed once at the end.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using MivoNia.Core.Archive;
using MivoNia.Presentation.Archive;

namespace MivoNia.App.ViewModels.Archive;

/// <summary>
/// Pairs the caption shown for a time step with the step itself.
/// </summary>
public sealed record ExportStepOption(string Title, TimeSpan Step);

public sealed partial class ExportParameterItem : ObservableObject
{
    /// <summary>
    /// Every parameter starts checked and visible.
    /// </summary>
    public ExportParameterItem(ArchiveParameter parameter)
    {
        Parameter = parameter;
        isChecked = true;
        isVisible = true;
    }

    public ArchiveParameter Parameter { get; }

    public string Title { get => Parameter.Display; }

    [ObservableProperty]
    private bool isChecked;

    [ObservableProperty]
    private bool isVisible;
}

public sealed partial class ExportParameterGroup : ObservableObject
{
    /// <summary>
    /// True while the IsChecked setter writes every item, so the item handler stays silent and the
    /// setter raises Changed once instead of once per item.
    /// </summary>
    private bool updating;

    public ExportParameterGroup(string title, IReadOnlyList<ExportParameterItem> items)
    {
        Title = title;
        Items = items;

        void OnChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Only IsChecked changes count; visibility changes made by filtering raise nothing.
            if (e.PropertyName == nameof(ExportParameterItem.IsChecked) && !updating)
            {
                Changed?.Invoke();
            }
        }

        foreach (ExportParameterItem item in items)
        {
            item.PropertyChanged += OnChanged;
        }
    }

    public string Title { get; }

    public IReadOnlyList<ExportParameterItem> Items { get; }

    /// <summary>Вызывается, когда параметры группы отметили отдельно: источник пересчитывает итог.</summary>
    public event Action? Changed;

    /// <summary>Сколько параметров отмечено из всех.</summary>
    public string CountText => $"{Items.Count(item => item.IsChecked)} из {Items.Count}";

    /// <summary>
    /// Тройной флаг группы: все, часть или ни одного выбрано. Отметка переносится
    /// на все параметры; неопределённое значение выбирает все.
    /// </summary>
    public bool? IsChecked
    {
        get
        {
            // All checked gives true, some gives null, none gives false: 3 of 5 checked reads
            // null. An empty group reads true, since All holds on no items.
            return Items.All(item => item.IsChecked)
                ? true
                : Items.Any(item => item.IsChecked)
                    ? null
                    : false;
        }
        set
        {
            updating = true;
            try
            {
                foreach (ExportParameterItem item in Items)
                {
                    // Null, the indeterminate state, marks every item, as the summary says.
                    item.IsChecked = value ?? true;
                }
            }
            finally
            {
                updating = false;
            }

            // Raised even when no item actually changed value, so the owning source always
            // refreshes after a bulk set.
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// The group never refreshes IsChecked and CountText by itself; the owning source calls this
    /// from its Changed handler, and the export view model calls it after restoring or setting
    /// marks directly.
    /// </summary>
    internal void Notify()
    {
        OnPropertyChanged(nameof(IsChecked));
        OnPropertyChanged(nameof(CountText));
    }

    [ObservableProperty]
    private bool isExpanded;

    [ObservableProperty]
    private bool isVisible = true;
}

/// <summary>
/// Один источник архива и его группы параметров со своим числом параметров
/// и отметкой «выгружать».
/// </summary>
public sealed partial class ExportSourceItem : ObservableObject
{
    public ExportSourceItem(ArchiveStreamInfo stream)
    {
        Stream = stream;
        // GroupBy keeps the order in which each group first appears among the stream's parameters,
        // and parameters keep their order within a group.
        Groups = stream.Parameters
            .GroupBy(parameter => parameter.Group)
            .Select(group => new ExportParameterGroup(group.Key,
                group.Select(parameter => new ExportParameterItem(parameter)).ToArray()))
            .ToArray();

        foreach (ExportParameterGroup group in Groups)
        {
            // Each handler refreshes only the group that raised the event, then this source's
            // Summary.
            group.Changed += () =>
            {
                group.Notify();
                OnPropertyChanged(nameof(Summary));
            };
        }
    }

    public ArchiveStreamInfo Stream { get; }

    public IReadOnlyList<ExportParameterGroup> Groups { get; }

    /// <summary>
    /// Enumerated anew on each access, so Summary counts always reflect the current marks.
    /// </summary>
    public IEnumerable<ExportParameterItem> Items => Groups.SelectMany(group => group.Items);

    /// <summary>Итог для панели источников: параметров выбрано из всех.</summary>
    public string Summary => IsChecked
        ? $"параметров: {Items.Count(item => item.IsChecked)} из {Items.Count()}"
        : "не выгружается";

    /// <summary>
    /// Unchecking a source leaves its parameter marks untouched; Summary then only reports that it
    /// is not exported.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Summary))]
    private bool isChecked = true;

    [ObservableProperty]
    private bool isExpanded;

    /// <summary>
    /// Goes through each group's setter, so every group raises Changed once and the source Summary
    /// is refreshed.
    /// </summary>
    internal void SetAll(bool value)
    {
        foreach (ExportParameterGroup group in Groups)
        {
            group.IsChecked = value;
        }
    }
}
