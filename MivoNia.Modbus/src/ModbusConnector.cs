namespace MivoNia.Modbus;

/// <summary>
/// Откуда берутся соединения с модулями: настоящий Modbus TCP (<see cref="Tcp"/>) или сеть в памяти
/// (<see cref="ModbusMemoryNetwork"/>) для имитаторов ПЛК.
/// </summary>
public abstract class ModbusConnector
{
    private static volatile bool networkDisabled;

    /// <summary>Modbus TCP через сокеты — соединитель по умолчанию.</summary>
    public static ModbusConnector Tcp { get; } = new TcpConnector();

    /// <summary>
    /// Запретить процессу сетевые подключения: после вызова любое подключение через <see cref="Tcp"/>
    /// завершается IOException. Обратно не включается.
    /// </summary>
    public static void DisableNetwork() => networkDisabled = true;

    internal static bool NetworkDisabled => networkDisabled;

    /// <summary>Клиент к модулю host:port; соединение открывает <see cref="ModbusClient.ConnectAsync"/>.</summary>
    public abstract ModbusClient Create(string host, int port, byte unitId, TimeSpan connectTimeout, TimeSpan requestTimeout);

    private sealed class TcpConnector : ModbusConnector
    {
        public override ModbusClient Create(string host, int port, byte unitId, TimeSpan connectTimeout, TimeSpan requestTimeout) =>
            new(new TcpTransport(host, port), unitId, connectTimeout, requestTimeout);
    }
}
