using MivoNia.Core.Archive;
using MivoNia.Runtime;
using MivoNia.Runtime.Archive;
using System.Globalization;
using System.IO.Compression;
using System.Text;

namespace MivoNia.App.Services;

/// <summary>Набор файлов, который попадёт в архив, — с собранным итогом, чтобы показать ещё до запуска, какого он будет размера.</summary>
public sealed record ArchiveBundlePlan(IReadOnlyList<ArchiveBundleFile> Files, long Bytes, DateOnly? FromUtc)
{
    public string Summary => Files.Count == 0
        ? "нет файлов за этот срок"
        : $"≈ {ArchiveService.FormatBytes(Bytes)} · {Files.Count} {Noun(Files.Count)}";

    /// <summary>
    /// Russian plural form: ending 1 gives "файл" except 11; endings 2–4 give "файла" except 12–14;
    /// all else "файлов". So 21 → файл, 22 → файла, 12 and 112 → файлов.
    /// </summary>
    private static string Noun(int count) => count % 10 == 1 && count % 100 != 11
        ? "файл"
        : count % 10 is >= 2 and <= 4 && count % 100 is < 12 or > 14
            ? "файла"
            : "файлов";
}

/// <summary>Находит в папке архива сырой журнал и карточки модулей и собирает из них zip для поддержки.</summary>
public static class ArchiveBundle
{
    /// <summary>Корневая папка внутри zip: там всё, что попало из архива, по тем же папкам, что и на диске.</summary>
    public const string RootEntry = "Архив";

    /// <summary>Какие сутки за срок попадут в архив и сколько это будет весить, — без записи ни одного байта.</summary>
    public static ArchiveBundlePlan Plan(string archiveDirectory, ArchivePeriod period, DateTimeOffset now, TimeZoneInfo? zone = null)
    {
        zone ??= TimeZoneInfo.Local;
        DateOnly? from = null;
        if (period.Days is { } days)
        {
            var today = TimeZoneInfo.ConvertTime(now, zone).Date;
            // Days of zero or less still cover today. Days = 7 goes back 6 days, so the period
            // covers seven days including today.
            var firstDay = today.AddDays(-(Math.Max(days, 1) - 1));
            // Local midnight of the first day becomes a UTC date because day folders are named by
            // UTC. In UTC+3, local midnight on the 10th is 21:00 UTC on the 9th, so the floor is
            // the 9th.
            from = DateOnly.FromDateTime(new DateTimeOffset(firstDay, zone.GetUtcOffset(firstDay)).UtcDateTime);
        }

        var files = new List<ArchiveBundleFile>();
        foreach (var module in ArchiveAreas.All(archiveDirectory))
        {
            if (!Directory.Exists(module))
            {
                continue;
            }

            try
            {
                // Module cards are taken whatever the period, including any file whose name starts
                // with health.json.
                foreach (var file in new DirectoryInfo(module).EnumerateFiles("health.json*"))
                {
                    files.Add(new ArchiveBundleFile(file.FullName, EntryName(archiveDirectory, file.FullName), file.Length));
                }

                foreach (var day in Directory.EnumerateDirectories(module, "*", SearchOption.AllDirectories))
                {
                    // Only folders named dd-MM-yyyy count as days. AllDirectories still walks
                    // below folders with other names.
                    if (!DateOnly.TryParseExact(Path.GetFileName(day), "dd-MM-yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
                        || from is { } floor && date < floor)
                    {
                        continue;
                    }

                    foreach (var file in new DirectoryInfo(day).EnumerateFiles())
                    {
                        files.Add(new ArchiveBundleFile(file.FullName, EntryName(archiveDirectory, file.FullName), file.Length));
                    }
                }
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // одну папку увиденную не нашли или не пустили — остальное всё равно архивируется, а счёт показывает прочитанное
            }
        }

        // Ordinal order keeps entries in the same order whatever the enumeration order or culture.
        files.Sort(static (left, right) => string.CompareOrdinal(left.Entry, right.Entry));

        return new(files, files.Sum(static file => file.Size), from);
    }

    /// <summary>Пишет zip в <paramref name="zipPath"/>: сначала собирается рядом с ним, так что читатель облака не поймает недозаписанный файл.</summary>
    public static int Create(string zipPath, ArchiveBundlePlan plan, ArchivePeriod period, string archiveDirectory, DateTimeOffset now, IProgress<int>? progress = null)
        => Write(zipPath, plan.Files, skipped => Summary(plan, period, archiveDirectory, now, skipped), progress);

    /// <summary>
    /// Пишет файлы в zip, последней записью — «Сведения.txt» с текстом <paramref name="describe"/> по списку
    /// непрочитанных; возвращает число записей вместе со сводкой. Так же собирает zip и <see cref="SupportBundle"/>.
    /// </summary>
    internal static int Write(string zipPath, IReadOnlyList<ArchiveBundleFile> files, Func<IReadOnlyList<string>, string> describe, IProgress<int>? progress = null)
    {
        // The temp file sits next to the target, so the final move stays on one volume.
        var temp = zipPath + ".tmp";
        var skipped = new List<string>();
        using (var file = new FileStream(temp, FileMode.Create, FileAccess.Write))
        using (var zip = new ZipArchive(file, ZipArchiveMode.Create))
        {
            var processed = 0;
            foreach (var item in files)
            {
                try
                {
                    // Sharing ReadWrite and Delete lets files still being written or rotated by
                    // the running app be read.
                    using var source = new FileStream(item.Source, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                    using var entry = zip.CreateEntry(item.Entry, CompressionLevel.Fastest).Open();
                    source.CopyTo(entry);
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                    skipped.Add(item.Entry + ": " + exception.Message);
                }

                // Skipped files are counted too, so progress always ends at files.Count.
                progress?.Report(++processed);
            }

            // The summary is written last so it lists every skipped file.
            var summary = zip.CreateEntry("Сведения.txt").Open();
            using var writer = new StreamWriter(summary, new UTF8Encoding(true));
            writer.Write(describe(skipped));
        }

        File.Move(temp, zipPath, overwrite: true);
        // This is the number of entries written, including Сведения.txt. With 10 planned and 2
        // skipped, it returns 9.
        return files.Count - skipped.Count + 1;
    }

    /// <summary>
    /// Zip entry names use '/', so Windows separators are replaced.
    /// </summary>
    private static string EntryName(string archiveDirectory, string file) => RootEntry + '/' + Path.GetRelativePath(archiveDirectory, file).Replace('\\', '/');

    private static string Summary(ArchiveBundlePlan plan, ArchivePeriod period, string archiveDirectory, DateTimeOffset now, IReadOnlyList<string> skipped)
    {
        var text = new StringBuilder();
        text.AppendLine($"{AppInfo.Product} — архив для поддержки");
        text.AppendLine($"Собран: {now:dd.MM.yyyy HH:mm:ss} (UTC{now:zzz}), компьютер {Environment.MachineName}");
        text.AppendLine($"Срок: {period.Title}" + (plan.FromUtc is { } from ? $" — папки суток UTC с {from:dd.MM.yyyy}" : string.Empty));
        text.AppendLine($"Папка архива: {archiveDirectory}");
        var modules = ArchiveAreas.ModuleFolders(archiveDirectory).Select(Path.GetFileName).ToArray();
        text.AppendLine($"Модули (заводские номера): {(modules.Length == 0 ? "нет" : string.Join(", ", modules))}");
        text.AppendLine($"Файлов: {plan.Files.Count}, {ArchiveService.FormatBytes(plan.Bytes)} до сжатия");
        text.AppendLine();
        text.AppendLine($"Папка «{RootEntry}» в zip повторяет раскладку папки Archive (Модули\\<номер>\\…, Объект\\…; сутки — по UTC).");
        if (skipped.Count > 0)
        {
            text.AppendLine();
            text.AppendLine("Не удалось прочитать:");
            foreach (var line in skipped)
            {
                text.AppendLine(line);
            }
        }

        return text.ToString();
    }
}
