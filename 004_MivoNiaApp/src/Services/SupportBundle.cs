using System.IO.Compression;
using System.Text;

namespace MivoNia.App.Services;

/// <summary>
/// Отчёт для поддержки: настройки, профили модулей и журналы работы (с отчётами о сбоях) в одном
/// zip. Архив измерений собирает <see cref="ArchiveBundle"/>.
/// </summary>
public static class SupportBundle
{
    /// <summary>Настройки облака хранят ключ ноутбука и учётку — в отчёт они не попадают.</summary>
    private static readonly string[] Excluded = ["cloud.json"];

    /// <summary>Пишет zip рядом во временный файл и ставит его на место; возвращает число записей, со сводкой.</summary>
    public static int Create(string zipPath, AppPaths paths, DateTimeOffset now)
    {
        var temp = zipPath + ".tmp";
        var skipped = new List<string>();
        var written = 0;
        using (var file = new FileStream(temp, FileMode.Create, FileAccess.Write))
        using (var zip = new ZipArchive(file, ZipArchiveMode.Create))
        {
            foreach (var (folder, entry) in new[] { (paths.SettingsDirectory, "Settings"), (paths.ProfilesDirectory, "Profiles"), (paths.LogsDirectory, "Logs") })
            {
                if (!Directory.Exists(folder)) continue;
                foreach (var source in Directory.EnumerateFiles(folder).Order(StringComparer.Ordinal))
                {
                    if (Excluded.Contains(Path.GetFileName(source), StringComparer.OrdinalIgnoreCase)) continue;
                    var name = entry + "/" + Path.GetFileName(source);
                    try
                    {
                        // The log being written right now is shared for writing.
                        using var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                        using var output = zip.CreateEntry(name, CompressionLevel.Fastest).Open();
                        input.CopyTo(output);
                        written++;
                    }
                    catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                    {
                        skipped.Add(name + ": " + exception.Message);
                    }
                }
            }

            using var writer = new StreamWriter(zip.CreateEntry("Сведения.txt").Open(), new UTF8Encoding(true));
            writer.WriteLine($"{AppInfo.Product} — отчёт для поддержки");
            writer.WriteLine($"Собран: {now:dd.MM.yyyy HH:mm:ss} (UTC{now:zzz}), компьютер {Environment.MachineName}");
            writer.WriteLine($"Папка данных: {paths.DataRoot}");
            writer.WriteLine($"Файлов: {written}" + (skipped.Count == 0 ? "." : $", не прочитано {skipped.Count}:"));
            foreach (var line in skipped) writer.WriteLine(line);
        }

        File.Move(temp, zipPath, overwrite: true);
        return written + 1;
    }
}
