using MivoNia.Core;
using MivoNia.Core.Codes;
using MivoNia.Core.Model;
using MivoNia.Presentation.Archive;
using MivoNia.Runtime.Archive;
using MivoNia.Runtime.Groups;
using MivoNia.Runtime.Journal;

namespace MivoNia.Presentation.States;

public static class CloudLooks
{
    /// <summary>
    /// Надпись кнопки «Облако» с тоном; если часы расходятся с облачными, к ней добавляется
    /// предупреждение.
    /// </summary>
    public static TextLook Status(Cloud.Client.CloudStatus status)
    {
        // Failed and any unlisted state fall through to the generic upload-error text.
        var look = status.State switch
        {
            Cloud.Client.CloudState.NotConnected => new TextLook("Облако: не подключено", Tone.Neutral),
            Cloud.Client.CloudState.Uploaded => new TextLook("Облако: выгружено", Tone.Success),
            Cloud.Client.CloudState.Queued => new TextLook(status.QueuedBytes > 0
                ? "Облако: в очереди " + ArchiveService.FormatBytes(status.QueuedBytes)
                : "Облако: выгружается", Tone.Info),
            Cloud.Client.CloudState.Offline => new TextLook("Облако: нет интернета", Tone.Warning),
            Cloud.Client.CloudState.Refused => new TextLook(status.RefusedModules.Count == 1
                ? $"Облако не принимает данные модуля №{status.RefusedModules[0]} от этой учётки"
                : "Облако не принимает данные модулей "
                  + string.Join(", ", status.RefusedModules.Select(serial => $"№{serial}")) + " от этой учётки",
                Tone.Danger),
            Cloud.Client.CloudState.SignInAgain => new TextLook("Облако: войдите снова", Tone.Danger),
            Cloud.Client.CloudState.Held => new TextLook("Облако ждёт подтверждения: " + string.Join(", ", status.Held), Tone.Warning),
            _ => new TextLook("Облако: ошибка выгрузки", Tone.Warning),
        };
        // The drift suffix is added only in Uploaded and Queued, the states where uploads actually go
        // through. It also replaces the state's tone with Warning. Other states keep their
        // own text and tone.
        return status.ClockDifference != TimeSpan.Zero && status.State is Cloud.Client.CloudState.Uploaded or Cloud.Client.CloudState.Queued
            ? new(look.Text + " · часы расходятся", Tone.Warning) : look;
    }

    /// <summary>
    /// То, на сколько часы компьютера расходятся с облачными; пустая строка, если не расходятся.
    /// Время в архиве и испытаниях — с этого компьютера, поэтому расхождение должно быть видно
    /// вместе с просьбой поправить дату и время Windows.
    /// </summary>
    public static string Clock(TimeSpan difference)
    {
        // Returning empty here is what tells Advice to add no drift text.
        if (difference == TimeSpan.Zero)
            return string.Empty;

        // Only the size of the drift is shown, rounded to whole seconds. The direction comes from
        // the sign. For example, -2.6 s is shown as 3 s with "спешат".
        var by = TimeSpan.FromSeconds(TextFormat.Round(difference.Duration().TotalSeconds, 0));
        return $"Часы компьютера {(difference > TimeSpan.Zero ? "отстают от облака" : "спешат относительно облака")} на "
            + $"{ArchiveSearch.Duration(by)}: "
            + "время в архиве и испытаниях идёт по ним — поправьте часы Windows («Параметры → Время и язык → Дата и время → Синхронизировать сейчас»).";
    }

    public static string Queue(Cloud.Client.CloudStatus status) => status.QueuedFiles <= 0
        ? "пусто"
        : ArchiveService.FormatBytes(status.QueuedBytes)
          + $" ({status.QueuedFiles} {Files(status.QueuedFiles)})";

    public static string LastUpload(Cloud.Client.CloudStatus status, Func<DateTime, string> formatTime)
        => status.LastUploadUtc is { } uploaded ? formatTime(uploaded) : "ещё не было";

    /// <summary>
    /// Почему облако не берёт данные и что с ними будет, если ничего не исправить.
    /// </summary>
    public static string Advice(Cloud.Client.CloudStatus status)
    {
        // States not listed here give no advice of their own. They may still get the cloud error
        // and clock drift appended below.
        var text = status.State switch
        {
            Cloud.Client.CloudState.NotConnected => "Программа не входила в облако: архивы и испытания остаются только на этом компьютере.",
            Cloud.Client.CloudState.Offline => "Облако недоступно — данные копятся на диске и уйдут, когда появится интернет.",
            Cloud.Client.CloudState.Refused => "Данные этих модулей облако от этой учётки не принимает (модуль не в её аренде или вне дат аренды) — войдите учёткой, которой они видны; повтор — через сутки.",
            Cloud.Client.CloudState.SignInAgain => "Ключ этого ноутбука облако больше не принимает — войдите в облако снова.",
            Cloud.Client.CloudState.Held => "Данных за сутки больше порога облака — приём остановлен до подтверждения сотрудником MIVONIA. Данные остаются на компьютере, остальное выгружается. Архив раздувают частые быстрые окна — «Настройки → Запись архива».",
            _ => string.Empty,
        };
        //Последний ответ облака как есть — обычно там и есть настоящая причина.
        if (!string.IsNullOrWhiteSpace(status.Error)
            && status.State is Cloud.Client.CloudState.Offline or Cloud.Client.CloudState.SignInAgain or Cloud.Client.CloudState.Error)
            text = text.Length == 0 ? status.Error.Trim() : text + " " + status.Error.Trim();

        // Drift is never reported while the state is NotConnected.
        if (status.State != Cloud.Client.CloudState.NotConnected && Clock(status.ClockDifference) is { Length: > 0 } drift)
            text = text.Length == 0 ? drift : text + " " + drift;
        return text;
    }

    /// <summary>
    /// Подсказка к надписи «Облако»: очередь, последняя выгрузка и совет.
    /// </summary>
    public static string Detail(Cloud.Client.CloudStatus status, Func<DateTime, string> formatTime)
    {
        // When NotConnected, only the advice and the login hint are shown, without queue or last upload.
        if (status.State == Cloud.Client.CloudState.NotConnected)
            return Advice(status) + " Войти — «Настройки → Облако».";

        // This uses the same threshold as Queue, so an empty queue is never shown with a file
        // count.
        var queue = status.QueuedFiles > 0 ? "В очереди: " + Queue(status) : "Очередь пуста";
        var last = status.LastUploadUtc is { } uploaded ? "последняя выгрузка " + formatTime(uploaded) : "выгрузок ещё не было";
        var head = $"{queue}, {last}.";

        var action = Advice(status);

        return action.Length == 0 ? head : head + " " + action;
    }

    /// <summary>
    /// This follows the Russian plural rule. For example, 1 and 21 give "файл", 2 to 4 and 22 to 24
    /// give "файла", and 0, 5 to 20 and 111 give "файлов".
    /// </summary>
    private static string Files(int count)
    {
        var last = count % 10;
        var lastTwo = count % 100;
        if (last == 1 && lastTwo != 11)
            return "файл";
        return last is >= 2 and <= 4 && lastTwo is not (>= 12 and <= 14) ? "файла" : "файлов";
    }
}

public static class GroupLooks
{
    /// <summary>
    /// Слово под кругом группы: связь подключённых, идёт ли испытание, доступно ли управление и
    /// готовность всех к старту.
    /// </summary>
    public static TextLook Status(GroupState state, bool trialRunning)
    {
        // A group with no members also counts as zero connected, so it shows "нет связи".
        var connected = state.Members.Count(member => member.Connected);

        // The checks are ordered by priority. No link outranks a running trial, which outranks a
        // control block.
        if (connected == 0)
            return new TextLook("нет связи", Tone.Danger);

        if (trialRunning)
            return new TextLook("идёт испытание", Tone.Accent);

        if (!state.CanControl)
            return new TextLook("управление недоступно", state.BlockTone);

        // The group is ready only when every member is connected and there is no non-remote
        // warning. In auto mode the word is left empty but the tone stays Success.
        return state.NonRemoteWarning is null && connected >= state.Members.Count
            ? new TextLook(state.IsAutoMode ? string.Empty : "готова", Tone.Success)
            : new TextLook("частично", Tone.Warning);
    }

    /// <summary>
    /// Порядок фаз группы с тоном; «—», пока не пришли данные хоть одного устройства.
    /// </summary>
    public static TextLook PhaseOrder(Core.Codes.PhaseOrder order, bool hasData) => new(
        hasData ? order.ToText() : "—",
        order switch
        {
            Core.Codes.PhaseOrder.Abc => Tone.Success,
            Core.Codes.PhaseOrder.Cba => Tone.Warning,
            Core.Codes.PhaseOrder.NoData => Tone.Neutral,
            _ => Tone.Danger,
        });

    /// <summary>
    /// Связь устройства; без связи — с кодом аварии.
    /// </summary>
    public static TextLook Instrument(bool? online, AlarmBitModel bit) => online switch
    {
        true => new("на связи", Tone.Success),
        false => new($"нет связи (авария {bit.DisplayCode})", Tone.Danger),
        _ => new("нет данных", Tone.Neutral),
    };
}

public static class JournalLooks
{
    /// <summary>
    /// Тон записи журнала по её уровню.
    /// </summary>
    public static Tone ToneOf(JournalLevel level) => level switch
    {
        JournalLevel.Alarm => Tone.Danger,
        JournalLevel.Warning => Tone.Warning,
        JournalLevel.Service => Tone.Accent,
        _ => Tone.Neutral,
    };
}

/// <summary>Текст с тоном.</summary>
public readonly record struct TextLook(string Text, Tone Tone);

public sealed record PortsLook(
    string ControlText, Tone ControlTone,
    string SharedText, bool CanTakeControl, string TakeControlHint);
