using MivoNia.Core.Model;

namespace MivoNia.Core.Site;

/// <summary>
/// Состав объекта: файл <c>Settings/site.json</c> формата mivonia-site версии 2 — модули
/// с их профилями, заводскими номерами и сетевыми адресами.
/// </summary>
public sealed class SiteDocument
{
    public const string FormatName = "mivonia-site";
    public const int CurrentFormatVersion = 2;

    public string Format { get; set; } = FormatName;
    public int FormatVersion { get; set; } = CurrentFormatVersion;

    /// <summary>Название объекта.</summary>
    public string Title { get; set; } = string.Empty;

    public List<SiteModule> Modules { get; set; } = new();

    /// <summary>
    /// Ids are compared ignoring case; the first match wins, and null means there is no such
    /// module.
    /// </summary>
    public SiteModule? Find(string id)
        => Modules.FirstOrDefault(module => module.Id.Equals(id, StringComparison.OrdinalIgnoreCase));
}

/// <summary>
/// Модуль состава объекта. Сетевые поля хранят только отличия от значений по умолчанию:
/// null — значение берётся из профиля (порты) или общее (<see cref="DeviceNetworkSettings"/>).
/// </summary>
public sealed class SiteModule
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;

    /// <summary>Проект ПЛК модуля — IDE текстом «0x…», по нему выбирается профиль.</summary>
    public string Profile { get; set; } = string.Empty;

    /// <summary>Заводской номер с шильдика.</summary>
    public string Serial { get; set; } = string.Empty;

    public string? Host { get; set; }

    /// <summary>Порт; null — порт управления из профиля, без портов в профиле — 502.</summary>
    public int? Port { get; set; }

    /// <summary>Общий порт; null — общий порт из профиля.</summary>
    public int? SharedPort { get; set; }

    public int? UnitId { get; set; }
    public int? ConnectTimeoutMs { get; set; }
    public int? RequestTimeoutMs { get; set; }
    public int? PollIntervalMs { get; set; }
    public bool AutoConnect { get; set; }

    /// <summary>Сетевые настройки модуля с подставленными значениями по умолчанию.</summary>
    public DeviceNetworkSettings Network(ModulePortsModel? ports) => new()
    {
        Host = Host ?? string.Empty,
        Port = Port ?? ports?.Control.Port ?? DeviceNetworkSettings.DefaultPort,
        SharedPort = SharedPort ?? ports?.Shared.Port,
        UnitId = UnitId ?? DeviceNetworkSettings.DefaultUnitId,
        ConnectTimeoutMs = ConnectTimeoutMs ?? DeviceNetworkSettings.DefaultConnectTimeoutMs,
        RequestTimeoutMs = RequestTimeoutMs ?? DeviceNetworkSettings.DefaultRequestTimeoutMs,
        PollIntervalMs = PollIntervalMs ?? DeviceNetworkSettings.DefaultPollIntervalMs,
        AutoConnect = AutoConnect,
    };

    /// <summary>
    /// Запоминает сетевые настройки: значение, равное значению по умолчанию, хранится как null,
    /// так что модуль следует за профилем, если у того сменятся порты.
    /// </summary>
    public void SetNetwork(DeviceNetworkSettings settings, ModulePortsModel? ports)
    {
        var defaults = new SiteModule().Network(ports);
        Host = string.IsNullOrWhiteSpace(settings.Host) ? null : settings.Host.Trim();
        Port = Differs(settings.Port, defaults.Port);
        SharedPort = settings.SharedPort == defaults.SharedPort ? null : settings.SharedPort;
        UnitId = Differs(settings.UnitId, defaults.UnitId);
        ConnectTimeoutMs = Differs(settings.ConnectTimeoutMs, defaults.ConnectTimeoutMs);
        RequestTimeoutMs = Differs(settings.RequestTimeoutMs, defaults.RequestTimeoutMs);
        PollIntervalMs = Differs(settings.PollIntervalMs, defaults.PollIntervalMs);
        AutoConnect = settings.AutoConnect;
    }

    private static int? Differs(int value, int fallback) => value == fallback ? null : value;
}
