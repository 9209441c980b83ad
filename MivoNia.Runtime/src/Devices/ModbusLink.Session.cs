using MivoNia.Modbus;
using MivoNia.Runtime.Journal;

namespace MivoNia.Runtime.Devices;

public sealed partial class ModbusLink
{
    /// <summary>
    /// Один сеанс связи: подключение с повторами, проверка «тот ли модуль», первый опрос, затем
    /// опрос с заданным интервалом, heartbeat и очередь команд до отмены или ошибки обмена.
    /// </summary>
    private async Task<SessionResult> RunSessionAsync(CancellationToken token)
    {
        var config = Settings;
        var role = desiredRole;
        // Observer and phone work on the shared port; the control role takes the control port.
        var port = role == ConnectionRole.Control ? config.Port : config.SharedPort ?? config.Port;
        var endpoint = $"{config.Host}:{port}";
        Publish(current => current with
        {
            Connection = ConnectionState.Connecting,
            StatusText = "Подключение…",
            Role = role,
        });

        // A busy control port is reported before connecting, so the link does not knock out the
        // client that holds it.
        if (role == ConnectionRole.Control && await IsControlBusyAsync(config, token).ConfigureAwait(false))
            return new SessionResult(
                $"Порт управления модуля «{Device.Name}» ({config.Host}:{config.Port}) занят другим клиентом.", false)
            { Busy = true };

        ModbusClient? client = null;
        try
        {
            // The connect and the identity read are the initial exchange: a transport failure
            // there is retried on a fresh client before the attempt counts as failed.
            for (var attempt = 1; ; attempt++)
            {
                client = _connector.Create(config.Host, port, (byte)config.UnitId,
                    TimeSpan.FromMilliseconds(config.ConnectTimeoutMs), TimeSpan.FromMilliseconds(config.RequestTimeoutMs));
                try
                {
                    await client.ConnectAsync(token).ConfigureAwait(false);
                    if (await CheckIdentityAsync(client, token).ConfigureAwait(false) is { } check)
                        return new SessionResult(check.Text, false) { Identity = check };
                    break;
                }
                catch (Exception ex) when (IsExchangeError(ex))
                {
                    await client.DisposeAsync().ConfigureAwait(false);
                    client = null;
                    // An error caused by the session's own cancellation is a cancellation.
                    token.ThrowIfCancellationRequested();
                    if (ex is ModbusException || attempt >= InitialExchangeAttempts)
                    {
                        CountError(ex);
                        return new SessionResult(Describe(ex), false);
                    }
                }
                await Task.Delay(InitialRetryDelay, _clock, token).ConfigureAwait(false);
            }

            var period = TimeSpan.FromMilliseconds(config.PollIntervalMs);
            // A new session number before the first data: requests stamped with the old one fail.
            Publish(current => current with { Session = current.Session + 1, Role = role, StatusText = "Чтение карты…" });
            var lastPoll = _clock.GetTimestamp();
            await PollAsync(client, token).ConfigureAwait(false);
            Publish(current => current with
            {
                Connection = ConnectionState.Connected,
                Role = role,
                Endpoint = endpoint,
                ConnectedSince = _clock.GetLocalNow(),
                // A first poll refused by the module keeps its own status text.
                StatusText = current.DataValid ? RoleStatus(role) : current.StatusText,
            });
            _journal?.Add(JournalLevel.Info, Device.Name, $"Связь установлена: {endpoint}"
                + (role == ConnectionRole.Control ? "." : $" ({RoleStatus(role).ToLowerInvariant()})."), Target());
            FailStaleRequests();

            var heartbeat = Device.Type.Heartbeat;
            // The simulator and the PLC count a module without any heartbeat yet as lost, so the
            // first one is due at once.
            long? lastHeartbeat = null;
            bool HeartbeatDue() =>
                heartbeat is not null
                && (role == ConnectionRole.Control || role == ConnectionRole.Phone && PhoneHeartbeatAllowed(State))
                && (lastHeartbeat is not { } at || _clock.GetElapsedTime(at) >= heartbeat.Period);

            while (true)
            {
                token.ThrowIfCancellationRequested();
                if (HeartbeatDue())
                {
                    lastHeartbeat = _clock.GetTimestamp();
                    await WriteHeartbeatAsync(client, heartbeat!, token).ConfigureAwait(false);
                }
                // A control command changes the state the operator waits for, so it is polled at once.
                var wrote = await DrainRequestsAsync(client, HeartbeatDue, token).ConfigureAwait(false);
                var remaining = period - _clock.GetElapsedTime(lastPoll);
                if (wrote || remaining <= TimeSpan.Zero)
                {
                    var started = _clock.GetTimestamp();
                    Interlocked.Exchange(ref pollPeriodTicks, _clock.GetElapsedTime(lastPoll, started).Ticks);
                    lastPoll = started;
                    await PollAsync(client, token).ConfigureAwait(false);
                    continue;
                }
                // The wait also ends early for a queued request or a due heartbeat.
                if (heartbeat is not null && lastHeartbeat is { } beat)
                {
                    var toBeat = heartbeat.Period - _clock.GetElapsedTime(beat);
                    if (toBeat < remaining)
                        remaining = toBeat > TimeSpan.Zero ? toBeat : TimeSpan.Zero;
                }
                await WaitForRequestAsync(remaining, token).ConfigureAwait(false);
            }
        }
        catch (Exception ex) when (IsExchangeError(ex))
        {
            token.ThrowIfCancellationRequested();
            CountError(ex);
            return new SessionResult(Describe(ex), State.IsConnected);
        }
        finally
        {
            if (client is not null)
                await client.DisposeAsync().ConfigureAwait(false);
        }
    }
}
