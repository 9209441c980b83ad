namespace MivoNia.Core.Steps;

/// <summary>
/// Правило выбора ступени относительно уставки.
/// </summary>
public enum SelectionPolicy
{
    /// <summary>
    /// Ближайшая по модулю отклонения.
    /// </summary>
    Nearest,

    /// <summary>
    /// Не выше уставки.
    /// </summary>
    NotAbove,

    /// <summary>
    /// Не ниже уставки.
    /// </summary>
    NotBelow
}

/// <summary>
/// Ключи и тексты правил выбора ступеней.
/// </summary>
public static class SelectionPolicies
{
    /// <summary>
    /// Получает стабильный ключ правила.
    /// </summary>
    public static string ToKey(this SelectionPolicy policy) => policy switch
    {
        SelectionPolicy.Nearest => "nearest",
        SelectionPolicy.NotAbove => "notAbove",
        SelectionPolicy.NotBelow => "notBelow",
        _ => throw new ArgumentOutOfRangeException(nameof(policy))
    };

    /// <summary>
    /// Выполняет разбор ключа правила.
    /// </summary>
    public static bool TryParse(string? key, out SelectionPolicy policy)
    {
        // Every enum member goes through ToKey, so a member added without a key arm makes parsing
        // throw instead of returning false.
        foreach (SelectionPolicy candidate in Enum.GetValues<SelectionPolicy>())
        {
            // Ordinal and case-insensitive, so "NOTABOVE" also parses; a null or unknown key
            // matches nothing and falls through.
            if (string.Equals(candidate.ToKey(), key, StringComparison.OrdinalIgnoreCase))
            {
                policy = candidate;
                return true;
            }
        }

        // Nearest comes back alongside false, so callers must check the result before using it.
        policy = SelectionPolicy.Nearest;
        return false;
    }

    /// <summary>
    /// Получает отображаемое имя правила.
    /// </summary>
    public static string ToText(this SelectionPolicy policy) => policy switch
    {
        SelectionPolicy.Nearest => "Ближайшая к уставке",
        SelectionPolicy.NotAbove => "Не выше уставки",
        SelectionPolicy.NotBelow => "Не ниже уставки",
        _ => policy.ToString()
    };
}
