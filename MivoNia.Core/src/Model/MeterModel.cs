using System.Collections.Immutable;
using MivoNia.Core.Codes;
using MivoNia.Core.Registers;

namespace MivoNia.Core.Model;

/// <summary>
/// Измеритель: тип, базовый адрес зоны обмена и проложенные на нём входы нагрузки.
/// </summary>
public sealed class MeterModel
{
    internal MeterModel(
        int index,
        string id,
        string name,
        MeterTypeModel type,
        int address,
        IReadOnlyList<InputPlace> places,
        DcMeterModel? dc = null,
        int? thdAddress = null)
    {
        Index = index;
        Id = id;
        Name = name;
        Type = type;
        Address = address;
        Places = places;
        // Distinct keeps the first occurrence, so an input placed twice on the meter is listed
        // once, at its first place.
        Inputs = places.Select(place => place.Input).Distinct().ToArray();
        Dc = dc;
        // An address is kept only when the type has a harmonic block. Otherwise ThdRange stays
        // null even if an address was given.
        ThdAddress = type.Thd is null ? null : thdAddress;
    }

    public int Index { get; }

    public string Id { get; }

    public string Name { get; }

    public MeterTypeModel Type { get; }

    /// <summary>Базовый адрес зоны обмена: смещения всех величин и регистров — относительные.</summary>
    public int Address { get; }

    /// <summary>Проложенные входы по порядку записей.</summary>
    public IReadOnlyList<InputPlace> Places { get; }

    /// <summary>Входы без повторов в порядке перечисления.</summary>
    public IReadOnlyList<LoadInputModel> Inputs { get; }

    /// <summary>Описание измерителя оперативного тока; null — измеритель переменного тока.</summary>
    public DcMeterModel? Dc { get; }

    /// <summary>
    /// A meter is DC exactly when it carries a DC description.
    /// </summary>
    public MeterKind Kind => Dc is null ? MeterKind.AC : MeterKind.DC;

    /// <summary>Адрес блока гармоник; null, если тип измерителя его не имеет.</summary>
    public int? ThdAddress { get; }

    /// <summary>Зона регистров гармоник, в словах; null при отсутствии.</summary>
    public AddressRange? ThdRange => ThdAddress is { } address && Type.Thd is { } thd
        ? new AddressRange(address, thd.Size)
        : null;

    /// <summary>Передаёт ли измеритель гармоники: у типа есть блок гармоник и задан его адрес.</summary>
    public bool HasThd => ThdAddress is not null;

    /// <summary>Есть ли у измерителя счётчик обновления. Измеритель оперативного тока его не имеет.</summary>
    public bool HasRefresh => Dc is null && Type.Refresh is not null;

    /// <summary>Абсолютный адрес счётчика обновления; null, если его нет.</summary>
    public int? RefreshAddress => HasRefresh ? Address + Type.Refresh!.Counter : null;

    /// <summary>Абсолютный адрес числа обновлений в секунду; null, если его нет.</summary>
    public int? RefreshPerSecondAddress => HasRefresh && Type.Refresh!.PerSecond is { } offset ? Address + offset : null;
}

/// <summary>
/// Описание типа измерителя: размер адресного пространства и раскладка зон обмена.
/// </summary>
public sealed class MeterTypeModel
{
    internal MeterTypeModel(
        string id, string name, int size, int? wiringOffset, int? phaseOrderOffset,
        MeterBlockModel sec1, MeterBlockModel? fast, MeterBlockModel? thd = null, MeterRefreshModel? refresh = null)
    {
        Id = id;
        Name = name;
        Size = size;
        WiringOffset = wiringOffset;
        PhaseOrderOffset = phaseOrderOffset;
        Sec1 = sec1;
        Fast = fast;
        Thd = thd;
        Refresh = refresh;
    }

    /// <summary>Идентификатор типа.</summary>
    public string Id { get; }

    public string Name { get; }

    /// <summary>Полный размер адресного пространства, слов.</summary>
    public int Size { get; }

    /// <summary>Смещение числового описания подключения; null, если измеритель его не поддерживает.</summary>
    public int? WiringOffset { get; }

    /// <summary>Смещение регистра порядка фаз; null, если измеритель его не поддерживает.</summary>
    public int? PhaseOrderOffset { get; }

    /// <summary>Блок односекундных значений.</summary>
    public MeterBlockModel Sec1 { get; }

    /// <summary>Блок быстрых значений; null у измерителя без него (измеритель оперативного тока).</summary>
    public MeterBlockModel? Fast { get; }

    /// <summary>Блок гармоник; null у измерителя без него.</summary>
    public MeterBlockModel? Thd { get; }

    /// <summary>Раскладка суммирующих счётчиков; null у измерителя без них.</summary>
    public MeterRefreshModel? Refresh { get; }
}

/// <summary>
/// Раскладка счётчика обновления и числа его значений в секунду. Смещения относительны
/// базового адреса зоны обмена.
/// </summary>
public sealed record MeterRefreshModel(int Counter, int? PerSecond);

/// <summary>Значение зоны: смещение относительно базового адреса блока и масштабирование в физическую величину.</summary>
public sealed record MeterValueModel(Quantity Quantity, int Offset, double Scale);

/// <summary>Именованный блок адресного пространства с явными смещениями значений.</summary>
public sealed class MeterBlockModel
{
    /// <summary>
    /// Size defaults to 0, meaning the block length is not set.
    /// </summary>
    internal MeterBlockModel(string key, int offset, RegisterType type, IReadOnlyList<MeterValueModel> values, int size = 0)
    {
        Key = key;
        Offset = offset;
        Type = type;
        Values = values;
        Size = size;
    }

    public string Key { get; }

    public int Offset { get; }

    public RegisterType Type { get; }

    public IReadOnlyList<MeterValueModel> Values { get; }

    /// <summary>Длина блока, слов; 0 — длина не задана.</summary>
    public int Size { get; }

    /// <summary>Ведёт ли блок величину указанного вида.</summary>
    public bool Has(Quantity quantity) => Values.Any(value => value.Quantity == quantity);
}
