/*
 * Shows overlay dialogs inside app windows and the standard save, open and folder pickers. An
 * OverlayDialog holds its texts and tone, and its Confirm, Alternative and Cancel commands
 * complete a TaskCompletionSource exposed as Result. ShowAsync puts the dialog on an overlay host,
 * waits for Result, then clears the host's slot. The host is the active window's DataContext when
 * that is an IOverlayHost, and otherwise the host passed to SetMainHost. A password dialog stays
 * open until its check callback returns null.
 */
using Microsoft.Win32;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MivoNia.Core;
namespace MivoNia.App.Services;
public sealed partial class OverlayDialog(
    string title, string message, string confirmText, string cancelText, Tone tone, string alternativeText = "", bool confirmIsSafe = false,
    Func<string, Task<string?>>? passwordCheck = null) : ObservableObject
{
    /// <summary>
    /// Whichever command completes first decides the result, because TrySetResult ignores later
    /// calls, so each dialog resolves once.
    /// </summary>
    private readonly TaskCompletionSource<DialogChoice> completion = new();
    public string Title { get; } = title;
    public string Message { get; } = message;
    public string ConfirmText { get; } = confirmText;
    public string CancelText { get; } = cancelText;
    public Tone Tone { get; } = tone;
    public bool IsDanger => Tone == Tone.Danger;
    public bool ConfirmIsSafe { get; } = confirmIsSafe;
    public bool IsDangerConfirm => IsDanger && !ConfirmIsSafe;
    public bool HasCancel => CancelText.Length > 0;
    public string AlternativeText { get; } = alternativeText;
    public bool HasAlternative => AlternativeText.Length > 0;
    /// <summary>
    /// A danger dialog with a cancel button makes cancel the default. An inform dialog has empty
    /// CancelText, so confirm stays the default even in Danger tone.
    /// </summary>
    public bool CancelIsDefault => IsDanger && HasCancel;
    public bool ConfirmIsDefault => !CancelIsDefault;
    // Кнопка подтверждения получает фокус по умолчанию, кроме диалога с паролем.
    public bool ConfirmFocus => ConfirmIsDefault && !HasPassword;
    public bool HasPassword => passwordCheck is not null;
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ConfirmCommand))]
    private bool isChecking;
    [ObservableProperty]
    private string password = string.Empty;
    [ObservableProperty]
    private string error = string.Empty;
    // Ввод пароля сбрасывает ошибку предыдущей попытки; очистка поля её не трогает.
    partial void OnPasswordChanged(string value) { if (value.Length > 0) Error = string.Empty; }
    public Task<DialogChoice> Result => completion.Task;
    [RelayCommand(CanExecute = nameof(CanConfirm))]
    private async Task Confirm()
    {
        // Without a password check, confirm resolves at once.
        if (passwordCheck is null) { completion.TrySetResult(DialogChoice.Confirm); return; }
        // While IsChecking is true, CanConfirm turns ConfirmCommand off, so the same password
        // can't be sent twice; finally turns it back on even if the check throws.
        IsChecking = true;
        try
        {
            // The callback returns null on success, or else the message to show. The field is
            // cleared either way, so a wrong password must be typed again.
            var error = await passwordCheck(Password);
            Password = string.Empty;
            // Password is cleared before Error is set, and clearing never resets Error, so the new
            // message stays visible.
            if (error is null) completion.TrySetResult(DialogChoice.Confirm);
            else Error = error;
        }
        finally { IsChecking = false; }
    }
    private bool CanConfirm() => !IsChecking;
    [RelayCommand]
    private void Alternative() => completion.TrySetResult(DialogChoice.Alternative);
    [RelayCommand]
    private void Cancel() => completion.TrySetResult(DialogChoice.Cancel);
}
public sealed class DialogService
{
    /// <summary>
    /// ShowAsync falls back to this host when no active window is a host; with neither, every
    /// dialog returns Cancel.
    /// </summary>
    private IOverlayHost? mainHost;
    public void SetMainHost(IOverlayHost host) => mainHost = host;
    public async Task<bool> ConfirmAsync(string title, string message, string confirmText = "Подтвердить", bool danger = false, string cancelText = "Отмена")
    {
        // No alternative text is passed, so the result can only be Confirm or Cancel, and only
        // Confirm gives true.
        return await ShowAsync(new OverlayDialog(title, message, confirmText, cancelText, danger ? Tone.Danger : Tone.Success)) == DialogChoice.Confirm;
    }
    public Task<DialogChoice> ChooseAsync(string title, string message, string confirmText, string alternativeText, bool danger = true, string cancelText = "Отмена", bool safeConfirm = false)
    {
        return ShowAsync(new OverlayDialog(title, message, confirmText, cancelText, danger ? Tone.Danger : Tone.Success, alternativeText, safeConfirm));
    }
    public Task InformAsync(string title, string message, Tone tone = Tone.Accent)
    {
        // The empty cancel text hides the cancel button, leaving a single close button.
        return ShowAsync(new OverlayDialog(title, message, "Закрыть", string.Empty, tone));
    }
    public async Task<bool> AskPasswordAsync(string title, string message, string confirmText, Func<string, Task<string?>> check)
    {
        return await ShowAsync(new OverlayDialog(title, message, confirmText, "Отмена", Tone.Success, passwordCheck: check)) == DialogChoice.Confirm;
    }
    public string? SaveFile(string filter, string fileName, string title = "Сохранить")
    {
        var dialog = new SaveFileDialog
        {
            Filter = filter,
            FileName = fileName,
            Title = title,
            AddExtension = true
        };
        // The active window owns the picker if there is one, otherwise MainWindow; with no
        // Application both are null.
        var ownerWindow = Application.Current?.Windows.OfType<Window>().FirstOrDefault(window => window.IsActive) ?? Application.Current?.MainWindow;
        return dialog.ShowDialog(ownerWindow) == true ? dialog.FileName : null;
    }
    public string? OpenFile(string filter, string title)
    {
        var dialog = new OpenFileDialog { Filter = filter, Title = title, CheckFileExists = true };
        var ownerWindow = Application.Current?.Windows.OfType<Window>().FirstOrDefault(window => window.IsActive) ?? Application.Current?.MainWindow;
        return dialog.ShowDialog(ownerWindow) == true ? dialog.FileName : null;
    }
    public string? SelectFolder(string title)
    {
        var dialog = new OpenFolderDialog { Title = title };
        var ownerWindow = Application.Current?.Windows.OfType<Window>().FirstOrDefault(window => window.IsActive) ?? Application.Current?.MainWindow;
        return dialog.ShowDialog(ownerWindow) == true ? dialog.FolderName : null;
    }
    private async Task<DialogChoice> ShowAsync(OverlayDialog dialog)
    {
        var activeWindow = Application.Current?.Windows.OfType<Window>().FirstOrDefault(window => window.IsActive);
        var host = activeWindow?.DataContext as IOverlayHost ?? mainHost;
        // Without a host, ConfirmAsync and AskPasswordAsync return false.
        if (host is null) return DialogChoice.Cancel;
        // A host shows one dialog at a time. A dialog already open is cancelled first, so whoever
        // awaits it receives Cancel.
        host.Dialog?.CancelCommand.Execute(null);
        host.Dialog = dialog;
        // Finally clears the slot only if it still holds this dialog, so a dialog that was
        // replaced doesn't remove the one that followed it.
        try { return await dialog.Result; }
        finally { if (ReferenceEquals(host.Dialog, dialog)) host.Dialog = null; }
    }
}
