using System.Net;
using System.Net.Sockets;
using System.Runtime.Loader;
using MivoNia.Modbus;

namespace MivoNia.Tests.Modbus;

public class ModbusTests
{
    /// <summary>
    /// Used for both timeouts of Create, so only the short timeouts a test sets on purpose can
    /// expire.
    /// </summary>
    private static readonly TimeSpan Long = TimeSpan.FromSeconds(5);

    /// <summary>A server on loopback TCP (port 0) or on a fresh memory network.</summary>
    private static (ModbusServer Server, ModbusConnector Connector) Serve(RegisterBank bank, string transport)
    {
        var server = new ModbusServer(bank);
        if (transport == "tcp")
        {
            // Port 0 lets the system pick a free port; clients read it back from server.Port.
            server.Start(IPAddress.Loopback, 0);
            return (server, ModbusConnector.Tcp);
        }
        var network = new ModbusMemoryNetwork();
        server.Listen(network, 1502);
        // The memory network is its own connector, so both transports run through the same test
        // body.
        return (server, network);
    }

    private static async Task<ModbusClient> ConnectAsync(ModbusConnector connector, ModbusServer server, byte unitId = 1)
    {
        var client = connector.Create("127.0.0.1", server.Port, unitId, Long, Long);
        await client.ConnectAsync();
        return client;
    }

    [Theory, InlineData("tcp"), InlineData("memory")]
    public async Task WrittenRegistersReadBack(string transport)
    {
        var bank = new RegisterBank(20);
        (int, ushort[])? written = null;
        bank.Written += (start, values) => written = (start, values);
        var (server, connector) = Serve(bank, transport);
        try
        {
            await using var client = await ConnectAsync(connector, server);
            await client.WriteRegistersAsync(10, new ushort[] { 1, 0xBEEF, 3 });
            // Reading from 9 also shows that register 9 is untouched and that the values land at
            // 10 to 12 without a shift.
            Assert.Equal(new ushort[] { 0, 1, 0xBEEF, 3 }, await client.ReadHoldingRegistersAsync(9, 4));
            Assert.Equal(0xBEEF, bank[11]);
            // The Written event reports the start address of the write.
            Assert.Equal(10, written?.Item1);
        }
        finally { await server.StopAsync(); }
    }

    [Theory, InlineData("tcp"), InlineData("memory")]
    public async Task RejectedRequestsKeepTheSession(string transport)
    {
        var bank = new RegisterBank(20) { UnitId = 3 };
        var (server, connector) = Serve(bank, transport);
        // Rejects any write that covers register 5: start 4 with count 2 spans 4 and 5.
        server.WriteFilter = (start, count) => start <= 5 && 5 < start + count ? ModbusExceptionCode.IllegalDataAddress : null;
        try
        {
            await using var client = await ConnectAsync(connector, server, unitId: 3);
            // Registers 18 to 20 run past the 20-register bank, whose last address is 19.
            var beyond = await Assert.ThrowsAsync<ModbusException>(() => client.ReadHoldingRegistersAsync(18, 3));
            Assert.Equal(ModbusExceptionCode.IllegalDataAddress, beyond.Code);
            var filtered = await Assert.ThrowsAsync<ModbusException>(() => client.WriteRegistersAsync(4, new ushort[] { 7, 7 }));
            Assert.Equal(ModbusExceptionCode.IllegalDataAddress, filtered.Code);
            // A refused write leaves the whole range unchanged, register 4 included.
            Assert.Equal(new ushort[] { 0, 0 }, bank.ReadRange(4, 2));
            // The session survives exception responses.
            Assert.Equal(new ushort[] { 0, 0 }, await client.ReadHoldingRegistersAsync(18, 2));

            await using var otherUnit = await ConnectAsync(connector, server, unitId: 1);
            // The bank answers unit 3 only; another unit id gets GatewayTargetFailedToRespond
            // rather than silence.
            var unit = await Assert.ThrowsAsync<ModbusException>(() => otherUnit.ReadHoldingRegistersAsync(0, 1));
            Assert.Equal(ModbusExceptionCode.GatewayTargetFailedToRespond, unit.Code);
        }
        finally { await server.StopAsync(); }
    }

    [Fact]
    public async Task SilentTcpServerTimesOut()
    {
        // The listener's backlog completes the connect, but nobody ever reads the request.
        var silent = new TcpListener(IPAddress.Loopback, 0);
        silent.Start();
        try
        {
            int port = ((IPEndPoint)silent.LocalEndpoint).Port;
            // The connect timeout is long and the response timeout is 200 ms, so only the read can
            // time out.
            await using var client = ModbusConnector.Tcp.Create("127.0.0.1", port, 1, Long, TimeSpan.FromMilliseconds(200));
            await client.ConnectAsync();
            var ex = await Assert.ThrowsAsync<ModbusTimeoutException>(() => client.ReadHoldingRegistersAsync(0, 1));
            Assert.Equal("Нет ответа.", NetworkErrors.Describe(ex));
        }
        finally { silent.Stop(); }
    }

    [Fact]
    public async Task CutMemoryLinkTimesOut()
    {
        var network = new ModbusMemoryNetwork();
        var server = new ModbusServer(new RegisterBank(4));
        server.Listen(network, 502, "plc");
        var quick = TimeSpan.FromMilliseconds(100);
        // The host "PLC" still reaches the listener on "plc", so host names match regardless of
        // case.
        await using var client = network.Create("PLC", 502, 1, Long, quick);
        await client.ConnectAsync();
        Assert.Equal(1, server.ClientCount);

        // Cutting the link drops connected clients at once; their requests then time out instead
        // of failing as closed.
        server.LinkEnabled = false;
        Assert.Equal(0, server.ClientCount);
        await Assert.ThrowsAsync<ModbusTimeoutException>(() => client.ReadHoldingRegistersAsync(0, 1));
        // A new connect also times out rather than being refused.
        await using var late = network.Create("plc", 502, 1, quick, quick);
        await Assert.ThrowsAsync<ModbusTimeoutException>(() => late.ConnectAsync());
        // Another host on the same port has no listener.
        await using var stranger = network.Create("other", 502, 1, quick, quick);
        var refused = await Assert.ThrowsAsync<SocketException>(() => stranger.ConnectAsync());
        Assert.Equal(SocketError.ConnectionRefused, refused.SocketErrorCode);
        await server.StopAsync();
    }

    [Theory, InlineData("tcp"), InlineData("memory")]
    public async Task MaxClientsRefusesTheNextClient(string transport)
    {
        var (server, connector) = Serve(new RegisterBank(4), transport);
        server.MaxClients = 1;
        try
        {
            await using var first = await ConnectAsync(connector, server);
            await first.ReadHoldingRegistersAsync(0, 1);
            // Like a PLC, the server accepts the extra client and closes it at once.
            await using var second = await ConnectAsync(connector, server);
            // The extra client's connect succeeds, so the refusal shows only as an IOException on
            // its first request.
            await Assert.ThrowsAnyAsync<IOException>(() => second.ReadHoldingRegistersAsync(0, 1));
            Assert.Equal(1, server.ClientCount);
            // The first client keeps working after the refusal.
            await first.ReadHoldingRegistersAsync(0, 1);
        }
        finally { await server.StopAsync(); }
    }

    [Fact]
    public async Task DisabledNetworkRefusesTcpConnect()
    {
        // DisableNetwork is process-wide and cannot be undone, so it is called on a second copy of
        // the library in its own load context; TCP in the rest of the test assembly keeps working.
        var context = new AssemblyLoadContext("modbus-offline", isCollectible: true);
        try
        {
            var library = context.LoadFromAssemblyPath(typeof(ModbusConnector).Assembly.Location);
            var connectorType = library.GetType(typeof(ModbusConnector).FullName!)!;
            connectorType.GetMethod(nameof(ModbusConnector.DisableNetwork))!.Invoke(null, null);
            var tcp = connectorType.GetProperty(nameof(ModbusConnector.Tcp))!.GetValue(null)!;

            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                int port = ((IPEndPoint)listener.LocalEndpoint).Port;
                var client = connectorType.GetMethod(nameof(ModbusConnector.Create))!
                    .Invoke(tcp, ["127.0.0.1", port, (byte)1, Long, Long])!;
                var connect = (Task)client.GetType().GetMethod(nameof(ModbusClient.ConnectAsync))!
                    .Invoke(client, [CancellationToken.None])!;
                await Assert.ThrowsAnyAsync<IOException>(() => connect);
                // The default copy still connects.
                await using var live = ModbusConnector.Tcp.Create("127.0.0.1", port, 1, Long, Long);
                await live.ConnectAsync();
            }
            finally { listener.Stop(); }
        }
        finally { context.Unload(); }
    }
}
