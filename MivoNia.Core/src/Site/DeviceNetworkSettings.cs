namespace MivoNia.Core.Site;

/// <summary>
/// Сетевые настройки связи с модулем: адрес, порты, Unit ID, тайм-ауты, период опроса и
/// автоподключение. Изменяемый объект; канал связи хранит свою копию (<see cref="Clone"/>).
/// </summary>
public sealed class DeviceNetworkSettings
{
    /// <summary>Стандартный порт Modbus TCP.</summary>
    public const int DefaultPort = 502;
    public const int DefaultUnitId = 1;
    public const int DefaultConnectTimeoutMs = 3000;
    public const int DefaultRequestTimeoutMs = 1000;
    public const int DefaultPollIntervalMs = 100;

    /// <summary>
    /// The ranges the device settings form checks; Normalized clamps to the same ones.
    /// </summary>
    public const int MinTimeoutMs = 100;
    public const int MaxTimeoutMs = 60000;
    public const int MinPollIntervalMs = 10;
    public const int MaxPollIntervalMs = 1000;

    /// <summary>IP-адрес или имя модуля; пусто — адрес не задан.</summary>
    public string Host { get; set; } = string.Empty;

    /// <summary>Порт TCP; у модуля с двумя портами — порт управления.</summary>
    public int Port { get; set; } = DefaultPort;

    /// <summary>Общий порт модуля с двумя портами; null — такого порта нет.</summary>
    public int? SharedPort { get; set; }

    public int UnitId { get; set; } = DefaultUnitId;
    public int ConnectTimeoutMs { get; set; } = DefaultConnectTimeoutMs;
    public int RequestTimeoutMs { get; set; } = DefaultRequestTimeoutMs;
    public int PollIntervalMs { get; set; } = DefaultPollIntervalMs;

    /// <summary>Подключаться к модулю при запуске и после отказа связи.</summary>
    public bool AutoConnect { get; set; }

    /// <summary>
    /// All members are values or strings, so a memberwise copy is a full copy.
    /// </summary>
    public DeviceNetworkSettings Clone() => (DeviceNetworkSettings)MemberwiseClone();

    /// <summary>
    /// Копия с обрезанным адресом и значениями, приведёнными к допустимым диапазонам: порты
    /// 1…65535, Unit ID 0…255, тайм-ауты 100…60000 мс, период опроса 10…1000 мс.
    /// </summary>
    public DeviceNetworkSettings Normalized() => new()
    {
        Host = Host?.Trim() ?? string.Empty,
        Port = Math.Clamp(Port, 1, 65535),
        SharedPort = SharedPort is { } shared ? Math.Clamp(shared, 1, 65535) : null,
        UnitId = Math.Clamp(UnitId, 0, 255),
        ConnectTimeoutMs = Math.Clamp(ConnectTimeoutMs, MinTimeoutMs, MaxTimeoutMs),
        RequestTimeoutMs = Math.Clamp(RequestTimeoutMs, MinTimeoutMs, MaxTimeoutMs),
        PollIntervalMs = Math.Clamp(PollIntervalMs, MinPollIntervalMs, MaxPollIntervalMs),
        AutoConnect = AutoConnect,
    };

    /// <summary>
    /// Предупреждения модулям, у которых адрес, порт и Unit ID совпадают с другим модулем:
    /// ключ — идентификатор модуля.
    /// </summary>
    public static IReadOnlyDictionary<string, string> FindDuplicateEndpoints(
        IReadOnlyList<(string Id, string Name, DeviceNetworkSettings Settings)> devices)
    {
        var warnings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Modules without an address are left out, and hosts are compared trimmed and without
        // case. The unit id is part of the endpoint, so modules behind one gateway do not clash.
        var groups = devices
            .Where(device => !string.IsNullOrWhiteSpace(device.Settings.Host))
            .GroupBy(device => (Host: device.Settings.Host.Trim().ToUpperInvariant(), device.Settings.Port, device.Settings.UnitId))
            .Where(group => group.Count() > 1);
        foreach (var group in groups)
        {
            foreach (var device in group)
            {
                var others = string.Join(", ", group.Where(other => other.Id != device.Id).Select(other => "«" + other.Name + "»"));
                warnings[device.Id] = $"Адрес {device.Settings.Host.Trim()}:{device.Settings.Port} (Unit ID {device.Settings.UnitId}) " +
                                      $"совпадает с адресом модуля {others} — программа не различит эти модули.";
            }
        }
        return warnings;
    }
}
