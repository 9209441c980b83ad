using System.Net.Sockets;

namespace MivoNia.Modbus;

/// <summary>Ошибки обмена с модулем — простыми словами для оператора.</summary>
public static class NetworkErrors
{
    /// <summary>Причина строчными буквами, без точки; null — причина не распознана.</summary>
    public static string? Reason(Exception exception) => exception switch
    {
        NetworkDisabledException => "сетевые подключения в этой программе отключены",
        TimeoutException => "нет ответа",
        EndOfStreamException => "модуль закрыл соединение",
        SocketException socket => Reason(socket.SocketErrorCode),
        IOException { InnerException: { } inner } => Reason(inner),
        _ => null,
    };

    /// <summary>Текст ошибки обмена для оператора — всегда готовое предложение.</summary>
    public static string Describe(Exception exception) =>
        Reason(exception) is { } reason ? char.ToUpperInvariant(reason[0]) + reason[1..] + "." : exception.Message;

    private static string? Reason(SocketError error) => error switch
    {
        SocketError.ConnectionRefused => "подключение отвергнуто — на этом порту модуль не принимает подключения",
        SocketError.TimedOut => "нет ответа",
        SocketError.HostUnreachable or SocketError.NetworkUnreachable or SocketError.NetworkDown
            => "адрес недоступен — проверьте сетевой кабель и IP-адрес",
        SocketError.HostNotFound or SocketError.NoData or SocketError.TryAgain => "имя узла не найдено",
        SocketError.AddressNotAvailable => "недопустимый адрес",
        SocketError.ConnectionReset or SocketError.ConnectionAborted or SocketError.Shutdown
            => "соединение разорвано",
        SocketError.OperationAborted => "соединение закрыто",
        _ => null,
    };
}
