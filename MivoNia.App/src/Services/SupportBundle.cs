using System.Text;

namespace MivoNia.App.Services;

/// <summary>
/// Отчёт для поддержки: настройки, профили модулей и журналы работы (с отчётами о сбоях) в одном
/// zip. Архив измерений собирает <see cref="ArchiveBundle"/>; zip пишется так же, как у него.
/// </summary>
public static class SupportBundle
{
    /// <summary>Настройки облака хранят ключ ноутбука и учётку — в отчёт они не попадают.</summary>
    private static readonly string[] Excluded = ["cloud.json"];

    /// <summary>Пишет zip рядом во временный файл и ставит его на место; возвращает число записей, со сводкой.</summary>
    public static int Create(string zipPath, AppPaths paths, DateTimeOffset now)
    {
        var files = new List<ArchiveBundleFile>();
        foreach (var (folder, entry) in new[] { (paths.SettingsDirectory, "Settings"), (paths.ProfilesDirectory, "Profiles"), (paths.LogsDirectory, "Logs") })
        {
            if (!Directory.Exists(folder)) continue;
            foreach (var source in new DirectoryInfo(folder).EnumerateFiles().OrderBy(file => file.Name, StringComparer.Ordinal))
            {
                if (Excluded.Contains(source.Name, StringComparer.OrdinalIgnoreCase)) continue;
                files.Add(new ArchiveBundleFile(source.FullName, entry + "/" + source.Name, source.Length));
            }
        }

        return ArchiveBundle.Write(zipPath, files, skipped =>
        {
            var text = new StringBuilder();
            text.AppendLine($"{AppInfo.Product} — отчёт для поддержки");
            text.AppendLine($"Собран: {now:dd.MM.yyyy HH:mm:ss} (UTC{now:zzz}), компьютер {Environment.MachineName}");
            text.AppendLine($"Папка данных: {paths.DataRoot}");
            text.AppendLine($"Файлов: {files.Count - skipped.Count}" + (skipped.Count == 0 ? "." : $", не прочитано {skipped.Count}:"));
            foreach (var line in skipped) text.AppendLine(line);
            return text.ToString();
        });
    }
}
