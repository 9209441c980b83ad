using System.Net.Sockets;
using static MivoNia.Modbus.ModbusFunctions;

namespace MivoNia.Modbus;

/// <summary>
/// Modbus TCP: PDU в кадре MBAP по одному сокету. После тайм-аута, отмены или сбоя сокет
/// закрывается — поток мог остаться посреди кадра, и новый обмен на нём невозможен.
/// </summary>
internal sealed class TcpTransport(string host, int port) : IModbusTransport
{
    private Socket? socket;
    private NetworkStream? stream;
    private ushort transaction;

    public async Task ConnectAsync(TimeSpan timeout, CancellationToken token)
    {
        if (ModbusConnector.NetworkDisabled)
            throw new NetworkDisabledException();
        // An open stream means already connected, so a second call returns at once without
        // applying the new timeout.
        if (stream is not null)
            return;
        var connecting = new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
        // The linked source ends the connect on either the time limit or the caller's token. The
        // catch filter below tells them apart by checking the caller's token alone.
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(token);
        limit.CancelAfter(timeout);
        try
        {
            await connecting.ConnectAsync(host, port, limit.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        {
            connecting.Dispose();
            throw new ModbusTimeoutException(
                $"Модуль {host}:{port} не ответил на подключение за {timeout.TotalMilliseconds:0} мс.");
        }
        catch
        {
            connecting.Dispose();
            throw;
        }
        socket = connecting;
        // With ownsSocket, disposing the stream in Close also closes the socket. The socket field
        // stays set, so ExchangeAsync can tell "never opened" from "closed after a failure".
        stream = new NetworkStream(connecting, ownsSocket: true);
    }

    public async Task<byte[]> ExchangeAsync(byte unitId, byte[] pdu, TimeSpan timeout, CancellationToken token)
    {
        var current = stream ?? throw new IOException(socket is null
            ? "Соединение с модулем не открыто."
            : "Соединение с модулем закрыто после сбоя обмена.");
        // In the default unchecked context the 16-bit counter wraps from 65535 to 0.
        var id = ++transaction;
        var header = new byte[HeaderSize];
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(token);
        limit.CancelAfter(timeout);
        try
        {
            await current.WriteAsync(Frame(id, unitId, pdu), limit.Token).ConfigureAwait(false);
            while (true)
            {
                await current.ReadExactlyAsync(header, limit.Token).ConfigureAwait(false);
                int length = PduLength(header);
                // A negative length is how PduLength marks a header that is not MBAP.
                if (length < 0)
                    throw new IOException("Ответ модуля — не кадр Modbus TCP.");
                var reply = new byte[length];
                await current.ReadExactlyAsync(reply, limit.Token).ConfigureAwait(false);
                // A reply with another transaction number is a late answer to an earlier request;
                // it is skipped.
                if (ReadUInt16(header, 0) == id)
                    return reply;
            }
        }
        catch (Exception ex)
        {
            Close();
            // Only the expiry of the own time limit becomes a timeout. A cancellation by the
            // caller's token is rethrown unchanged.
            if (ex is OperationCanceledException && !token.IsCancellationRequested)
                throw new ModbusTimeoutException($"Модуль не ответил за {timeout.TotalMilliseconds:0} мс.");
            if (ex is EndOfStreamException)
                throw new EndOfStreamException("Модуль закрыл соединение.", ex);
            throw;
        }
    }

    private void Close()
    {
        stream?.Dispose();
        stream = null;
    }

    public ValueTask DisposeAsync()
    {
        Close();
        socket?.Dispose();
        return ValueTask.CompletedTask;
    }
}
