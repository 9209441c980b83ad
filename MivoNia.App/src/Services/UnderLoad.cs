using MivoNia.Runtime;
using MivoNia.Runtime.Devices;

namespace MivoNia.App.Services;

/// <summary>
/// Модули под нагрузкой: строки для подтверждений, после которых программа перестаёт управлять
/// модулем (перезапуск, отключение, пересборка групп).
/// </summary>
public static class UnderLoad
{
    /// <summary>«Модуль — нагрузка» для каждого модуля, на котором включены ступени; пусто — нагрузки нет.</summary>
    public static string[] LoadLines(MivoNiaRuntime runtime) =>
        runtime.Devices.Where(device => device.HasLoad)
            .Select(device => device.LoadText() is { } load
                ? $"«{device.Device.DisplayName}» — {load}"
                : $"«{device.Device.DisplayName}»")
            .ToArray();

    /// <summary>Что станет с нагрузкой, пока программа не на связи: по Heartbeat её может снять ПЛК, без него она останется.</summary>
    public static string HeartbeatLine(IEnumerable<IDeviceLink> devices)
    {
        var without = devices.Where(device => device.Device.Type.Heartbeat is null)
            .Select(device => $"«{device.Device.DisplayName}»").ToArray();
        return without.Length == 0
            ? "Без Heartbeat от программы ПЛК может счесть, что программа не на связи, и снять нагрузку сам."
            : $"Heartbeat не задан в профиле ({string.Join(", ", without)}): ПЛК не заметит, что программы нет, — нагрузка останется включённой.";
    }

    /// <summary>
    /// Подтверждение перезапуска программы: без нагрузки — простое, под нагрузкой — с перечнем
    /// модулей и предупреждением, что на время перезапуска нагрузкой никто не управляет.
    /// </summary>
    public static async Task<bool> ConfirmRestartAsync(MivoNiaRuntime runtime, DialogService dialogs, string caption, string text, string button)
    {
        var lines = LoadLines(runtime);
        if (lines.Length == 0) return await dialogs.ConfirmAsync(caption, text, button);
        return await dialogs.ConfirmAsync(
            $"{caption}: модули под нагрузкой",
            $"{text}\n\nПод нагрузкой: {string.Join("; ", lines)}. {HeartbeatLine(runtime.Devices.Where(device => device.HasLoad))}",
            $"{button} под нагрузкой", danger: true);
    }
}
