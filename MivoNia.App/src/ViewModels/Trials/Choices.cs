/*
 * View-model items for wizard selections: each wraps a core value with a caption and passes
 * changes of its observable flag to a callback supplied by the owner. A fan supply choice reports
 * only becoming selected, while a program option reports every toggle.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using MivoNia.Core.Trials;

namespace MivoNia.App.ViewModels.Trials;

/// <summary>Choice of fan supply in trial wizard.</summary>
public sealed partial class FanSupplyChoice(FanSupply supply, Action selected) : ObservableObject
{
    private readonly Action onSelected = selected;

    public FanSupply Supply { get; } = supply;

    public string Title { get; } = FanSupplies.Caption(supply);

    [ObservableProperty]
    private bool isSelected;

    partial void OnIsSelectedChanged(bool value)
    {
        // Deselection stays silent, so the owner hears only of the new pick.
        if (value)
        {
            onSelected();
        }
    }
}

/// <summary>Checkable program option in trial wizard.</summary>
public sealed partial class ProgramOptionChoice(ProgramOption option, Action changed) : ObservableObject
{
    private readonly Action onChanged = changed;

    public string Key { get; } = option.Key;

    public string Caption { get; } = option.Caption;

    [ObservableProperty]
    private bool isChecked;

    partial void OnIsCheckedChanged(bool value) => onChanged();
}
