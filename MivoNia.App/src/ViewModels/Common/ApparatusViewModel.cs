/*
 * Keeps the on-screen state and the command card of one switchboard apparatus in step with its
 * runtime controller, and sends that apparatus's control command. Refresh asks ApparatusLooks for
 * the complete look, built from the controller, the in-flight send flag and whether an error
 * message is showing, and copies it into the bound properties. SendAsync asks for confirmation
 * through DialogService, sends through the controller and then calls Refresh. The sending flag and
 * Message are shared by both, so a send is reflected in every look computed while it runs.
 */
using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MivoNia.App.Services;
using MivoNia.Core;
using MivoNia.Core.Codes;
using MivoNia.Core.Model;
using MivoNia.Presentation.States;
using MivoNia.Runtime.Control;
using MivoNia.Wpf.Controls;

namespace MivoNia.App.ViewModels.Common;

/// <summary>Аппарат щита: состояние на схеме, карточка, отправка команд.</summary>
public sealed partial class ApparatusViewModel : ObservableObject
{
    private readonly ApparatusController apparatus;
    private readonly DialogService dialogs;
    /// <summary>
    /// True only while SendAsync awaits the controller, so that looks computed meanwhile can show
    /// the send in progress.
    /// </summary>
    private bool sending;
    /// <summary>
    /// Counts only the Refresh calls made while switching, and drives the blinking.
    /// </summary>
    private int blink;

    [ObservableProperty] private string positionText = "Нет данных";
    [ObservableProperty] private Tone positionTone;
    [ObservableProperty] private string statusText = "—";
    [ObservableProperty] private Tone statusTone;
    [ObservableProperty] private string statusToolTip = "Нет данных";
    [ObservableProperty] private string stateText = "Нет данных";
    [ObservableProperty] private Tone tone;
    [ObservableProperty] private string shortText = "Нет данных";
    [ObservableProperty] private string details = string.Empty;

    [ObservableProperty] private SwitchDrawState breakerDraw = SwitchDrawState.Unknown;
    [ObservableProperty] private SwitchDrawState earthingDraw;
    [ObservableProperty] private bool dimmed;
    [ObservableProperty] private double opacity = 1;
    [ObservableProperty] private bool isEarthed;

    [ObservableProperty] private string voltageText = string.Empty;
    [ObservableProperty] private string voltageToolTip = string.Empty;

    [ObservableProperty] private bool canCommand;
    [ObservableProperty] private string commandText = "Включить";
    [ObservableProperty] private string commandToolTip = string.Empty;
    [ObservableProperty] private string message = string.Empty;
    [ObservableProperty] private string blockText = string.Empty;
    [ObservableProperty] private bool isLocked;
    [ObservableProperty] private bool showCommand;

    /// <param name="apparatus">Контроллер аппарата среды исполнения.</param>
    public ApparatusViewModel(ApparatusController apparatus, DialogService dialogs)
    {
        this.apparatus = apparatus;
        this.dialogs = dialogs;
        // Fixed at construction and never rechecked.
        HasCommand = apparatus.Apparatus.Command != null;
        // An apparatus with no earthing starts as None and is never drawn as Unknown.
        earthingDraw = apparatus.Apparatus.Earthing == null
            ? SwitchDrawState.None : SwitchDrawState.Unknown;
    }

    /// <summary>Контроллер аппарата.</summary>
    public ApparatusController Controller => apparatus;

    /// <summary>Модель аппарата.</summary>
    public ApparatusModel Model => apparatus.Apparatus;

    /// <summary>Расположение аппарата среди экранов конфигурации.</summary>
    public ApparatusView View => Model.View;

    /// <summary>Ключ расположения для группировки.</summary>
    public string ViewKey => ApparatusViews.ToKey(View);

    /// <summary>Полное имя аппарата.</summary>
    public string Name => Model.Name;

    /// <summary>Место в оборудовании (для карточки аппарата).</summary>
    public string PlaceText => Model.PlaceText;

    /// <summary>Заголовок карточки: место и имя.</summary>
    public string Title => ApparatusLooks.Title(apparatus);

    /// <summary>Есть ли у аппарата команда управления.</summary>
    public bool HasCommand { get; }

    /// <summary>Есть ли видимое заземление.</summary>
    public bool HasEarthing => Model.Earthing != null;

    /// <summary>Есть ли на схеме напряжение.</summary>
    public bool HasVoltage => Model.Value("voltage") != null;

    /// <summary>Обновляет оформление аппарата по состоянию обмена.</summary>
    public void Refresh()
    {
        // A non-empty Message, such as the last send error, is passed to the look as a flag.
        var look = ApparatusLooks.Of(apparatus, sending, Message.Length > 0);

        PositionText = look.PositionText;
        PositionTone = look.PositionTone;
        StateText = look.StateText;
        Tone = look.Tone;
        ShortText = look.ShortText;
        StatusText = look.StatusText;
        StatusTone = look.StatusTone;
        StatusToolTip = look.StatusToolTip;
        Details = look.Details;

        BreakerDraw = look.Position switch
        {
            ApparatusPosition.Off => SwitchDrawState.Open,
            ApparatusPosition.On => SwitchDrawState.Closed,
            ApparatusPosition.SwitchingOn or ApparatusPosition.SwitchingOff => SwitchDrawState.Moving,
            _ => SwitchDrawState.Unknown,
        };
        // Without data, only apparatus that have earthing show Unknown. With data, a null Earthed
        // hides the earthing switch even when the model has one.
        EarthingDraw = !look.HasData
            ? (HasEarthing ? SwitchDrawState.Unknown : SwitchDrawState.None)
            : look.Earthed is null ? SwitchDrawState.None
            : look.Earthed == true ? SwitchDrawState.Closed : SwitchDrawState.Open;
        // Because of &&, blink advances only while switching. Counts 0–4 draw at full opacity and
        // 5–9 dimmed, so the apparatus blinks over a cycle of ten refreshes.
        Dimmed = look.Switching && !(blink++ % 10 < 5);
        Opacity = Dimmed ? 0.35 : 1;
        IsEarthed = look.Earthed == true;

        // With no voltage on the diagram, the voltage texts stay empty.
        if (HasVoltage)
        {
            VoltageText = look.VoltageText;
            VoltageToolTip = look.VoltageToolTip;
        }
        CommandText = look.CommandText;
        CanCommand = look.CanCommand;
        CommandToolTip = look.CommandToolTip;
        BlockText = look.BlockText;
        IsLocked = look.IsLocked;
        ShowCommand = look.ShowCommand;
    }

    /// <summary>
    /// The toolkit generates SendCommand from this method.
    /// </summary>
    [RelayCommand]
    private async Task SendAsync()
    {
        if (apparatus.AvailableCommand is not { } command) return;

        // Load confirmation applies only to switching on, and only when the model requests it.
        var underLoad = command == ApparatusCommand.On && Model.ConfirmUnderLoad;
        // The load is read before the first dialog, so a known load goes straight into the
        // under-load confirmation.
        var load = underLoad ? apparatus.LoadText() : null;
        if (!await AskAsync(load is null
                ? ApparatusLooks.Confirm(apparatus, command)
                : ApparatusLooks.ConfirmUnderLoad(apparatus, load))) return;

        // If no load was known before the dialog but one is reported after it, a second
        // confirmation is asked, this time with that load.
        if (load is null && underLoad && apparatus.LoadText() is { } probed)
        {
            load = probed;
            if (!await AskAsync(ApparatusLooks.ConfirmUnderLoad(apparatus, load))) return;
        }

        sending = true;
        // Clearing the old error before sending keeps it from affecting looks during the send.
        Message = string.Empty;
        try
        {
            await apparatus.SendCommandAsync(command, load);
        }
        catch (Exception ex)
        {
            // The exception is not rethrown. Its message becomes the card text and is passed into
            // the next look.
            Message = ex.Message;
        }
        finally
        {
            sending = false;
            // Runs on success, failure or exception, so the look never stays in the sending state.
            Refresh();
        }
    }

    /// <summary>
    /// Forwards the title, text, button and danger flag unchanged. The dialog's result decides
    /// whether SendAsync continues.
    /// </summary>
    private Task<bool> AskAsync(Confirmation confirmation)
        => dialogs.ConfirmAsync(confirmation.Title, confirmation.Text,
            confirmation.Button, confirmation.Danger);
}
