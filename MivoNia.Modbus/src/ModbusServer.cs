using System.Net;
using System.Net.Sockets;
using static MivoNia.Modbus.ModbusFunctions;

namespace MivoNia.Modbus;

/// <summary>
/// Сервер Modbus над <see cref="RegisterBank"/>: порт имитатора ПЛК. Слушает TCP (<see cref="Start"/>)
/// или сеть в памяти (<see cref="Listen"/>); запросы обоих разбирает один обработчик.
/// </summary>
public sealed class ModbusServer(RegisterBank bank)
{
    private readonly object sync = new();
    private readonly List<Connection> clients = [];
    private readonly List<Task> sessions = [];
    private volatile bool linkEnabled = true;
    private bool open;
    private TcpListener? listener;
    private Task? acceptLoop;
    private CancellationTokenSource? stopping;
    private ModbusMemoryNetwork? network;

    /// <summary>Порт, на котором слушает сервер (для TCP с портом 0 — выданный системой).</summary>
    public int Port { get; private set; }

    /// <summary>
    /// Сколько клиентов держит порт. Сверх этого подключение принимается и сразу закрывается, как у ПЛК;
    /// 0 — не пускать никого.
    /// </summary>
    public int MaxClients { get; set; } = int.MaxValue;

    /// <summary>Линия цела. false — обрыв кабеля: текущие соединения рвутся, новые не устанавливаются.</summary>
    public bool LinkEnabled
    {
        get => linkEnabled;
        set
        {
            linkEnabled = value;
            if (!value) DropClients();
        }
    }

    /// <summary>Проверка записи на этом порту; идёт до фильтра банка.</summary>
    public Func<int, int, ModbusExceptionCode?>? WriteFilter { get; set; }

    public int ClientCount
    {
        get { lock (sync) return clients.Count; }
    }

    /// <summary>Клиент подключился или отключился.</summary>
    public event Action? ClientsChanged;

    /// <summary>Слушать Modbus TCP на address:port (порт 0 — любой свободный, см. <see cref="Port"/>).</summary>
    public void Start(IPAddress address, int port)
    {
        var tcp = new TcpListener(address, port);
        tcp.Start();
        var cancel = new CancellationTokenSource();
        lock (sync)
        {
            open = true;
            listener = tcp;
            stopping = cancel;
            Port = ((IPEndPoint)tcp.LocalEndpoint).Port;
        }
        acceptLoop = AcceptAsync(tcp, cancel.Token);
    }

    /// <summary>Слушать сеть в памяти на порту; host null — на любом имени узла.</summary>
    public void Listen(ModbusMemoryNetwork network, int port, string? host = null)
    {
        network.Register(host, port, this);
        lock (sync)
        {
            open = true;
            this.network = network;
            Port = port;
        }
    }

    /// <summary>Разорвать все текущие соединения.</summary>
    public void DropClients()
    {
        Connection[] dropped;
        lock (sync)
        {
            dropped = [.. clients];
            clients.Clear();
        }
        foreach (var connection in dropped)
            connection.Close();
        if (dropped.Length > 0)
            ClientsChanged?.Invoke();
    }

    public async Task StopAsync()
    {
        Task? accepting;
        lock (sync)
        {
            open = false;
            stopping?.Cancel();
            listener?.Stop();
            network?.Unregister(this);
            listener = null;
            network = null;
            accepting = acceptLoop;
            acceptLoop = null;
        }
        if (accepting is not null)
            await accepting.ConfigureAwait(false);
        DropClients();
        Task[] pending;
        lock (sync) pending = [.. sessions];
        await Task.WhenAll(pending).ConfigureAwait(false);
        lock (sync)
        {
            stopping?.Dispose();
            stopping = null;
        }
    }

    /// <summary>Подключение к памяти: принятое, либо сразу закрытое, если мест нет.</summary>
    internal MemoryConnection AcceptMemory()
    {
        var connection = new MemoryConnection(this);
        if (!TryAdd(connection))
            connection.Close();
        return connection;
    }

    /// <summary>Ответный PDU на запрос к устройству unitId.</summary>
    internal byte[] Handle(byte unitId, ReadOnlySpan<byte> pdu)
    {
        if (pdu.Length == 0)
            return ExceptionReply(0, ModbusExceptionCode.IllegalFunction);
        byte function = pdu[0];
        if (unitId != bank.UnitId)
            return ExceptionReply(function, ModbusExceptionCode.GatewayTargetFailedToRespond);
        try
        {
            return function switch
            {
                ReadHoldingRegisters => Read(pdu),
                WriteMultipleRegisters => Write(pdu),
                _ => ExceptionReply(function, ModbusExceptionCode.IllegalFunction),
            };
        }
        catch (Exception)
        {
            // A failing filter or Written handler answers as a PLC would, and the link stays up.
            return ExceptionReply(function, ModbusExceptionCode.ServerDeviceFailure);
        }
    }

    private byte[] Read(ReadOnlySpan<byte> pdu)
    {
        if (pdu.Length != 5)
            return ExceptionReply(ReadHoldingRegisters, ModbusExceptionCode.IllegalDataValue);
        int start = ReadUInt16(pdu, 1), count = ReadUInt16(pdu, 3);
        if (count is < 1 or > MaxReadCount)
            return ExceptionReply(ReadHoldingRegisters, ModbusExceptionCode.IllegalDataValue);
        if (start + count > bank.Count)
            return ExceptionReply(ReadHoldingRegisters, ModbusExceptionCode.IllegalDataAddress);
        var words = bank.ReadRange(start, count);
        var reply = new byte[2 + count * 2];
        reply[0] = ReadHoldingRegisters;
        reply[1] = (byte)(count * 2);
        for (int i = 0; i < count; i++)
            WriteUInt16(reply, 2 + i * 2, words[i]);
        return reply;
    }

    private byte[] Write(ReadOnlySpan<byte> pdu)
    {
        if (pdu.Length < 6)
            return ExceptionReply(WriteMultipleRegisters, ModbusExceptionCode.IllegalDataValue);
        int start = ReadUInt16(pdu, 1), count = ReadUInt16(pdu, 3);
        if (count is < 1 or > MaxWriteCount || pdu[5] != count * 2 || pdu.Length != 6 + count * 2)
            return ExceptionReply(WriteMultipleRegisters, ModbusExceptionCode.IllegalDataValue);
        if (start + count > bank.Count)
            return ExceptionReply(WriteMultipleRegisters, ModbusExceptionCode.IllegalDataAddress);
        if (WriteFilter?.Invoke(start, count) is { } rejected)
            return ExceptionReply(WriteMultipleRegisters, rejected);
        var values = new ushort[count];
        for (int i = 0; i < count; i++)
            values[i] = ReadUInt16(pdu, 6 + i * 2);
        if (bank.Write(start, values) is { } refused)
            return ExceptionReply(WriteMultipleRegisters, refused);
        return pdu[..5].ToArray();
    }

    private bool TryAdd(Connection connection)
    {
        lock (sync)
        {
            if (!open || !linkEnabled || clients.Count >= MaxClients)
                return false;
            clients.Add(connection);
        }
        ClientsChanged?.Invoke();
        return true;
    }

    private void Remove(Connection connection)
    {
        bool removed;
        lock (sync) removed = clients.Remove(connection);
        if (removed)
            ClientsChanged?.Invoke();
    }

    private async Task AcceptAsync(TcpListener tcp, CancellationToken token)
    {
        while (true)
        {
            Socket socket;
            try
            {
                socket = await tcp.AcceptSocketAsync(token).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is OperationCanceledException or SocketException or ObjectDisposedException)
            {
                return;
            }
            var connection = new TcpConnection(socket);
            // Over the limit or with the link cut, the client is accepted and closed at once.
            if (!TryAdd(connection))
            {
                connection.Close();
                continue;
            }
            var session = ServeAsync(connection, token);
            lock (sync) sessions.Add(session);
            _ = session.ContinueWith(done => { lock (sync) sessions.Remove(done); }, TaskScheduler.Default);
        }
    }

    private async Task ServeAsync(TcpConnection connection, CancellationToken token)
    {
        await Task.Yield();
        var stream = connection.Stream;
        var header = new byte[HeaderSize];
        try
        {
            while (true)
            {
                await stream.ReadExactlyAsync(header, token).ConfigureAwait(false);
                int length = PduLength(header);
                if (length < 0)
                    break;
                var pdu = new byte[length];
                await stream.ReadExactlyAsync(pdu, token).ConfigureAwait(false);
                var reply = Handle(header[6], pdu);
                await stream.WriteAsync(Frame(ReadUInt16(header, 0), header[6], reply), token).ConfigureAwait(false);
            }
        }
        catch (Exception ex) when (ex is IOException or SocketException or OperationCanceledException or ObjectDisposedException)
        {
            // The client left, was dropped, or the server stops.
        }
        finally
        {
            connection.Close();
            Remove(connection);
        }
    }

    internal abstract class Connection
    {
        public abstract void Close();
    }

    private sealed class TcpConnection(Socket socket) : Connection
    {
        public NetworkStream Stream { get; } = new(socket, ownsSocket: true);

        public override void Close() => Stream.Dispose();
    }

    /// <summary>Соединение через сеть в памяти: обмен — прямой вызов обработчика сервера.</summary>
    internal sealed class MemoryConnection(ModbusServer server) : Connection
    {
        private volatile bool closed;

        public ModbusServer Server { get; } = server;

        public bool Closed => closed;

        public override void Close() => closed = true;

        public void Disconnect()
        {
            closed = true;
            Server.Remove(this);
        }
    }
}
