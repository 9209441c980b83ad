namespace MivoNia.Core.Configuration;

/// <summary>
/// Построение путей составных настроек через косую черту (<c>signals/3/address</c>).
/// Единообразная форма позволяет связать сообщения проверки из разных разделов
/// с одной настройкой.
/// </summary>
public static class ConfigPath
{
    /// <summary>
    /// Строит путь из непустых частей через <c>/</c>: <c>signals/12/mode</c>.
    /// Пустые части и <c>null</c> пропускаются, чтобы не получалось лишних разделителей.
    /// </summary>
    public static string Join(params object?[] parts)
    {
        // Only null and parts whose text is exactly empty are dropped; whitespace-only parts stay.
        // For example, ("signals", null, 3, "", "address") gives "signals/3/address".
        var tokens = parts
            .Where(part => part is not null && part.ToString() != string.Empty)
            .Select(part => part!.ToString());
        // Parts are not escaped, so a part that contains '/' adds extra path levels.
        return string.Join('/', tokens);
    }

    /// <summary>Метка элемента массива: идентификатор без пробелов по краям или <c>#index</c>, если идентификатор пуст.</summary>
    public static string Item(string? id, int index)
        => string.IsNullOrWhiteSpace(id) ? $"#{index}" : id.Trim();
}
