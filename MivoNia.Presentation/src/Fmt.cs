using System.Globalization;
using MivoNia.Core;
using MivoNia.Core.Model;

namespace MivoNia.Presentation;

/// <summary>
/// Числа оболочки: мощности, длительности, коэффициент мощности и разбор введённых чисел.
/// </summary>
public static class Fmt
{
    /// <summary>Мощности в кВт показываются до ватта, как их передаёт ПЛК.</summary>
    private const int KwDecimals = 3;

    /// <summary>Мощность в кВт без единицы, без хвостовых нулей: 12,5.</summary>
    public static string Kw(double kw) => TextFormat.Number(kw, KwDecimals);

    /// <summary>Мощность в ваттах (вары) из состояния ПЛК — текстом в кВт (квар), как <see cref="Kw(double)"/>.</summary>
    public static string Kw(long watts) => Kw(watts / 1000d);

    /// <summary>Мощность в кВт такой, какой её показывает <see cref="Kw"/>.</summary>
    public static double KwShown(double kw) => TextFormat.Round(kw, KwDecimals);

    /// <summary>
    /// Реактивная мощность с единицей и пометкой характера по знаку: 30 квар(L), −30 → 30 квар(C).
    /// </summary>
    public static string Reactive(double kvar) => LoadKinds.OfReactive(KwShown(kvar)) is { } kind
        ? Kw(Math.Abs(kvar)) + " " + kind.UnitWithMark()
        : Kw(0) + " " + LoadKind.Inductive.Unit();

    /// <summary>Длительность в миллисекундах с единицей: 3,4 мс.</summary>
    public static string Ms(TimeSpan duration) => TextFormat.Number(duration.TotalMilliseconds, 1) + " мс";

    /// <summary>Число по шаблону .NET в культуре отображения.</summary>
    public static string Number(double value, string format = "0.###") => value.ToString(format, TextFormat.Culture);

    /// <summary>
    /// Характер нагрузки по коэффициенту мощности: знак Q относительно P. Без Q или при cos φ,
    /// который читается как 1,00 (от 0,9995), характера нет.
    /// </summary>
    public static LoadKind? PowerFactorKind(double? powerFactor, double? active, double? reactive) =>
        powerFactor is { } factor && double.IsFinite(factor) && Math.Abs(factor) < 0.9995 && reactive is { } q
            ? LoadKinds.OfReactive(active < 0 ? -q : q)
            : null;

    /// <summary>
    /// Число, введённое оператором: запятая или точка, обычный или типографский минус,
    /// пробелы между разрядами.
    /// </summary>
    public static bool TryParseNumber(string? text, out double value)
    {
        value = 0;
        if (string.IsNullOrWhiteSpace(text)) return false;
        var normalized = text.Trim().Replace('−', '-').Replace('.', ',')
            .Replace(" ", string.Empty).Replace("\u00A0", string.Empty).Replace("\u202F", string.Empty);
        return double.TryParse(normalized, NumberStyles.Float, TextFormat.CsvCulture, out value);
    }
}
