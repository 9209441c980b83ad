using System;
using MivoNia.Core;
using MivoNia.Core.Codes;
using MivoNia.Core.Model;

namespace MivoNia.Runtime.Devices;

/// <summary>
/// Операция отклонена проверкой условий; текст причины, который можно показать пользователю, — в сообщении исключения.
/// </summary>
public sealed class ControlBlockedException(string reason) : InvalidOperationException(reason);

/// <summary>
/// Проверки условий операции, чтобы «разрешено» считалось одинаково везде. Тексты возвращаются те же, какие
/// показывает панель. Компьютер-наблюдатель команд не отдаёт.
/// </summary>
public static class ControlGuards
{
    /// <summary>Текст отказа, если компьютер работает наблюдателем: управлять этим устройством нельзя.</summary>
    public static string? ObserverBlock(DeviceModel device) =>
        $"Наблюдение: модулем «{device.Name}» управляет другая программа — команды недоступны.";

    /// <summary>Текст отказа для команд нагрузки, или пусто, если команду выполнить можно. Требует связи и активного компьютера.</summary>
    public static string? LoadControlBlock(DeviceModel device, DeviceRuntimeState state)
    {
        if (!state.IsConnected)
            return $"Нет связи с устройством «{device.Name}».";
        // The role is checked before data validity, so an observer always gets the observer text,
        // even with stale data.
        if (state.Role == ConnectionRole.Observer)
            return ObserverBlock(device);
        // The null check also guards the ControlMode read below.
        if (!state.DataValid || state.Data is null)
            return $"Данные устройства «{device.Name}» недостоверны после ошибки чтения. " +
                   "Управление восстановится после полного успешного опроса.";
        // Only load commands require remote mode; ParameterBlock skips this check.
        if (!StateTexts.IsRemote(state.Data.ControlMode))
            return $"На устройстве «{device.Name}» не включено дистанционное управление " +
                   $"(сейчас: {StateTexts.ToText(state.Data.ControlMode)}).";
        return null;
    }

    /// <summary>Текст блокирующей аварии, или пусто, если её нет или нет связи.</summary>
    public static string? BlockingAlarmText(DeviceModel device, DeviceRuntimeState state)
    {
        // Data keeps the last good snapshot after the link drops, so a stale alarm is hidden
        // unless the device is connected.
        var alarm = state.IsConnected ? state.Data?.BlockingAlarm : null;
        return alarm is null ? null : $"блокирующая авария {alarm.DisplayCode} «{alarm.Text}» («{device.Name}»)";
    }

    /// <summary>Тон панели для состояния управления по той же проверке.</summary>
    public static Tone LoadControlTone(DeviceRuntimeState state)
    {
        // Invalid data is checked before the role, so an observer with stale data shows Neutral,
        // while LoadControlBlock returns the observer text for it.
        if (!state.IsConnected || !state.DataValid || state.Data is null) return Tone.Neutral;
        if (state.Role == ConnectionRole.Observer) return Tone.Warning;
        // A connected active computer whose device is not in remote mode shows Danger.
        return StateTexts.IsRemote(state.Data.ControlMode) ? Tone.Success : Tone.Danger;
    }

    /// <summary>
    /// Текст отказа для записи уставок и списка номеров, или пусто, если записать можно. Режим управления здесь не
    /// проверяется — только связь, роль и достоверность данных.
    /// </summary>
    public static string? ParameterBlock(DeviceModel device, DeviceRuntimeState state)
    {
        if (!state.IsConnected)
            return $"Нет связи с устройством «{device.Name}».";
        if (state.Role == ConnectionRole.Observer)
            return ObserverBlock(device);
        if (!state.DataValid || state.Data is null)
            return $"Данные устройства «{device.Name}» недостоверны. Запись возможна после полного успешного опроса.";
        return null;
    }
}
