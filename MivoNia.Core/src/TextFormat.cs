using System.Globalization;
using System.Diagnostics.CodeAnalysis;

namespace MivoNia.Core;

/// <summary>
/// Единые правила приведения чисел к числу значащих цифр.
/// Устройство передаёт параметры точности, а здесь выполняется одно
/// правило округления на отображение, журнал, CSV и сравнения.
/// Ru-RU намеренно задаёт типографский минус "−", а CSV использует
/// отдельный invariant-текст с обычным "-".
/// </summary>
public static class TextFormat
{
    /// <summary>Единый знак отсутствующего значения.</summary>
    public const string Missing = "—";
    /// <summary>Граница, после которой округление и образ значения не имеют смысла.</summary>
    private const double DecimalLimit = 7.9e+27;

    /// <summary>
    /// Two columns, matching the date and time fields that CsvDateTime separates with ";".
    /// </summary>
    public const string CsvDateTimeHeader = "Дата;Время";

    /// <summary>Канонические шаблоны, чтобы отчёты не расходились в формате.</summary>
    public static string CsvDateTime(DateTime time, bool milliseconds = false)
    {
        return time.ToString("dd.MM.yyyy", CsvCulture) + ";"
            + time.ToString(milliseconds ? "HH:mm:ss.fff" : "HH:mm:ss", CsvCulture);
    }

    /// <summary>
    /// Делает культуру отображения культурой по умолчанию для текущего и всех новых потоков.
    /// </summary>
    public static void UseByDefault()
    {
        // Default* covers threads started afterwards; the calling thread is already running, so
        // its Current* values are set as well.
        CultureInfo culture = Culture;
        CultureInfo.DefaultThreadCurrentCulture = culture;
        CultureInfo.DefaultThreadCurrentUICulture = culture;
        CultureInfo.CurrentCulture = culture;
        CultureInfo.CurrentUICulture = culture;
    }

    /// <summary>
    /// Округляет вещественное значение так, что одинаковые измерения
    /// дают одинаковый текст и исчезают флаппинг на границах.
    /// Округление идёт через <c>decimal</c> от нуля; нечисловые и слишком
    /// большие значения возвращаются без изменений.
    /// </summary>
    public static double Round(double value, int decimals)
    {
        // The decimal cast below throws for NaN, infinity and magnitudes outside the decimal
        // range, so such values skip rounding and come back unchanged.
        if (!double.IsFinite(value) || Math.Abs(value) >= DecimalLimit)
        {
            return value;
        }

        // Decimals outside 0..15 are clamped instead of throwing. AwayFromZero turns 2.5 into 3
        // and -2.5 into -3, where the double default would give 2 and -2.
        return (double)Math.Round((decimal)value, Math.Clamp(decimals, 0, 15),
            MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Количество с подписью, склонённой по правилам русского языка.
    /// Числительное не локализуется.
    /// </summary>
    public static string Count(long count, string one, string few, string many)
    {
        // Abs makes negatives decline like positives. For example, 1, 21 and 101 take one; 2–4 and
        // 22 take few; 0, 5, 11–14 and 112 take many.
        long dozen = Math.Abs(count) % 100;
        long unit = dozen % 10;
        string label = dozen is >= 11 and <= 14 ? many
            : unit == 1 ? one
            : unit is >= 2 and <= 4 ? few
            : many;
        // Invariant culture keeps a plain "-" whatever the display culture.
        return count.ToString(CultureInfo.InvariantCulture) + " " + label;
    }
    /// <summary>Число с фиксированным числом знаков независимо от величины значения.</summary>
    public static string Fixed(double value, int decimals, CultureInfo? culture = null)
    {
        return Format(value, decimals, true, culture);
    }

    /// <summary>Null значит отсутствующее измерение.</summary>
    public static string Fixed(double? value, int decimals, CultureInfo? culture = null)
    {
        return value is double v ? Fixed(v, decimals, culture) : Missing;
    }

    /// <summary>Число с точностью «не более decimals» и без хвостовых нулей.</summary>
    public static string Number(double value, int decimals = 3, CultureInfo? culture = null)
    {
        return Format(value, decimals, false, culture);
    }

    /// <summary>Показания могут быть не заполнены независимо от успеха чтения.</summary>
    public static string Number(double? value, int decimals = 3, CultureInfo? culture = null)
    {
        return value is double v ? Number(v, decimals, culture) : Missing;
    }

    /// <summary>Фиксированная разрешающая способность получает явный плюс у положительного значения.</summary>
    public static string Signed(double value, int decimals, CultureInfo? culture = null)
    {
        return WithPlus(value, decimals, Fixed(value, decimals, culture));
    }

    /// <summary>И отрицательные, и положительные отклонения получают явный знак.</summary>
    public static string SignedNumber(double value, int decimals = 3, CultureInfo? culture = null)
    {
        return WithPlus(value, decimals, Number(value, decimals, culture));
    }

    /// <summary>Положительное округлённое до точности значение получает явный плюс, как и отрицательное минус.</summary>
    private static string WithPlus(double value, int decimals, string text)
    {
        // The sign test uses the value rounded to the shown precision, so 0.0004 at 3 decimals
        // prints "0" with no plus, while 0.0006 prints "+0,001".
        return double.IsFinite(value) && Round(value, decimals) > 0 ? "+" + text : text;
    }

    /// <summary>
    /// Единая реализация <see cref="Fixed"/> и <see cref="Number"/>.
    /// Значения до <see cref="DecimalLimit"/> округляются в <c>decimal</c> от нуля,
    /// так что двоичная ошибка вида 3.005d = 3.00499… не уходит в текст;
    /// более крупные значения форматируются как есть. Точность ограничена 15 знаками:
    /// "F"-спецификатор для фиксированного числа знаков, "0.#…" для числа без хвостовых нулей.
    /// </summary>
    private static string Format(
        double value, int decimals, bool fixedDecimals, CultureInfo? culture)
    {
        // Non-finite values show the shared missing mark and never reach the decimal cast, which
        // would throw on them.
        if (!double.IsFinite(value))
        {
            return Missing;
        }

        CultureInfo active = culture ?? Culture;
        decimals = Math.Clamp(decimals, 0, 15);
        // For example, "F2" prints 1.5 as "1,50", while Number with 3 decimals uses "0.###" and
        // prints 1.5 as "1,5" and 2.0 as "2".
        string spec = fixedDecimals ? "F" + decimals.ToString(CultureInfo.InvariantCulture)
            : decimals == 0 ? "0" : "0." + new string('#', decimals);
        // Beyond the limit the double is formatted directly, with .NET's own rounding rather than
        // AwayFromZero.
        if (Math.Abs(value) >= DecimalLimit)
        {
            return value.ToString(spec, active);
        }

        // Ноль без знака в точной арифметике приводится к decimal.Zero:
        // иначе decimal -0m напечатался бы как минус-ноль.
        decimal rounded = Math.Round((decimal)value, decimals,
            MidpointRounding.AwayFromZero);
        if (rounded == decimal.Zero)
        {
            rounded = decimal.Zero;
        }
        return rounded.ToString(spec, active);
    }

    /// <summary>
    /// Берёт копию ru-RU; если культура недоступна (<see cref="CultureNotFoundException"/>),
    /// строит инвариантную с запятой и пробелом между разрядами. Знак минуса задаётся параметром.
    /// </summary>
    private static CultureInfo CreateCulture(bool typographicMinus)
    {
        CultureInfo copy;
        try
        {
            // ru-RU обязателен: случайная локальная культура молча поменяла бы запятую на точку.
            copy = (CultureInfo)CultureInfo.GetCultureInfo("ru-RU").Clone();
        }
        catch (CultureNotFoundException)
        {
            // The invariant fallback uses "." and ","; they are replaced with the Russian comma
            // and space so numbers look the same either way.
            copy = (CultureInfo)CultureInfo.InvariantCulture.Clone();
            copy.NumberFormat.NumberDecimalSeparator = ",";
            copy.NumberFormat.NumberGroupSeparator = " ";
        }

        copy.NumberFormat.NegativeSign = typographicMinus ? "−" : "-";
        // Read-only because both cultures are shared statics: any attempt to change their format
        // data throws InvalidOperationException.
        return CultureInfo.ReadOnly(copy);
    }

    /// <summary>
    /// Культура отображения: ru-RU с типографским минусом «−».
    /// </summary>
    public static CultureInfo Culture { get; } = CreateCulture(true);

    /// <summary>
    /// Культура CSV: те же разделители, но обычный минус «-».
    /// </summary>
    public static CultureInfo CsvCulture { get; } = CreateCulture(false);
}
