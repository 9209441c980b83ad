namespace MivoNia.Cloud.Client;

/// <summary>
/// Каталоги лога ноутбука: корень данных (для ключа файла), папка архива
/// и папка тестов.
/// </summary>
/// <param name="DataRoot">Корень данных — от него ключ.</param>
/// <param name="ArchiveDirectory">Папка архива.</param>
/// <param name="TestsDirectory">Папка тестов.</param>
public sealed record UploadFolders(string DataRoot, string ArchiveDirectory, string TestsDirectory)
{
    /// <summary>
    /// Ключ файла на облаке: относительный путь без суффиксов записи —
    /// устойчив к переходу <c>.writing → .archive</c>.
    /// </summary>
    public string KeyOf(string path)
    {
        // Backslashes become '/' so keys look the same on every machine; only one trailing suffix
        // is stripped, ignoring case. E.g. root C:\data and C:\data\a\m.detail.000001.writing give
        // "a/m.detail.000001", the same key the file keeps after becoming .archive.
        var key = Path.GetRelativePath(DataRoot, path).Replace('\\', '/');
        foreach (var suffix in new[] { ".writing", ".archive" })
        {
            if (key.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
            {
                return key[..^suffix.Length];
            }
        }

        return key;
    }
}

/// <summary>
/// Тип кандидата на загрузку. Тип входит в ключ состояния вместе с ключом
/// файла.
/// </summary>
public enum CloudFileKind
{
    /// <summary>Нативный файл архива (<c>.detail.</c>/<c>.summary.</c>).</summary>
    Archive,

    /// <summary>Файл вывода тестов (<c>.lqtest</c>).</summary>
    Trial,

    /// <summary>health.json модуля (m85).</summary>
    Health,
}

/// <summary>Кандидат на загрузку одного файла.</summary>
/// <param name="Key">Ключ файла на облаке (без суффиксов записи).</param>
/// <param name="Kind">Тип файла — второй контур ключа состояния.</param>
/// <param name="Path">Путь к локальному файлу.</param>
/// <param name="Open">Файл ещё открыт записью (<c>.writing</c>).</param>
/// <param name="Length">Размер файла.</param>
/// <param name="ModifiedUtc">Время изменения.</param>
public sealed record UploadCandidate(
    string Key,
    CloudFileKind Kind,
    string Path,
    bool Open,
    long Length,
    DateTime ModifiedUtc);

/// <summary>
/// Скан лога ноутбука на кандидатов UPLOAD (m51).
/// </summary>
public static partial class UploadScanner
{
    /// <summary>Кандидаты всех папок; недоступные файлы молча мимо.</summary>
    public static IReadOnlyList<UploadCandidate> Scan(UploadFolders folders)
    {
        var result = new List<UploadCandidate>();

        foreach (var archive in new[]
        {
            Path.Combine(folders.ArchiveDirectory, "Модули"),
            Path.Combine(folders.ArchiveDirectory, "Объект"),
        })
        {
            foreach (var path in Files(archive, "*"))
            {
                var name = Path.GetFileName(path);
                var writing = name.EndsWith(".writing", StringComparison.OrdinalIgnoreCase);
                // Names must end in .detail. or .summary., six digits, an optional -N, then
                // .archive or .writing; anything else in these folders is skipped.
                if (ArchiveName().IsMatch(name))
                {
                    Add(folders, path, CloudFileKind.Archive, writing, result);
                }
            }
        }

        // m85: health.json каждого модуля — тип Health, Open=false.
        const string Health = "health.json";
        // Directories with the default "*" is top-level only, so health.json is taken only
        // directly inside each immediate module folder.
        foreach (var module in Directories(Path.Combine(folders.ArchiveDirectory, "Модули")))
        {
            var healthPath = Path.Combine(module, Health);
            if (File.Exists(healthPath))
            {
                Add(folders, healthPath, CloudFileKind.Health, false, result);
            }
        }

        foreach (var path in Files(folders.TestsDirectory, "*.lqtest"))
        {
            Add(folders, path, CloudFileKind.Trial, false, result);
        }

        return result;
    }

    private static IEnumerable<string> Files(string root, string pattern)
    {
        try
        {
            // ToList runs the enumeration inside the try, so a folder failing midway is caught
            // here instead of surfacing later at the caller; a missing folder yields nothing.
            return Directory.Exists(root)
                ? Directory.EnumerateFiles(root, pattern, SearchOption.AllDirectories).ToList()
                : [];
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return [];
        }
    }

    private static IEnumerable<string> Directories(string root, string pattern = "*")
    {
        try
        {
            // The "*" pattern means one level; any other pattern searches recursively.
            return Directory.Exists(root)
                ? Directory.EnumerateDirectories(root, pattern, pattern == "*"
                        ? SearchOption.TopDirectoryOnly
                        : SearchOption.AllDirectories)
                    .ToList()
                : [];
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return [];
        }
    }

    [System.Text.RegularExpressions.GeneratedRegex(
        @"\.(detail|summary)\.\d{6}(-\d+)?\.(archive|writing)$",
        System.Text.RegularExpressions.RegexOptions.IgnoreCase
        | System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
    private static partial System.Text.RegularExpressions.Regex ArchiveName();

    private static void Add(UploadFolders folders, string path, CloudFileKind kind, bool open, List<UploadCandidate> result)
    {
        try
        {
            var info = new FileInfo(path);
            // A file removed between enumeration and this check is skipped.
            if (!info.Exists)
            {
                return;
            }

            // Length and write time are a snapshot from the scan; an open .writing file may
            // already be larger.
            result.Add(new UploadCandidate(
                folders.KeyOf(path),
                kind,
                path,
                open,
                info.Length,
                info.LastWriteTimeUtc));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
        }
    }
}
