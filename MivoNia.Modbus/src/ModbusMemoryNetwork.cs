using System.Net.Sockets;

namespace MivoNia.Modbus;

/// <summary>
/// Сеть Modbus в памяти процесса: клиенты, созданные ею, достают серверы, слушающие на ней
/// (<see cref="ModbusServer.Listen"/>), без сокетов. Так демо-версия работает с имитаторами ПЛК.
/// </summary>
public sealed class ModbusMemoryNetwork : ModbusConnector
{
    private readonly object sync = new();
    private readonly Dictionary<(string? Host, int Port), ModbusServer> listeners = [];

    public override ModbusClient Create(string host, int port, byte unitId, TimeSpan connectTimeout, TimeSpan requestTimeout) =>
        new(new MemoryTransport(this, host, port), unitId, connectTimeout, requestTimeout);

    internal void Register(string? host, int port, ModbusServer server)
    {
        lock (sync)
        {
            if (!listeners.TryAdd((Key(host), port), server))
                throw new SocketException((int)SocketError.AddressAlreadyInUse);
        }
    }

    internal void Unregister(ModbusServer server)
    {
        lock (sync)
        {
            foreach (var entry in listeners.Where(entry => entry.Value == server).ToList())
                listeners.Remove(entry.Key);
        }
    }

    /// <summary>Сервер на host:port, а без такого — сервер на этом порту для любого узла.</summary>
    private ModbusServer? Find(string host, int port)
    {
        lock (sync)
        {
            return listeners.GetValueOrDefault((Key(host), port)) ?? listeners.GetValueOrDefault((null, port));
        }
    }

    private static string? Key(string? host) => host?.Trim().ToLowerInvariant();

    private sealed class MemoryTransport(ModbusMemoryNetwork network, string host, int port) : IModbusTransport
    {
        private ModbusServer.MemoryConnection? connection;

        public async Task ConnectAsync(TimeSpan timeout, CancellationToken token)
        {
            if (connection is not null)
                return;
            var server = network.Find(host, port) ?? throw new SocketException((int)SocketError.ConnectionRefused);
            // A cut link answers nothing: the connect waits out its timeout.
            if (!server.LinkEnabled)
                throw await NoAnswerAsync($"Модуль {host}:{port} не ответил на подключение", timeout, token).ConfigureAwait(false);
            connection = server.AcceptMemory();
        }

        public async Task<byte[]> ExchangeAsync(byte unitId, byte[] pdu, TimeSpan timeout, CancellationToken token)
        {
            var current = connection ?? throw new IOException("Соединение с модулем не открыто.");
            token.ThrowIfCancellationRequested();
            if (!current.Server.LinkEnabled)
                throw await NoAnswerAsync("Модуль не ответил", timeout, token).ConfigureAwait(false);
            if (current.Closed)
                throw new EndOfStreamException("Модуль закрыл соединение.");
            return current.Server.Handle(unitId, pdu);
        }

        private static async Task<ModbusTimeoutException> NoAnswerAsync(string what, TimeSpan timeout, CancellationToken token)
        {
            await Task.Delay(timeout, token).ConfigureAwait(false);
            return new ModbusTimeoutException($"{what} за {timeout.TotalMilliseconds:0} мс.");
        }

        public ValueTask DisposeAsync()
        {
            connection?.Disconnect();
            return ValueTask.CompletedTask;
        }
    }
}
