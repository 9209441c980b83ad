using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MivoNia.App.Services;
using MivoNia.App.ViewModels.Common;
using MivoNia.Core;
using MivoNia.Core.Codes;
using MivoNia.Core.Model;
using MivoNia.Presentation;
using MivoNia.Runtime.Control;
using System.Globalization;

namespace MivoNia.App.ViewModels.Devices;

/// <summary>Строка параметра в списке управления блоком АНК.</summary>
/// <remarks>
/// Введённый текст — в <see cref="Draft"/>, выбранный код — в <see cref="SelectedCode"/>.
/// Без диалогов значение пишется в ПЛК без подтверждения.
/// </remarks>
public sealed partial class ParameterRowViewModel : ObservableObject
{
    private readonly ParameterController controller;
    private readonly ParameterModel parameter;

    /// <summary>Диалоги для подтверждения записи; <see langword="null"/> — запись без подтверждения.</summary>
    private readonly DialogService? dialogs;

    /// <summary>Признак обновления <see cref="Draft"/> самим кодом — не считать правкой человека.</summary>
    private bool refreshing;

    /// <summary>Идёт запись в ПЛК — пока она не закончена, параметр не трогают.</summary>
    private bool sending;

    /// <summary>Значение параметра в ПЛК строкой — то, с чем сравнивают ввод.</summary>
    private string plcText = string.Empty;

    /// <summary>Значение параметра в ПЛК числом — то, с чем сравнивают набор и перечень.</summary>
    private double? plcValue;

    /// <summary>Значение вместе с единицей измерения.</summary>
    [ObservableProperty]
    private string valueText = "—";

    /// <summary>Значение отдельной строкой.</summary>
    [ObservableProperty]
    private string numberText = "—";

    /// <summary>Единица измерения или имя типа.</summary>
    [ObservableProperty]
    private string shownUnit = string.Empty;

    /// <summary>Текст, введённый в строку.</summary>
    [ObservableProperty]
    private string draft = string.Empty;

    /// <summary>Выбранное название типа для параметров с кодом.</summary>
    [ObservableProperty]
    private ParameterCodeOption? selectedCode;

    /// <summary>Есть ли правка, ещё не записанная в ПЛК.</summary>
    [ObservableProperty]
    private bool isEdited;

    /// <summary>Сводка проверки; пусто, когда значение пригодно.</summary>
    [ObservableProperty]
    private string error = string.Empty;

    /// <summary>Сообщение о результате записи; пусто, когда сообщения нет.</summary>
    [ObservableProperty]
    private string message = string.Empty;

    /// <summary>Можно ли записать значение, введённое в строку.</summary>
    [ObservableProperty]
    private bool canWrite;

    /// <summary>Подсказка к кнопке записи — причина запрета, ошибка проверки или приглашение записать.</summary>
    [ObservableProperty]
    private string writeToolTip = string.Empty;

    /// <summary>Можно ли начать ввод значения в строке.</summary>
    [ObservableProperty]
    private bool canEdit;

    /// <summary>Параметр закрыт записью по сервисному паролю — ввод и комбобокс неактивны.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsNumberInput), nameof(IsCodeInput))]
    private bool isLocked;

    /// <summary>Строка проходит по фильтру поиска и показана в списке.</summary>
    [ObservableProperty]
    private bool isShown = true;

    /// <summary>Значение из сохранённого набора и отметка о расхождении.</summary>
    [ObservableProperty]
    private string savedText = string.Empty;

    /// <summary>Значение параметра в сохранённом наборе; <see langword="null"/> — набора нет, пусто — в наборе параметра нет.</summary>
    private string? saved;

    /// <summary>Значение в ПЛК отличается от сохранённого набора.</summary>
    [ObservableProperty]
    private bool differs;

    /// <param name="controller">Контроллер, через который читается и пишется параметр.</param>
    /// <param name="parameter">Параметр, показанный в строке.</param>
    /// <param name="note">Пометка для человека.</param>
    /// <param name="dialogs">Диалоги подтверждения записи; <see langword="null"/> — запись без подтверждения.</param>
    public ParameterRowViewModel(ParameterController controller, ParameterModel parameter, string? note = null,
        DialogService? dialogs = null)
    {
        this.controller = controller;
        this.parameter = parameter;
        this.dialogs = dialogs;

        // Set as a field: no change notification is raised during construction.
        isLocked = controller.IsLocked(parameter);

        Note = note ?? string.Empty;
        // Without a code list Codes is an empty array. It is fixed at construction and never
        // reloaded.
        Codes = parameter.Codes?.Values
            .Select(value => new ParameterCodeOption(value.Code, value.Text))
            .ToArray() ?? System.Array.Empty<ParameterCodeOption>();
    }

    /// <summary>Имя параметра.</summary>
    public string Name => parameter.Name;

    /// <summary>Адрес в ПЛК.</summary>
    public int Address => parameter.Address;

    /// <summary>Модель параметра, описанная в перечне.</summary>
    public ParameterModel Model => parameter;

    /// <summary>Значение из ПЛК, отформатированное для записи в набор; пусто, когда значения не пришло.</summary>
    internal string SetValue
    {
        get
        {
            if (plcValue is not double value)
                return string.Empty;

            return IsCode ? ((int)Math.Round(value)).ToString(CultureInfo.InvariantCulture) : parameter.Format(value, TextFormat.CsvCulture);
        }
    }

    /// <summary>Строка набора с адресом, именем и ожидаемым значением параметра. Значения может не быть: тогда ожидание — пустое.</summary>
    internal ParameterSetRow ToSetRow(string group) => new(parameter.Address, Name, SetValue, Unit,
        IsCode && plcValue is double value ? Shown(value) : string.Empty, group);

    /// <summary>Запоминает значение, с которым сравнивают этот параметр, — исходный сохранённый набор.</summary>
    internal void SetSaved(string? value)
    {
        saved = value;
        UpdateSaved();
    }

    /// <summary>Сравнивает значение в ПЛК с запомненным и пишет рядом со значением, в чём расхождение.</summary>
    private void UpdateSaved()
    {
        if (saved is null)
        {
            SavedText = string.Empty;
            Differs = false;
            return;
        }

        if (saved.Length == 0)
        {
            SavedText = "в наборе нет";
            Differs = false;
            return;
        }

        var current = SetValue;
        // A row with no PLC value never counts as differing. The comparison is exact text, so "3"
        // and "3.0" count as different.
        Differs = current.Length > 0 && !string.Equals(current, saved, StringComparison.Ordinal);
        // The hyphen is shown as a typographic minus, matching how values are displayed.
        var savedShown = saved.Replace('-', '−');
        // NumberStyles.None accepts digits only. A signed or fractional saved code is shown as raw
        // text rather than a code name.
        var savedSet = IsCode && int.TryParse(saved, System.Globalization.NumberStyles.None, CultureInfo.InvariantCulture, out var code) ?
            Shown(code) :
            Unit.Length > 0 ? $"{savedShown} {Unit}" : savedShown;
        SavedText = Differs ? $"в наборе: {savedSet} — отличается" : $"в наборе: {savedSet}";
    }

    /// <summary>Пометка для человека, если она указана.</summary>
    public string Note { get; }

    /// <summary>Есть ли пометка для человека.</summary>
    public bool HasNote => Note.Length > 0;

    /// <summary>Причина, по которой запись сейчас закрыта; <see langword="null"/> — запись открыта или параметр только читается.</summary>
    public string? WriteBlock => Writable ? controller.BlockOf(parameter) : null;

    /// <summary>Единица измерения из перечня.</summary>
    public string Unit => parameter.IsCode ? string.Empty : parameter.Unit;

    /// <summary>Можно ли записывать параметр в ПЛК.</summary>
    public bool Writable => parameter.ProgramWritable;

    /// <summary>Параметр пишется по сервисному паролю.</summary>
    public bool IsService => parameter.Service && Writable;

    /// <summary>Параметр задаётся кодом из перечня.</summary>
    public bool IsCode => parameter.IsCode;

    /// <summary>В строке доступен ввод числа.</summary>
    public bool IsNumberInput => Writable && !IsCode && !IsLocked;

    /// <summary>В строке доступен выбор кода.</summary>
    public bool IsCodeInput => Writable && IsCode && !IsLocked;

    /// <summary>Доступные названия типа по перечню параметров.</summary>
    public IReadOnlyList<ParameterCodeOption> Codes { get; }

    /// <summary>Подробности из перечня: регистр, тип, множитель и доступ к записи.</summary>
    public string Details
    {
        get
        {
            var parts = new List<string>
            {
                $"Регистр {parameter.Address}",
                ParameterTypes.Caption(parameter.Type)
            };
            // A scale of 1 is left out, and code parameters never show a scale.
            if (!parameter.IsCode && parameter.Scale != 1)
                parts.Add($"множитель {parameter.Scale.ToString("0.######", CultureInfo.CurrentCulture)}");

            if (parameter.IsCode && parameter.Codes is { } values)
                parts.Add($"тип «{values.Name}»");

            parts.Add(!Writable ? "только чтение" : IsService ? "запись — по сервисному паролю" : "запись разрешена");
            return string.Join(" · ", parts);
        }
    }

    /// <summary>Текстовая подсказка по допустимому диапазону из перечня.</summary>
    public string RangeText
    {
        get
        {
            // Read-only and code parameters have no numeric range to show.
            if (!Writable || IsCode)
                return string.Empty;

            var (min, max) = parameter.Limits;
            return $"Допустимо {parameter.Format(min)}…{parameter.Format(max)}{(Unit.Length > 0 ? " " + Unit : string.Empty)}";
        }
    }

    /// <summary>Подхватывает значение из ПЛК и, если нет правки, выводит его в строку.</summary>
    public void Refresh()
    {
        plcValue = controller.Value(parameter);
        // Empty when there is no value, so any non-blank input counts as an edit.
        plcText = plcValue is double current ? parameter.Format(current) : string.Empty;
        ValueText = plcValue is double value
            ? Unit.Length > 0 ? parameter.Format(value) + " " + Unit : parameter.Format(value)
            : "нет данных";
        NumberText = plcValue is double number ? parameter.Format(number) : "нет данных";
        // The unit is hidden while there is no data.
        ShownUnit = plcValue is null ? string.Empty : Unit;
        IsLocked = controller.IsLocked(parameter);
        // Правка, введённая до закрытия параметра паролем, не дождётся записи:
        // вводить и записывать его по-прежнему нельзя.
        if (IsLocked && IsEdited && !sending)
        {
            IsEdited = false;
            Error = string.Empty;
        }

        if (!IsEdited)
        {
            // The flag is raised so that the Draft and SelectedCode change handlers see a reload
            // from the PLC rather than a human edit. Without it, every refresh would mark the row
            // as edited.
            refreshing = true;
            try
            {
                Draft = plcText;
                // Stays null when the PLC value matches no option in the list.
                SelectedCode = plcValue is double code
                    ? Codes.FirstOrDefault(option => option.Code == (ushort)Math.Round(code))
                    : null;
            }
            finally
            {
                // Reset in finally so that an exception from a property setter cannot leave later
                // human input ignored.
                refreshing = false;
            }
        }

        UpdateCanWrite();
        if (saved is not null)
            UpdateSaved();
    }

    /// <summary>
    /// Разбирает введённое значение. Числовое — из текста строки; код берётся из выбранного варианта.
    /// </summary>
    private bool TryValue(out double value)
    {
        if (IsCode)
        {
            // NaN only fills the out parameter; the false return stops callers from using it.
            value = SelectedCode?.Code ?? double.NaN;
            return SelectedCode is not null;
        }

        return Fmt.TryParseNumber(Draft, out value);
    }

    /// <summary>Сообщение о проверке — пустое, когда значение подходит: подсвечивается только то, что мешает.</summary>
    private void Validate()
    {
        // An unedited row never reports an error, even if the PLC value is out of range.
        Error = IsEdited
            ? TryValue(out var value)
                ? parameter.Check(value) ?? string.Empty
                : IsCode
                    ? "Выберите значение из списка."
                    : "Введите число."
            : string.Empty;
        UpdateCanWrite();
    }

    /// <summary>Пересчитывает, можно ли вводить и записывать значение, и подсказку к кнопке записи.</summary>
    private void UpdateCanWrite()
    {
        // The block is asked for only when the parameter is writable; read-only rows have no
        // reason to block.
        var block = Writable ? controller.BlockOf(parameter) : null;
        CanEdit = Writable && block is null && !sending && !IsLocked;
        CanWrite = Writable && IsEdited && !sending && Error.Length == 0 && block is null && !IsLocked;
        // A block reason takes precedence over a validation error in the tooltip.
        WriteToolTip = block ?? (Error.Length > 0 ? Error : "Записать значение в ПЛК");
        // These two are computed properties, so they are notified by hand whenever block, Error or
        // IsEdited may have changed.
        OnPropertyChanged(nameof(InputToolTip));
        OnPropertyChanged(nameof(ShowRange));
    }

    /// <summary>Подсказка к полю ввода: причина запрета записи или допустимый диапазон.</summary>
    public string InputToolTip =>
        (Writable ? controller.BlockOf(parameter) : null) ?? (RangeText.Length > 0 ? RangeText : "Новое значение");

    /// <summary>Показывать ли диапазон: идёт правка и ошибок проверки нет.</summary>
    public bool ShowRange => IsEdited && Error.Length == 0 && RangeText.Length > 0;

    /// <summary>Значение для показа: число — с единицей, код — названием из перечня.</summary>
    private string Shown(double value)
    {
        if (IsCode)
        {
            // The value is rounded before lookup, so 2.6 selects code 3. If no option matches, the
            // bare number is shown.
            var code = (ushort)Math.Round(value);
            return Codes.FirstOrDefault(option => option.Code == code)?.Text ?? value.ToString(CultureInfo.CurrentCulture);
        }

        return Unit.Length > 0 ? $"{parameter.Format(value)} {Unit}" : parameter.Format(value);
    }

    /// <summary>
    /// Записывает введённое значение в ПЛК. Пока запись идёт, кнопки закрыты.
    /// Если есть диалоги, перед записью спрашивает подтверждение.
    /// </summary>
    [RelayCommand]
    private async Task WriteAsync()
    {
        // The value is parsed once here and used after the dialog. Later changes to Draft do not
        // affect this write.
        if (!CanWrite || !TryValue(out var value))
            return;

        if (dialogs is not null && !await dialogs.ConfirmAsync("Записать параметр в ПЛК",
                $"«{Name}»: {(plcValue is double current ? Shown(current) : "нет данных")} → {Shown(value)}?", "Записать", false,
                "Отмена"))
        {
            return;
        }

        if (!CanWrite) // Пока окно висело, блок мог начать запись, а параметр — закрыться паролем.
            return;

        // Raised before UpdateCanWrite so that CanEdit and CanWrite drop to false for the whole
        // await. That blocks a second click from starting another write.
        sending = true;
        UpdateCanWrite();
        try
        {
            await controller.WriteAsync(parameter, value);
            IsEdited = false;
            Error = string.Empty;
            Message = $"Записано в {DateTime.Now:HH:mm:ss}";
        }
        catch (Exception ex)
        {
            // On failure IsEdited stays true, so the draft survives the Refresh in finally.
            // CanWrite stays false until the draft or code changes and re-validation clears Error.
            Error = ex.Message;
        }
        finally
        {
            sending = false;
            // After a successful write IsEdited is false, so this reloads Draft and SelectedCode
            // from the PLC.
            Refresh();
        }
    }

    /// <summary>Отменяет ввод и возвращает в строку значение из ПЛК.</summary>
    [RelayCommand]
    private void Cancel()
    {
        // IsEdited is cleared first so the following Refresh overwrites the draft with the PLC
        // value.
        IsEdited = false;
        Error = string.Empty;
        Message = string.Empty;
        Refresh();
    }

    /// <summary>Снимает защиту записи: спрашивает сервисный пароль и обновляет строку.</summary>
    [RelayCommand]
    private async Task UnlockAsync()
    {
        // Refreshes only after a successful unlock, so IsLocked and the buttons are re-read.
        if (await ServiceLockViewModel.AskAsync(controller, dialogs))
            Refresh();
    }

    /// <summary>Ввод числа считают правкой, если текст отличается от значения в ПЛК.</summary>
    partial void OnDraftChanged(string value)
    {
        if (refreshing || IsCode)
            return;

        // Trimmed text is compared with the PLC text, so surrounding spaces alone are not an edit.
        // With no PLC value, plcText is empty and any non-blank text counts as an edit.
        IsEdited = value.Trim() != plcText;
        Message = string.Empty;
        Validate();
    }

    /// <summary>Выбор кода считают правкой, как и ввод числа.</summary>
    partial void OnSelectedCodeChanged(ParameterCodeOption? value)
    {
        if (refreshing || !IsCode)
            return;

        // Clearing the selection is never an edit. With no PLC value, any chosen code is an edit;
        // otherwise the choice is compared with the PLC value rounded to a code.
        IsEdited = value is not null && (plcValue is not double code || value.Code != (ushort)Math.Round(code));
        Message = string.Empty;
        Validate();
    }

    /// <summary>
    /// ShowRange depends on IsEdited, so it is re-notified here.
    /// </summary>
    partial void OnIsEditedChanged(bool value) => OnPropertyChanged(nameof(ShowRange));

    /// <summary>
    /// ShowRange also depends on Error.
    /// </summary>
    partial void OnErrorChanged(string value) => OnPropertyChanged(nameof(ShowRange));
}
