using System.Reflection;

namespace MivoNia.Core;

/// <summary>
/// Показывает пользователю номер версии вместо длинной идентификаторной строки
/// сборки, которую SourceLink дополняет хешем коммита.
/// </summary>
public static class VersionText
{
    public static string Format(string? informational)
    {
        if (string.IsNullOrEmpty(informational))
        {
            return TextFormat.Missing;
        }

        // SourceLink дописывает идентификатор коммита после "+": пользователю
        // показываются только первые семь его знаков.
        int sourceLink = informational.IndexOf('+');
        if (sourceLink < 0)
        {
            return informational;
        }

        // Only the first "+" splits the string, and a suffix shorter than seven characters is kept
        // whole. For example, "1.4.2+0123456789" becomes "1.4.2 (сборка 0123456)".
        string hash = informational[(sourceLink + 1)..];
        return informational[..sourceLink] + " (сборка " + hash[..Math.Min(7, hash.Length)] + ")";
    }
}
