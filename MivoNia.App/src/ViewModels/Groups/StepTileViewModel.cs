/*
 * Keeps the display state of one step tile, rebuilt by Refresh from the step data, a pending
 * value, the hidden flag and a hide block through StepLooks.Of. Its two commands hand the work to
 * the owner view model and guard against re-entry with the busy and hideBusy flags. Each command
 * clears its Can flag before awaiting, and only a later Refresh can set it again.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MivoNia.Core;
using MivoNia.Core.Codes;
using MivoNia.Core.Model;
using MivoNia.Presentation.States;

namespace MivoNia.App.ViewModels.Groups;

/// <summary>Плитка одной ступени: строка состояния, тон, счётчик и команды
/// включения и скрытия ступени.</summary>
public sealed partial class StepTileViewModel(
    InputStepsViewModel owner, int index, int number, string powerText, string kindText,
    bool hasCounter) : ObservableObject
{
    /// <summary>
    /// Set while ToggleAsync awaits the owner, so a Refresh that runs during that await still
    /// leaves CanToggle false.
    /// </summary>
    private bool busy;

    /// <summary>Идёт скрытие либо показ ступени; сбрасывается в `finally` команды.</summary>
    private bool hideBusy;

    public int Index { get; } = index;

    public int Number { get; } = number;

    public string PowerText { get; } = powerText;

    public string KindText { get; } = kindText;

    public bool HasCounter { get; } = hasCounter;

    public bool HasHideMenu => owner.HasHideMask;

    [ObservableProperty]
    private string stateText = "Нет данных";

    [ObservableProperty]
    private string counterText = string.Empty;

    [ObservableProperty]
    private string toolTip = string.Empty;

    [ObservableProperty]
    private string hideMenuText = "Скрыть ступень";

    [ObservableProperty]
    private string hideToolTip = string.Empty;

    public void Refresh(StepData? step, bool? pending = null, bool hidden = false,
        string? hideBlock = null)
    {
        StepLook look = StepLooks.Of(step, pending, hidden, hideBlock);
        // A missing step is treated as NoData, so the availability check below fails and the tile
        // cannot be toggled.
        var state = step?.State ?? StepState.NoData;

        StateText = look.StateText;
        Tone = look.Tone;
        CounterText = look.CounterText;
        IsHidden = hidden;
        // All five conditions must hold; for example, an available step that is hidden or has a
        // pending value still cannot be toggled.
        CanToggle = !busy && pending is null && owner.CanToggle
                    && StateTexts.IsAvailable(state)
                    && !hidden;
        ToolTip = look.ToolTip;
        HideMenuText = look.HideMenuText;
        // Hiding needs step data and no hide block, but unlike toggling it ignores pending values.
        CanHide = !hideBusy && step is not null && hideBlock is null;
        HideToolTip = look.HideToolTip;
    }

    [ObservableProperty]
    private Tone tone;

    [RelayCommand]
    private async Task ToggleHiddenAsync()
    {
        if (!CanHide)
        {
            return;                      // повторный вызов гасит CanHide раньше await
        }
        hideBusy = true;
        CanHide = false;
        try
        {
            // Passes the opposite of the current state, so a hidden tile asks to be shown.
            await owner.SetHiddenAsync(this, !IsHidden);
        }
        finally
        {
            hideBusy = false;
        }
    }

    [ObservableProperty]
    private bool canToggle;

    [ObservableProperty]
    private bool isHidden;

    [ObservableProperty]
    private bool canHide;

    [RelayCommand]
    private async Task ToggleAsync()
    {
        if (!CanToggle)
        {
            return;          // повторный вызов команды гасит CanToggle раньше await
        }
        busy = true;
        CanToggle = false;
        try
        {
            await owner.ToggleAsync(this);
        }
        finally
        {
            // Only the flag is reset here; CanToggle stays false until the next Refresh.
            busy = false;
        }
    }
}
