using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MivoNia.App.Services;
using MivoNia.App.ViewModels.Common;
using MivoNia.Core;
using MivoNia.Core.Model;
using MivoNia.Runtime;
using MivoNia.Runtime.Alarms;
using MivoNia.Runtime.Control;
using MivoNia.Runtime.Groups;
using MivoNia.Runtime.Journal;

namespace MivoNia.App.ViewModels.Alarms;

/// <summary>
/// Строка оперативного списка активных аварий. <see cref="Target"/> — куда перейти из строки: «Схема» группы или «Оборудование».
/// </summary>
public sealed record AlarmRowViewModel(
    string Key,
    string Device,
    string Code,
    string Text,
    string Since,
    bool Blocking,
    bool IsDescribed)
{
    /// <summary>Текст колонки «Блок.»: «да» или ничего для информационного события.</summary>
    public string BlockingText => Blocking ? "да" : string.Empty;

    /// <summary>Ссылка перехода строки (схема аппарата / оборудование модуля).</summary>
    public string Target { get; init; } = string.Empty;

    /// <summary>Подпись места перехода.</summary>
    public string PlaceText { get; init; } = string.Empty;

    /// <summary>Подпись кнопки перехода.</summary>
    public string GoText { get; init; } = "Перейти";
}

/// <summary>Строка списка неисправностей модуля.</summary>
public sealed record AlarmIssueViewModel(
    string Device,
    string Text,
    Tone Tone);

/// <summary>
/// Аварии всей установки: оперативный список активных аварий, неисправности модулей
/// и общий сброс аварий после подтверждения пользователя.
/// </summary>
public sealed partial class AlarmsPanelViewModel : PanelViewModel
{
    private readonly MivoNiaRuntime runtime;
    private readonly DialogService dialogs;

    /// <summary>Номер состояния агрегата, уже показанного в списке: список пересобирается только при его смене.</summary>
    private long sequence = -1;

    public AlarmsPanelViewModel(MivoNiaRuntime runtime, DialogService dialogs) : base("alarms", "Аварии")
    {
        this.runtime = runtime;
        this.dialogs = dialogs;
        Refresh();
    }

    /// <summary>Строки оперативного списка активных аварий.</summary>
    public ObservableCollection<AlarmRowViewModel> Alarms { get; } = new();

    /// <summary>Неисправности модулей.</summary>
    public ObservableCollection<AlarmIssueViewModel> Issues { get; } = new();

    /// <summary>Сообщение команды «Сброс аварий» рядом с командой.</summary>
    public StatusMessage Message { get; } = new();

    /// <summary>Поддерживает ли агрегат аварий сброс.</summary>
    public bool CanReset => runtime.Alarms.CanReset;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasAlarms), nameof(CanResetNow), nameof(CountSuffix))]
    public partial int Count { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanResetNow))]
    public partial bool IsResetting { get; set; }

    /// <summary>Есть ли на вкладке что показать.</summary>
    public bool HasAlarms => Count > 0;

    /// <summary>Команда доступна: есть аварии и нет уже посланного сброса.</summary>
    public bool CanResetNow => Count > 0 && !IsResetting;

    /// <summary>Хвост подписи вкладки: «Аварии (2)».</summary>
    public string CountSuffix => Count > 0 ? $" ({Count})" : string.Empty;

    /// <summary>Куда перейти из строки аварии; задаётся в месте сборки вкладки.</summary>
    public global::System.Action<string>? Navigate { get; set; }

    [ObservableProperty]
    private string summary = string.Empty;

    /// <summary>Перейти к месту аварии: «Схеме» группы, где стоит её аппарат, либо «Оборудованию».</summary>
    [RelayCommand]
    private void Open(AlarmRowViewModel? row)
    {
        // A null row does nothing, and neither does an unset Navigate.
        if (row?.Target is { } target)
        {
            Navigate?.Invoke(target);
        }
    }

    /// <summary>
    /// Перерисовать список по состоянию агрегата. Если номер состояния не сменился, список не пересобирается.
    /// </summary>
    public void Refresh()
    {
        // Expiring the message comes before the sequence check, so the reset result still times
        // out on refreshes where the alarm state has not changed.
        Message.Expire();
        var state = runtime.Alarms.State;
        // The sequence starts at -1, so the first call rebuilds both lists unless the aggregate
        // itself reports -1.
        if (state.Sequence == sequence)
        {
            return;
        }

        sequence = state.Sequence;
        Alarms.Clear();
        foreach (var alarm in state.Alarms)
        {
            var place = Place(alarm.DeviceId, alarm.Code, alarm.DeviceName);
            // The key joins device id and code: device "M1" with code "E12" gives "M1/E12".
            Alarms.Add(new AlarmRowViewModel(
                alarm.DeviceId + "/" + alarm.Code,
                alarm.DeviceName,
                alarm.DisplayCode,
                alarm.Text,
                alarm.Since.ToString("dd.MM HH:mm:ss"),
                alarm.Blocking,
                alarm.IsDescribed)
            {
                Target = place.Target,
                PlaceText = place.Text,
                GoText = place.Label,
            });
        }

        Issues.Clear();
        foreach (var issue in state.Issues)
        {
            Issues.Add(new AlarmIssueViewModel(issue.DeviceName, issue.Text, issue.Tone));
        }

        // Count is set after both lists are filled and raises HasAlarms, CanResetNow and
        // CountSuffix, so the tab caption and command see the rebuilt lists.
        Count = state.Count;
        var blocking = state.Alarms.Count(alarm => alarm.Blocking);
        // For example, 3 active alarms with 1 blocking give "Активных аварий: 3, из них
        // блокирующих: 1."
        Summary = state.Count == 0 ? "Активных аварий нет."
            : $"Активных аварий: {state.Count}" + (blocking > 0 ? $", из них блокирующих: {blocking}." : ".");
    }

    /// <summary>
    /// Где стоит аппарат модуля, чьё слово держит аварию, и куда перейти: «Схема» группы, в которую входит
    /// этот аппарат, либо «Оборудование». Если аппарат не найден, место одно: «Оборудование».
    /// </summary>
    private (string Target, string Text, string Label) Place(string deviceId, string code, string deviceName)
    {
        // The device id is matched ignoring case, but the code must match exactly. The apparatus
        // must also declare this code, so on a device with several apparatus the first one owning
        // the code is taken.
        var controller = runtime.Apparatus.FirstOrDefault(item => item.Device.Device.Id.Equals(deviceId, global::System.StringComparison.OrdinalIgnoreCase) && item.Apparatus.Alarms.Any(bit => bit.Code == code));
        if (controller is not null)
        {
            var positions = string.Join(", ", controller.Apparatus.Places.Select(place => place.Text));
            // For example, name "Q1" with places "A" and "B" gives "Q1 (A, B)". With no places,
            // the bare name is used.
            var name = positions.Length > 0 ? $"{controller.Apparatus.Name} ({positions})" : controller.Apparatus.Name;
            // The first input that belongs to any group decides the group, so the order of Inputs
            // matters.
            var group = controller.Inputs.Select(runtime.Groups.FindByInput).FirstOrDefault(group => group is not null);
            return group is not null
                ? (SourceRef.Scheme(group.Id).ToString(), $"Аппарат {name} — на «Схеме» группы «{group.Name}».", "К аппарату на «Схеме»")
                : (SourceRef.Device(deviceId).ToString(), $"Аппарат {name} модуля «{deviceName}».", "К модулю");
        }

        // Without a matching apparatus, the row always leads to the module on «Оборудование».
        return (SourceRef.Device(deviceId).ToString(), $"Модуль «{deviceName}» — «Оборудование».", "К модулю");
    }

    /// <summary>
    /// Сброс аварий: после подтверждения команда сброса отправляется устройствам, а итог показывается рядом с командой.
    /// </summary>
    [RelayCommand]
    private async Task ResetAsync()
    {
        var accepted = await dialogs.ConfirmAsync(
            "Сброс аварий",
            "Команда сброса зафиксированных аварий будет отправлена всем подключённым устройствам, для которых она задана. "
            + "Аварии, условие которых сохраняется, останутся активными.",
            "Сбросить", danger: true);
        // On cancel nothing is sent and the current message stays as it was.
        if (!accepted)
        {
            return;
        }

        // This clears CanResetNow until the reset finishes, so a second reset cannot be started
        // meanwhile.
        IsResetting = true;
        try
        {
            var report = await runtime.Alarms.ResetAsync();
            // The tone is chosen from the report text: only a report starting with this exact
            // ordinal prefix shows as Info, and any other wording shows as Warning.
            Message.Show(report, report.StartsWith("Команда сброса аварий отправлена", global::System.StringComparison.Ordinal) ? MivoNia.Core.Tone.Info : MivoNia.Core.Tone.Warning);
        }
        catch (global::System.Exception error)
        {
            // The exception is not rethrown; its text is shown beside the command.
            Message.Show(error.Message, MivoNia.Core.Tone.Danger);
        }
        finally
        {
            // This runs on success and on failure alike, so the command becomes available again
            // either way.
            IsResetting = false;
        }
    }
}

/// <summary>
/// Раздел экрана «Аварии»: активные аварии и журнал.
/// </summary>
public sealed partial class AlarmsSectionViewModel : ObservableObject
{
    public AlarmsSectionViewModel(AlarmsPanelViewModel alarms, JournalViewModel journal)
    {
        Alarms = alarms;
        Journal = journal;
    }

    /// <summary>Оперативный список активных аварий.</summary>
    public AlarmsPanelViewModel Alarms { get; }

    /// <summary>Журнал событий.</summary>
    public JournalViewModel Journal { get; }

    /// <summary>Выбранная вкладка: <see cref="ActiveTab"/> — текущие аварии, <see cref="JournalTab"/> — журнал.</summary>
    [ObservableProperty]
    public partial int SelectedTab { get; set; }

    /// <summary>Номер вкладки активных аварий.</summary>
    public const int ActiveTab = 0;

    /// <summary>Номер вкладки журнала.</summary>
    public const int JournalTab = 1;

    /// <summary>
    /// При переходе на вкладку журнала обновить журнал.
    /// </summary>
    partial void OnSelectedTabChanged(int value)
    {
        if (value == JournalTab)
        {
            // Only switching to the journal tab refreshes it; returning to the active tab does
            // nothing here.
            Journal.Refresh(visible: true);
        }
    }
}

/// <summary>Варианты фильтра журнала по уровню.</summary>
public sealed record JournalLevelOption(string Title, MivoNia.Runtime.Journal.JournalLevel? Level);
