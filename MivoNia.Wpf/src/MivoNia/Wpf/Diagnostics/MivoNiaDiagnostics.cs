using System.Globalization;
using System.Text;
using MivoNia.Runtime;

namespace MivoNia.Wpf.Diagnostics;

/// <summary>Состояние среды работы программы одним текстом — раздел отчёта о сбое.</summary>
public static class MivoNiaDiagnostics
{
    /// <summary>
    /// Object, each module's link and counters, state processing, active alarms, archive and trial.
    /// Only reads: it runs inside a crash report, maybe off the UI thread.
    /// </summary>
    public static string Report(MivoNiaRuntime runtime)
    {
        var culture = CultureInfo.InvariantCulture;
        var text = new StringBuilder();
        // This uses invariant culture, so times and numbers read the same on any machine.
        text.AppendLine($"Объект: {runtime.Model.Title}; модулей: {runtime.Devices.Count}");
        foreach (var device in runtime.Devices)
        {
            var state = device.State;
            var statistics = device.Statistics;
            text.AppendLine($"Модуль {device.Device.Id} «{device.Device.Name}»: {state.StatusText}"
                + (string.IsNullOrEmpty(state.Endpoint) ? string.Empty : $", {state.Endpoint}")
                + $"; последний опрос {state.LastPoll?.ToString("HH:mm:ss.fff", culture) ?? "—"}"
                + $"; неудачных подключений подряд {device.FailedAttempts}");
            text.AppendLine($"  опросов {statistics.Polls}, неудачных {statistics.FailedPolls}, тайм-аутов {statistics.Timeouts}, "
                + $"ошибок связи {statistics.IoErrors}, отказов устройства {statistics.DeviceExceptions}, "
                + $"ответ {statistics.LastRoundTrip.TotalMilliseconds.ToString("0", culture)} мс");
            // This line appears only after a failure has been recorded.
            if (device.LastFailure is { } failure)
                text.AppendLine($"  последняя ошибка {failure.Time.ToString("dd.MM HH:mm:ss", culture)}: {failure.Text}");
        }
        text.AppendLine($"Обработка состояний: обработано {runtime.Pipeline.Processed}, в очереди {runtime.Pipeline.Lag}");
        var alarms = runtime.Alarms.State.Alarms;
        text.AppendLine($"Активных аварий: {alarms.Count}");
        foreach (var alarm in alarms)
            text.AppendLine($"  {alarm.DeviceName}: {alarm.DisplayCode} {alarm.Text} (с {alarm.Since.ToString("dd.MM HH:mm:ss", culture)})");
        // With no archive, the archive line is omitted.
        if (runtime.Archive is { } archive)
            text.AppendLine($"Архив: {archive.Status.Text}; {archive.Directory}");
        // A null trials service reads as "нет". Append rather than AppendLine leaves no trailing
        // newline.
        text.Append($"Испытание идёт: {(runtime.Trials?.IsRunning == true ? "да" : "нет")}");
        return text.ToString();
    }
}
