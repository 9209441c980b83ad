using MivoNia.Core.Model;

namespace MivoNia.Presentation.Tiles;

/// <summary>
/// Каталог видов плиток: сохраняемый ключ, подпись и размеры в клетках сетки.
/// </summary>
/// <param name="Kind">Вид плитки.</param>
/// <param name="Title">Подпись в каталоге и заголовок плитки.</param>
/// <param name="Width">Ширина по умолчанию.</param>
/// <param name="Height">Высота по умолчанию.</param>
/// <param name="MinWidth">Наименьшая ширина.</param>
/// <param name="MinHeight">Наименьшая высота.</param>
public sealed record TileKindInfo(TileKind Kind, string Title, int Width, int Height, int MinWidth, int MinHeight);

/// <summary>
/// Ключи видов плиток в раскладке и их каталог.
/// </summary>
public static class TileKinds
{
    /// <summary>Каталог в порядке показа.</summary>
    public static IReadOnlyList<TileKindInfo> All { get; } =
    [
        new(TileKind.Setpoint, "Уставка", 6, 7, 4, 5),
        new(TileKind.Quick, "Быстрые уставки", 6, 2, 2, 2),
        new(TileKind.Bar, "Полоска", 6, 3, 3, 2),
        new(TileKind.Value, "Значение", 3, 3, 2, 2),
        new(TileKind.Steps, "Ступени", 4, 4, 2, 2),
        new(TileKind.Chart, "График", 6, 4, 3, 3),
        new(TileKind.Measures, "Измерения", 4, 6, 3, 4),
        new(TileKind.Apparatus, "Аппаратура", 2, 4, 1, 3),
        new(TileKind.Record, "Запись", 3, 3, 2, 2),
    ];

    public static TileKindInfo Info(TileKind kind) => All.First(info => info.Kind == kind);

    /// <summary>
    /// Сохраняемый ключ: имя вида строчными буквами, например «setpoint».
    /// </summary>
    public static string ToKey(TileKind kind) => kind.ToString().ToLowerInvariant();

    /// <summary>
    /// Вид по ключу раскладки, без учёта регистра. Старые раскладки хранили плитку аппарата
    /// под ключом вида аппарата («kso», «breaker», «fan»): такой ключ читается как
    /// <see cref="TileKind.Apparatus"/>, а вид аппарата отдаёт <see cref="LegacyView"/>.
    /// </summary>
    public static bool TryParse(string? key, out TileKind kind)
    {
        foreach (var info in All)
            if (string.Equals(ToKey(info.Kind), key?.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                kind = info.Kind;
                return true;
            }
        kind = LegacyView(key) is not null ? TileKind.Apparatus : default;
        return kind == TileKind.Apparatus;
    }

    /// <summary>Вид аппарата, записанный в старом ключе плитки; null у прочих ключей.</summary>
    public static ApparatusView? LegacyView(string? key) =>
        ApparatusViews.TryParse(key?.ToLowerInvariant(), out var view) ? view : null;
}

/// <summary>
/// Аппарат группы, доступный плитке.
/// </summary>
/// <param name="Key">Стабильный ключ «прибор/аппарат», сохраняется в раскладке.</param>
/// <param name="View">Вид аппарата.</param>
public sealed record TileApparatus(string Key, ApparatusView View);

/// <summary>
/// Параметр прибора, доступный цифровой плитке.
/// </summary>
/// <param name="Key">Стабильный ключ «прибор/параметр», сохраняется в раскладке.</param>
/// <param name="IsCode">Параметр — код, норма к нему не применяется.</param>
public sealed record TileParameter(string Key, bool IsCode)
{
    /// <summary>Ключ параметра прибора: идентификатор прибора и ключ параметра в его наборе.</summary>
    public static string KeyOf(string deviceId, ParameterModel parameter) => deviceId + "/" + parameter.Key;
}

/// <summary>
/// Заливка отметки на плитке по характеру нагрузки.
/// </summary>
public enum TileFill { Active, Inductive, Capacitive }
