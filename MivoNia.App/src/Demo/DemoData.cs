using System.IO;
using System.Security.Cryptography;
using System.Text;
using MivoNia.App.Services;
using MivoNia.Simulation;

namespace MivoNia.App.Demo;

/// <summary>
/// Data of the demo modules, embedded in the binary as resources (DESIGN.md §12): the assembly carries the data of
/// every module, so the built binary opens alone and offline («автономная работа») — without a single installation,
/// registry entry or disk layout. Resources are named from the folder of the source tree: `demo/{module}/{file}`.
/// </summary>
internal static class DemoData
{
    /// <summary>
    /// Resource names are matched with a backslash separator throughout, so the prefix, the marker
    /// and the nesting check all rely on it.
    /// </summary>
    private const string Prefix = "demo" + "\\";

    /// <summary>The root of the demo copy of the data in the local application data.</summary>
    public static string DefaultRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MIVONIA", "\u0414\u0435\u043C\u043E");

    /// <summary>The catalog of the embedded modules — exactly those, that declare their description
    /// (a module without a `Settings/demo.json` is an unfinished catalog entry and is not shown).</summary>
    public static IReadOnlyList<DemoModule> Modules()
    {
        var assembly = typeof(DemoData).Assembly;
        var marker = "\\Settings\\demo.json";
        var found = new List<(int Order, DemoModule Module)>();
        foreach (var resource in assembly.GetManifestResourceNames())
        {
            if (!resource.StartsWith(Prefix, StringComparison.Ordinal) || !resource.EndsWith(marker, StringComparison.Ordinal)) continue;
            // The id is what lies between the prefix and the marker: "demo\m1\Settings\demo.json"
            // gives "m1".
            var id = resource[Prefix.Length..^marker.Length];
            // An empty id or one containing a separator would be a nested folder, not a top-level
            // module, so it is skipped.
            if (id.Length == 0 || id.Contains('\\')) continue;
            using var stream = assembly.GetManifestResourceStream(resource)!;
            var settings = DemoSettings.Parse(stream);
            found.Add((settings.Order, new DemoModule(id, settings.Title, settings.Model, settings.Description)));
        }
        var catalog = new List<DemoModule>();
        // Equal Order values are broken by the ordinal Id, so the catalog order stays the same
        // from run to run.
        catalog.AddRange(found.OrderBy(item => item.Order).ThenBy(item => item.Module.Id, StringComparer.Ordinal).Select(item => item.Module));
        return catalog.AsReadOnly();
    }

    /// <summary>
    /// Ensures the data of the module are extracted (again): «может сбросить данные на первоначальные» (ТЗ 2.10) —
    /// on a version update (other content of the resources) and by request (the reset marker of the paths).
    /// Strangers' data (a real work of the copy) is not touched: with it starting on such a module is refused.
    /// </summary>
    /// <returns>A refusal text in a checkable case; otherwise null.</returns>
    public static string? Prepare(AppPaths paths, DemoModule module)
    {
        var assembly = typeof(DemoData).Assembly;
        // The trailing separator keeps module "a" from taking the files of module "ab".
        var prefix = Prefix + module.Id + "\\";
        var files = assembly.GetManifestResourceNames()
            .Where(name => name.StartsWith(prefix, StringComparison.Ordinal))
            .Order(StringComparer.Ordinal)
            .ToArray();
        var markerPath = Path.Combine(paths.SettingsDirectory, ".demo");
        try
        {
            var stamp = Stamp(assembly, files);
            var current = File.Exists(markerPath) ? File.ReadAllText(markerPath).Trim() : null;
            // Existing data without the marker belongs to a different copy, so the refusal must
            // come before Clear deletes anything.
            if (current is null && HasData(paths))
                return "\u041F\u0430\u043F\u043A\u0430 \u0434\u0430\u043D\u043D\u044B\u0445 " + paths.DataRoot
                    + " \u2014 \u043D\u0435 \u0434\u0435\u043C\u043E-\u0432\u0435\u0440\u0441\u0438\u0438. \u0414\u0435\u043C\u043E-\u0432\u0435\u0440\u0441\u0438\u044F"
                    + " \u0440\u0430\u0431\u043E\u0442\u0430\u0435\u0442 \u0442\u043E\u043B\u044C\u043A\u043E \u0432 \u0441\u0432\u043E\u0435\u0439 \u043F\u0430\u043F\u043A\u0435, \u0447\u0442\u043E\u0431\u044B"
                    + " \u043D\u0435 \u0437\u0430\u0442\u0440\u043E\u043D\u0443\u0442\u044C \u0434\u0430\u043D\u043D\u044B\u0435"
                    + " \u0440\u0430\u0431\u043E\u0447\u0435\u0439 \u043F\u0440\u043E\u0433\u0440\u0430\u043C\u043C\u044B: \u0437\u0430\u043F\u0443\u0441\u0442\u0438\u0442\u0435"
                    + " \u0435\u0451 \u0431\u0435\u0437 \u043A\u043B\u044E\u0447\u0430 --data \u0438\u043B\u0438 \u0441 \u043F\u0443\u0441\u0442\u043E\u0439 \u043F\u0430\u043F\u043A\u043E\u0439.";
            // Nothing is done when the stamp matches and no reset was requested.
            if (current == stamp && !File.Exists(paths.DemoResetMarker)) return null;
            // Old files are removed first, so files dropped by a newer build do not remain. This
            // also deletes the previous marker.
            Clear(paths);
            foreach (var name in files)
            {
                var destination = Path.Combine(paths.DataRoot, name[prefix.Length..]);
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                using var stream = assembly.GetManifestResourceStream(name)!;
                using var output = File.Create(destination);
                stream.CopyTo(output);
            }
            // The marker is written only after every file has been copied, and the reset request
            // is consumed only after that.
            File.WriteAllText(markerPath, stamp);
            File.Delete(paths.DemoResetMarker);
            return null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return "\u0414\u0430\u043D\u043D\u044B\u0435 \u0434\u0435\u043C\u043E-\u043C\u043E\u0434\u0443\u043B\u044F"
                + " \u043D\u0435 \u043F\u043E\u0434\u0433\u043E\u0442\u043E\u0432\u043B\u0435\u043D\u044B"
                + ": " + exception.Message;
        }
    }

    /// <summary>A sign of the build's data: a content hash (a new version brings a new one and resets the copy).</summary>
    private static string Stamp(System.Reflection.Assembly assembly, IReadOnlyList<string> names)
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        foreach (var name in names)
        {
            // The name is hashed too, so moving or renaming a file changes the stamp even when its
            // bytes stay the same.
            hash.AppendData(Encoding.UTF8.GetBytes(name));
            using var stream = assembly.GetManifestResourceStream(name)!;
            using var copy = new MemoryStream();
            stream.CopyTo(copy);
            // GetBuffer can be longer than the written data, so only Length bytes are hashed.
            hash.AppendData(copy.GetBuffer(), 0, (int)copy.Length);
        }
        return Convert.ToHexString(hash.GetHashAndReset());
    }

    /// <summary>Стороннее содержимое уже существующей папки: файл сайта, профили, архив или тесты.</summary>
    private static bool HasData(AppPaths paths)
        => File.Exists(paths.SiteFile) || NotEmpty(paths.ProfilesDirectory) || NotEmpty(paths.ArchiveDirectory) || NotEmpty(paths.TestsDirectory);

    private static bool NotEmpty(string directory)
        => Directory.Exists(directory) && Directory.EnumerateFileSystemEntries(directory).Any();

    /// <summary>Data folders of the demo copy and all files of the settings folder, markers included, are removed.</summary>
    private static void Clear(AppPaths paths)
    {
        foreach (var directory in new[] { paths.ArchiveDirectory, paths.TestsDirectory, paths.ProfilesDirectory })
        {
            if (Directory.Exists(directory)) Directory.Delete(directory, recursive: true);
        }
        // Only top-level files of the settings folder are removed. Subfolders stay.
        foreach (var file in Directory.EnumerateFiles(paths.SettingsDirectory))
        {
            File.Delete(file);
        }
    }
}
