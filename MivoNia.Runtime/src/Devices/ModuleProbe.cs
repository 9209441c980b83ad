/*
 * Identifies which module answers at one Modbus address. It reads two holding registers at address
 * 0 and tries to match them against the given profiles. With a matched profile, it then reads the
 * optional Control connection counter and the factory serial. Modbus refusals and network failures
 * come back as a ModuleProbeResult with a readable Error, not as exceptions. Answered separates a
 * module that responded, even with a refusal, from silence. ScanEndpoint and ScanHit pair an
 * address with its probe result.
 */
using System.Globalization;
using MivoNia.Core.Model;
using MivoNia.Core.Registers;
using MivoNia.Modbus;

namespace MivoNia.Runtime.Devices;

/// <summary>Что ответил модуль на стандартных адресах.</summary>
public sealed record ModuleProbeResult(uint? Ide, ModuleProfile? Profile, uint? Serial, string? Error)
{
    /// <summary>
    /// Holds the value of the profile's Control connection counter. It is null when the probe went
    /// through the Control port itself, when the profile has no ports, or when that read was
    /// refused.
    /// </summary>
    public int? ControlConnections { get; init; }

    /// <summary>Модуль ответил на наши запросы.</summary>
    public bool Answered { get; init; }

    /// <summary>Общий номер модуля по стандартному адресу 40003. Ответ 0 = пустой регистр.
    /// Null — не читалось.</summary>
    public uint? StandardSerial { get; init; }
}

/// <summary>
/// Проверка одного входа: какой модуль отвечает по адресу.
/// </summary>
public static class ModuleProbe
{
    public static async Task<ModuleProbeResult> ReadAsync(
        string host, int port, byte unitId, IReadOnlyList<ModuleProfile> profiles,
        CancellationToken token = default,
        ModbusConnector? connector = null, TimeSpan? connectTimeout = null, TimeSpan? requestTimeout = null)
    {
        // This becomes true only after the first register read succeeds. A network failure after
        // that point still reports Answered as true.
        bool answered = false;
        try
        {
            // The defaults are 3 s to connect and 2 s per request. The client is disposed when the
            // try block is left, before any catch runs.
            await using var client = (connector ?? ModbusConnector.Tcp).Create(
                host, port, unitId,
                connectTimeout ?? TimeSpan.FromSeconds(3),
                requestTimeout ?? TimeSpan.FromSeconds(2));

            await client.ConnectAsync(token).ConfigureAwait(false);

            // Профиль выбирается по Ide, прочитанному в порядке байт самого профиля.
            var words = await client.ReadHoldingRegistersAsync(0, 2, token).ConfigureAwait(false);
            answered = true;
            // Each profile decodes the same two words with its own byte order. The first profile
            // whose decoded value equals its own Ide wins, so the order of the list matters when
            // several could match.
            var profile = profiles.FirstOrDefault(p => MivoNia.Core.Model.ModuleIdentity.ReadIde(words, p.DeviceType.ByteOrder) == p.Ide);
            if (profile is null)
            {
                // Общий номер всё равно читается — для диагностики, когда профиля нет.
                uint statedIde = ModuleIdentity.ReadIde(words, ByteOrder.Order3412);
                uint? standard = null;
                try
                {
                    var standardRaw = await client
                        .ReadHoldingRegistersAsync(2, 2, token).ConfigureAwait(false);
                    uint standardValue = RegisterCodec.ToUInt32(standardRaw[0], standardRaw[1], ByteOrder.Order3412);
                    // A zero reading counts as an empty register and leaves StandardSerial null. A
                    // Modbus refusal of this read also leaves it null.
                    if (standardValue != 0) standard = standardValue;
                }
                catch (ModbusException) { }

                return new ModuleProbeResult(statedIde, null, null,
                    $"Профиля для проекта {MivoNia.Core.Model.ModuleIdentity.FormatIde(statedIde)} нет — запросите его у производителя и добавьте файлом.")
                {
                    Answered = true,
                    StandardSerial = standard
                };
            }

            int? connections = null;
            var ports = profile.DeviceType.Ports;
            // The counter is read only when connecting through a port other than the profile's
            // Control port.
            if (ports is not null && port != ports.Control.Port)
            {
                // Счётчик Control-подключений.
                try
                {
                    var raw = await client.ReadHoldingRegistersAsync(ports.Control.ConnectionsAddress, 1, token).ConfigureAwait(false);
                    connections = raw[0];
                }
                catch (ModbusException) { }
            }

            var serialModel = profile.DeviceType.Serial;
            if (serialModel is null)
            {
                // The profile matched, so the result carries its Ide and profile, but without a
                // serial model no number can be read.
                return new ModuleProbeResult(profile.Ide, profile, null, "В профиле не описан регистр заводского номера.")
                {
                    ControlConnections = connections,
                    Answered = true
                };
            }

            // Регистра заводского номера может не быть в прошивке — это не сбой.
            uint serial;
            try
            {
                var serialRaw = await client.ReadHoldingRegistersAsync(
                    serialModel.Address, serialModel.Width, token).ConfigureAwait(false);
                // The buffer already starts at serialModel.Address, so the model is decoded with
                // Address 0. A null decode becomes 0, and so does a refusal in the catch below.
                serial = ModuleIdentity.ReadSerial(serialRaw, serialModel with { Address = 0 }, profile.DeviceType.ByteOrder) ?? 0;
            }
            catch (ModbusException) { serial = 0; }

            // Zero here covers three cases: a missing register, a refused read, and a true zero
            // reading.
            if (serial == 0)
            {
                return new ModuleProbeResult(profile.Ide, profile, null, $"Модуль не сообщает заводской номер (регистр {serialModel.Address}) — прошивка без регистра номера, обратитесь к производителю.")
                {
                    ControlConnections = connections,
                    Answered = true
                };
            }

            // This is the only outcome with Error left null.
            return new ModuleProbeResult(profile.Ide, profile, serial, null)
            {
                ControlConnections = connections,
                Answered = true
            };
        }
        catch (ModbusException ex)
        {
            // Отказ — тоже ответ: модуль по адресу есть.
            return new ModuleProbeResult(null, null, null,
                $"Модуль ответил отказом ({host}:{port}): {ex.Message} Проверьте Unit ID.")
            {
                Answered = true
            };
        }
        catch (Exception ex) when (ex is IOException or System.Net.Sockets.SocketException or TimeoutException or ObjectDisposedException
            || ex is OperationCanceledException && !token.IsCancellationRequested)
        {
            // Повод человеческим языком, без сырого текста исключения.
            var reason = NetworkErrors.Reason(ex);
            // Caller cancellation is not caught by the filter and propagates. Other cancellations
            // count as timeouts and read "no answer" when NetworkErrors gives no reason.
            var detail = reason is not null ? reason + "."
                : ex is OperationCanceledException ? "нет ответа."
                : ex.Message;
            return new ModuleProbeResult(null, null, null,
                $"Модуль не ответил ({host}:{port}): {detail}")
            {
                Answered = answered
            };
        }
    }
}

/// <summary>
/// UnitId defaults to 1 when the endpoint does not give one.
/// </summary>
public sealed record ScanEndpoint(string Host, int Port, byte UnitId = 1)
{
    public string Text => Host + ":" + Port.ToString(CultureInfo.InvariantCulture);
}

public sealed record ScanHit(ScanEndpoint Endpoint, ModuleProbeResult Probe);
