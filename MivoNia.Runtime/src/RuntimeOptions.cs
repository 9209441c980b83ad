using MivoNia.Core.Site;
using MivoNia.Modbus;
using MivoNia.Runtime.Archive;
using MivoNia.Runtime.Trials;

namespace MivoNia.Runtime;

/// <summary>
/// Настройки среды работы. Всё необязательно: без файлов настройки живут только этот сеанс, без
/// <see cref="Archive"/> и <see cref="Trials"/> архив и испытания не создаются.
/// </summary>
public sealed record RuntimeOptions
{
    /// <summary>Часы; системные, если не заданы.</summary>
    public TimeProvider? Clock { get; init; }

    /// <summary>Готовая площадка; иначе читается <see cref="SiteFile"/>.</summary>
    public SiteDocument? Site { get; init; }

    /// <summary>Файл площадки (site.json), в него сохраняются сетевые настройки и состав.</summary>
    public string? SiteFile { get; init; }

    /// <summary>Файл групп ступеней (groups.json).</summary>
    public string? GroupsFile { get; init; }

    /// <summary>Как открывать связь с модулями; TCP, если не задан.</summary>
    public ModbusConnector? Connector { get; init; }

    /// <summary>Отпечаток сервисного пароля для <see cref="MivoNia.Core.Signing.ServicePassword.Verify"/>.</summary>
    public string? ServicePassword { get; init; }

    public ArchiveOptions? Archive { get; init; }

    public TrialOptions? Trials { get; init; }
}
