namespace MivoNia.Modbus;

/// <summary>
/// Модуль ответил исключением: запрос отклонён, но соединение цело. Message — текст для оператора.
/// </summary>
public class ModbusException : Exception
{
    internal ModbusException(byte function, ModbusExceptionCode code)
        : base($"Модуль отклонил {Operation(function)}: {Text(code)} (исключение Modbus {(byte)code}).")
    {
        Code = code;
    }

    public ModbusExceptionCode Code { get; }

    private static string Operation(byte function) => function switch
    {
        ModbusFunctions.ReadHoldingRegisters => "чтение регистров",
        ModbusFunctions.WriteMultipleRegisters => "запись регистров",
        _ => $"функцию {function}",
    };

    private static string Text(ModbusExceptionCode code) => code switch
    {
        ModbusExceptionCode.IllegalFunction => "функция не поддерживается",
        ModbusExceptionCode.IllegalDataAddress => "недопустимый адрес регистра",
        ModbusExceptionCode.IllegalDataValue => "недопустимое значение",
        ModbusExceptionCode.ServerDeviceFailure => "внутренняя ошибка устройства",
        ModbusExceptionCode.Acknowledge => "запрос принят, но ещё выполняется",
        ModbusExceptionCode.ServerDeviceBusy => "устройство занято",
        ModbusExceptionCode.MemoryParityError => "ошибка памяти устройства",
        ModbusExceptionCode.GatewayPathUnavailable => "шлюз не нашёл путь к устройству",
        ModbusExceptionCode.GatewayTargetFailedToRespond => "устройство с таким Unit ID не отвечает",
        _ => "неизвестный код",
    };
}

/// <summary>
/// Ответа нет за отведённое время. Это TimeoutException, а не ModbusException: сессия после него
/// закрывается, исход записи неизвестен.
/// </summary>
public sealed class ModbusTimeoutException : TimeoutException
{
    internal ModbusTimeoutException(string message) : base(message) { }
}

/// <summary>Сетевые подключения процесса выключены (<see cref="ModbusConnector.DisableNetwork"/>).</summary>
internal sealed class NetworkDisabledException() : IOException("Сетевые подключения в этой программе отключены.");
