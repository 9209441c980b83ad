using System.Globalization;
using MivoNia.Core.Configuration;
using MivoNia.Core.Model;

namespace MivoNia.Core.Site;

/// <summary>
/// Файлы папки профилей: установка проверенного профиля на место прежних файлов того же проекта
/// ПЛК и удаление файла.
/// </summary>
public static class ProfileFiles
{
    /// <summary>
    /// Записывает профиль в папку под именем «модель проект время.lqprofile» и удаляет прежние
    /// файлы проекта из <paramref name="previous"/>. Возвращает путь нового файла.
    /// </summary>
    public static string Install(string directory, uint ide, string name, byte[] content, IEnumerable<string> previous, DateTime now)
    {
        // The list is taken before writing: it may be a query over files that this call changes.
        var replaced = previous.ToArray();
        Directory.CreateDirectory(directory);
        var file = Path.Combine(directory,
            $"{SafeName(name)} {ModuleIdentity.FormatIde(ide)} {now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture)}{ProfileFile.FileExtension}");
        // The copy is finished under another name first, so the folder never holds half a profile.
        var temp = file + ".tmp";
        File.WriteAllBytes(temp, content);
        File.Move(temp, file, overwrite: true);
        // The old files go only once the new one stands; a file that is the new one is kept.
        foreach (var old in replaced.Where(old => !Path.GetFullPath(old).Equals(Path.GetFullPath(file), StringComparison.OrdinalIgnoreCase)))
            File.Delete(old);
        return file;
    }

    /// <summary>Удаляет файл профиля.</summary>
    public static void Remove(string file) => File.Delete(file);

    /// <summary>Characters a file name cannot hold become «_»; an empty name becomes «профиль».</summary>
    private static string SafeName(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var safe = new string(name.Trim().Select(character => invalid.Contains(character) ? '_' : character).ToArray());
        return safe.Length == 0 ? "профиль" : safe;
    }
}
