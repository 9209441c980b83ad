using System.Collections.Concurrent;
using PdfSharpCore.Fonts;

/*
 * Встроенный шрифт для отчётов.
 *
 * Liberation Sans лежит ресурсом в этой сборке, поэтому PDFsharp получает его
 * отсюда, а не ищет в каталогах шрифтов системы.
 */

namespace MivoNia.Reports;

/// <summary>Файлы встроенного шрифта.</summary>
internal static class ReportFontFiles
{
    /// <summary>Имя семейства шрифта.</summary>
    public const string Family = "Liberation Sans";

    /// <summary>Уже загруженные файлы шрифта по имени файла.</summary>
    private static readonly ConcurrentDictionary<string, byte[]> Cache =
        new ConcurrentDictionary<string, byte[]>(StringComparer.Ordinal);

    public static byte[] Get(bool bold, bool italic)
    {
        // GetOrAdd can run Load more than once when threads race on the same file, but only one
        // array is kept. The cache never holds more than the four face files.
        return Cache.GetOrAdd(FileName(bold, italic), Load);
    }

    public static string FileName(bool bold, bool italic) => bold
        ? italic ? "LiberationSans-BoldItalic.ttf" : "LiberationSans-Bold.ttf"
        : italic ? "LiberationSans-Italic.ttf" : "LiberationSans-Regular.ttf";

    private static byte[] Load(string fileName)
    {
        using Stream result = typeof(ReportFontFiles).Assembly
            .GetManifestResourceStream($"MivoNia.Reports.Fonts.{fileName}")
            ?? throw new InvalidOperationException($"В сборке отчётов нет шрифта {fileName}.");
        using MemoryStream copy = new MemoryStream();
        // The resource stream is disposed on return, so the bytes are copied into an array that
        // outlives it.
        result.CopyTo(copy);
        return copy.ToArray();
    }
}

/// <summary>Разрешение шрифтов для PDFsharp. Поставляет встроенный шрифт вместо поиска на диске.</summary>
internal sealed class ReportFonts : IFontResolver
{
    private static readonly object Sync = new object();

    private static bool installed;

    /// <summary>
    /// Регистрирует шрифты один раз на процесс, если другой резолвер ещё не задан.
    /// </summary>
    public static void Install()
    {
        lock (Sync)
        {
            if (installed)
            {
                return;
            }

            // A resolver already set elsewhere is left in place; PdfSharpCore's own default, which
            // searches the system fonts, is replaced. The flag is still set, so later calls never
            // replace it.
            if (GlobalFontSettings.FontResolver is null or PdfSharpCore.Utils.FontResolver)
            {
                GlobalFontSettings.FontResolver = new ReportFonts();
            }

            installed = true;
        }
    }

    public string DefaultFontName => ReportFontFiles.Family;

    public FontResolverInfo ResolveTypeface(string familyName, bool bold, bool italic)
    {
        // The requested family is ignored. Every request maps to Liberation Sans, with the style
        // as letters after '#': bold italic gives "LiberationSans#bi".
        return new FontResolverInfo("LiberationSans#"
            + (bold ? "b" : string.Empty) + (italic ? "i" : string.Empty));
    }

    public byte[] GetFont(string faceName)
    {
        // Only the text after '#' is read for the 'b' and 'i' style letters that ResolveTypeface
        // writes.
        string suffix = faceName.Substring(faceName.IndexOf('#') + 1);
        return ReportFontFiles.Get(suffix.Contains('b'), suffix.Contains('i'));
    }
}
