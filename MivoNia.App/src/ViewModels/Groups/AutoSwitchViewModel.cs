/*
 * Shows whether the input's AUTO mode is on and switches it. Refresh uses the AUTO controller's
 * latest data only while the device state allows it, and derives IsOn, CanToggle and the tooltip
 * from that data. ToggleAsync asks for confirmation before enabling, sends the command and then
 * calls Refresh again. The _busy flag links the two methods: it keeps the switch disabled while a
 * command is in flight.
 */
using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MivoNia.App.ViewModels.Common;
using MivoNia.App.Services;
using MivoNia.Core;
using MivoNia.Presentation;
using MivoNia.Runtime.Control;
using MivoNia.Runtime.Groups;

namespace MivoNia.App.ViewModels.Groups;

/// <summary>
/// Выключатель режима АВТО ввода: в режиме АВТО ступенями управляет ПЛК, поддерживая нагрузку
/// на источнике по действующей уставке. <para>Состояние берёт из данных режима АВТО, команду
/// включения передаёт группе, отключения — контроллеру АВТО.
/// </para>
/// </summary>
public sealed partial class AutoSwitchViewModel : ObservableObject
{
    private readonly GroupController _group;
    private readonly InputControl _input;
    private readonly AutoController _controller;
    private readonly DialogService _dialogs;
    /// <summary>
    /// True only while ToggleAsync is sending a command. Refresh reads it so CanToggle stays false
    /// until the command finishes.
    /// </summary>
    private bool _busy;

    [ObservableProperty]
    public partial bool IsOn { get; set; }

    [ObservableProperty]
    public partial bool CanToggle { get; set; }

    [ObservableProperty]
    public partial string ToolTip { get; set; } = string.Empty;

    public StatusMessage Message { get; } = new();

    public AutoSwitchViewModel(GroupController group, InputControl input, DialogService dialogs)
    {
        _group = group;
        _input = input;
        _dialogs = dialogs;
        // Fails at construction when the input has no AUTO controller. Refresh runs last so the
        // properties hold real values before anything binds to them.
        _controller = input.Auto ?? throw new ArgumentException("У ввода нет АВТО.", nameof(input));
        Refresh();
    }

    public AutoController Controller => _controller;

    /// <summary>К какой нагрузке переходит удержание: действующая уставка режима АВТО.</summary>
    internal string TargetText()
    {
        var setpoints = _controller.Model.Setpoints.Count;
        // With no active setpoint in the data, the dialog text falls back to a generic phrase
        // instead of a number.
        if (_controller.Data?.ActiveSetpoint is not { } active)
        {
            return "по действующей уставке АВТО";
        }

        // A null or empty setpoint unit is shown as кВт.
        var unit = _controller.ActiveSetpoint.Unit is { Length: > 0 } custom ? custom : "кВт";
        // For example, with three setpoint places and ActiveNumber 2, the text ends "(действующая
        // уставка 2 из 3)".
        return setpoints > 1
            ? $"{Fmt.Kw(active)} {unit} (действующая уставка {_controller.ActiveNumber} из {setpoints})"
            : $"{Fmt.Kw(active)} {unit} (уставка АВТО)";
    }

    /// <summary>Обновляет состояние выключателя и его подсказку из последнего опроса.</summary>
    public void Refresh()
    {
        var data = _input.Device.State.CanUseData ? _controller.Data : null;
        IsOn = data?.IsOn ?? false;

        // A null block means writing is allowed. Missing data counts as a block, with its own
        // waiting text.
        var block = data is null ? "Ожидание данных АВТО от устройства." : _controller.WriteBlock;
        // Turning AUTO off stays possible even in a group that may not activate it, as long as the
        // mode is already on.
        var allowed = _group.AllowAutoActivation || IsOn;
        CanToggle = !_busy && block is null && allowed;

        // The tooltip shows the block reason first, then the group restriction, then the action
        // hint.
        ToolTip = block ?? (!allowed
            ? "Режим АВТО доступен только группе из одного ввода с АВТО."
            : IsOn
            ? "Отключить режим АВТО: ступенями снова управляет программа"
            : "Включить режим АВТО: ПЛК сам включает ступени, поддерживая на источнике нагрузку по действующей уставке");

        Message.Expire();
    }

    [RelayCommand]
    private async Task ToggleAsync()
    {
        // Без подтверждения выключатель возвращается в прежнее положение.
        var enable = !IsOn;
        if (enable && !await _dialogs.ConfirmAsync(
            "Включить режим АВТО?",
            $"Ступенями ввода «{_input.Title}» будет управлять ПЛК, поддерживая на источнике нагрузку {TargetText()}. " +
            "Ручное задание и компенсация на время режима АВТО отключаются.",
            "Включить АВТО",
            danger: false))
        {
            // IsOn has not changed, so its setter would not notify. Raising the event directly
            // makes the bound switch re-read IsOn.
            OnPropertyChanged(nameof(IsOn));
            return;
        }

        _busy = true;
        CanToggle = false;
        try
        {
            if (enable)
            {
                // Enabling goes through the group controller; disabling goes straight to the AUTO
                // controller.
                await _group.SetAutoModeAsync(true);
            }
            else
            {
                await _controller.SetAutoAsync(false);
            }

            Message.Show(enable ? "Команда включения режима АВТО передана." : "Команда отключения режима АВТО передана.",
                Tone.Success,
                10);
        }
        catch (Exception ex)
        {
            Message.Show("Не удалось изменить режим АВТО: " + ex.Message, Tone.Danger, 15);
        }
        finally
        {
            // Clearing _busy before Refresh lets CanToggle become true again. The IsOn
            // notification resyncs the switch even if the polled value has not changed yet.
            _busy = false;
            Refresh();
            OnPropertyChanged(nameof(IsOn));
        }
    }
}
