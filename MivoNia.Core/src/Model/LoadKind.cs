using System.Collections.ObjectModel;

namespace MivoNia.Core.Model;

/// <summary>
/// Характер ступени: активная, индуктивная или ёмкостная. От него зависит единица номинала
/// и знак реактивной нагрузки ступени.
/// </summary>
public enum LoadKind
{
    /// <summary>Активная нагрузка (резистивный элемент).</summary>
    Active,
    /// <summary>Индуктивная реактивная нагрузка (дроссель).</summary>
    Inductive,
    /// <summary>Ёмкостная реактивная нагрузка (конденсатор).</summary>
    Capacitive,
}

/// <summary>Ключи, тексты и знаки видов нагрузки.</summary>
public static class LoadKinds
{
    /// <summary>Все виды нагрузки: активная, индуктивная, ёмкостная.</summary>
    public static IReadOnlyList<LoadKind> All { get; } = new ReadOnlyCollection<LoadKind>(
        new[] { LoadKind.Active, LoadKind.Inductive, LoadKind.Capacitive });

    /// <summary>Реактивные виды нагрузки.</summary>
    public static IReadOnlyList<LoadKind> Reactive { get; } = new ReadOnlyCollection<LoadKind>(
        new[] { LoadKind.Inductive, LoadKind.Capacitive });

    /// <summary>Ключ входного файла: <c>R</c>, <c>L</c> или <c>C</c>.</summary>
    public static string ToKey(this LoadKind kind) => kind switch
    {
        LoadKind.Active => "R",
        LoadKind.Inductive => "L",
        LoadKind.Capacitive => "C",
        _ => throw new ArgumentOutOfRangeException(nameof(kind)),
    };

    /// <summary>Вид нагрузки по ключу входного файла.</summary>
    public static bool TryParse(string? key, out LoadKind kind)
    {
        // The key is trimmed and compared without regard to case, so " l " parses as Inductive. A
        // null key matches nothing.
        foreach (var value in All)
            if (string.Equals(value.ToKey(), key?.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                kind = value;
                return true;
            }
        // On failure, kind is set to Active, so callers must check the return value.
        kind = LoadKind.Active;
        return false;
    }

    /// <summary>Нагрузка реактивная.</summary>
    public static bool IsReactive(this LoadKind kind) => kind != LoadKind.Active;

    /// <summary>Вид нагрузки по-русски.</summary>
    public static string ToText(this LoadKind kind) => kind switch
    {
        LoadKind.Active => "активная",
        LoadKind.Inductive => "индуктивная",
        LoadKind.Capacitive => "ёмкостная",
        _ => kind.ToString(),
    };

    /// <summary>Пометка вида у номинала ступени: <c>(L)</c>, <c>(C)</c>, у активной — пусто.</summary>
    public static string ToMark(this LoadKind kind) => kind switch
    {
        LoadKind.Inductive => "(L)",
        LoadKind.Capacitive => "(C)",
        _ => string.Empty,
    };

    /// <summary>Единица измерения номинала ступени.</summary>
    public static string Unit(this LoadKind kind) => kind == LoadKind.Active ? "кВт" : "квар";

    /// <summary>Единица номинала вместе с пометкой вида.</summary>
    public static string UnitWithMark(this LoadKind kind) => Unit(kind) + ToMark(kind);

    /// <summary>
    /// Знак реактивной нагрузки ступени при суммировании: у индуктивной она положительная,
    /// у ёмкостной — отрицательная, у активной реактивной нагрузки нет.
    /// </summary>
    public static int Sign(this LoadKind kind) => kind switch
    {
        LoadKind.Inductive => 1,
        LoadKind.Capacitive => -1,
        _ => 0,
    };

    /// <summary>
    /// Вид нагрузки по измеренной реактивной мощности: её знак показывает, какая нагрузка
    /// запитана. Нулевая норма вида не имеет.
    /// </summary>
    public static LoadKind? OfReactive(double reactive)
        => reactive > 0 ? LoadKind.Inductive : reactive < 0 ? LoadKind.Capacitive : null;
}
