/*
 * Builds every data path from one root folder that is resolved to an absolute path once, at
 * construction. Startup picks the root from the arguments, the environment or the executable
 * directory, and then creates the settings and log folders. The static helpers read and strip
 * flags in the argument list. CheckWritable probes the root by writing a temporary file to it, so
 * it reports a read-only folder before any settings are saved.
 */
using System.IO;

namespace MivoNia.App.Services;

/// <summary>
/// Portable data folder. Everything the program keeps — settings, reports, logs —
/// lives under it. The folder comes from the --data argument or the MIVONIA_DATA
/// environment variable, otherwise from the executable directory.
/// </summary>
public sealed class AppPaths(string dataRoot)
{
    public const string DemoModuleKey = "--module";

    /// <summary>
    /// GetFullPath resolves a relative root against the current directory at this point, so a later
    /// change of working directory does not move the data.
    /// </summary>
    public string DataRoot { get; } = Path.GetFullPath(dataRoot);
    public string SettingsDirectory => Path.Combine(DataRoot, "Settings");
    public string LogsDirectory => Path.Combine(DataRoot, "Logs");
    public string ProfilesDirectory => Path.Combine(DataRoot, "Profiles");
    public string SiteFile => Path.Combine(SettingsDirectory, "site.json");
    public string GroupsFile => Path.Combine(SettingsDirectory, "groups.json");
    public string UiFile => Path.Combine(SettingsDirectory, "ui.json");
    public string ArchiveSettingsFile => Path.Combine(SettingsDirectory, "archive.json");
    public string ArchiveDirectory => Path.Combine(DataRoot, "Archive");
    public string TestsDirectory => Path.Combine(DataRoot, "Tests");
    public string TrialProgramsFile => Path.Combine(SettingsDirectory, "trial-programs.json");
    public string TrialDirectoryFile => Path.Combine(SettingsDirectory, "trial-directory.json");
    public string TrialSettingsFile => Path.Combine(SettingsDirectory, "trials.json");

    public string DemoResetMarker => Path.Combine(DataRoot, ".demo-reset");

    public string? CheckWritable()
    {
        // The process id in the probe name keeps two instances sharing one folder from writing the
        // same probe file.
        var probe = Path.Combine(DataRoot, $".write-test-{Environment.ProcessId}.tmp");
        try
        {
            File.WriteAllText(probe, "MIVONIA");
            File.Delete(probe);
            return null;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // Only I/O and access errors become a message; null means the write and delete both
            // succeeded, and any other exception propagates.
            return error.Message;
        }
    }

    public static AppPaths FromArguments(IReadOnlyList<string> args)
    {
        // The precedence is the --data argument first, then MIVONIA_DATA, then the executable
        // directory.
        var dataRoot = Argument(args, "--data")
                       ?? Environment.GetEnvironmentVariable("MIVONIA_DATA")
                       ?? AppContext.BaseDirectory;
        return ForFolder(dataRoot);
    }

    /// <summary>
    /// Resolves a folder exactly like the startup does and creates its own directories.
    /// </summary>
    public static AppPaths ForFolder(string dataRoot)
    {
        var paths = new AppPaths(dataRoot);
        // Only Settings and Logs are created here, and CreateDirectory also creates a missing
        // root; the other folders are not created by this method.
        Directory.CreateDirectory(paths.SettingsDirectory);
        Directory.CreateDirectory(paths.LogsDirectory);
        return paths;
    }

    public static string? Argument(IReadOnlyList<string> args, string name)
    {
        // The loop stops one short of the end, so a flag given as the last argument has no value
        // and yields null; the first match wins.
        for (var index = 0; index < args.Count - 1; index++)
        {
            if (args[index].Equals(name, StringComparison.OrdinalIgnoreCase))
                return args[index + 1];
        }
        return null;
    }

    /// <summary>The arguments without a flag and its value.</summary>
    public static string[] Without(IReadOnlyList<string> args, string name)
    {
        var result = new List<string>();
        for (var index = 0; index < args.Count; index++)
        {
            // Skipping the next index drops the flag's value too: ["a", "--data", "x", "b"] gives
            // ["a", "b"].
            if (args[index].Equals(name, StringComparison.OrdinalIgnoreCase))
                index++;
            else
                result.Add(args[index]);
        }
        return result.ToArray();
    }

    /// <summary>
    /// This matches the name anywhere, even where it appears as the value of another flag.
    /// </summary>
    public static bool Flag(IReadOnlyList<string> args, string name) =>
        args.Any(arg => arg.Equals(name, StringComparison.OrdinalIgnoreCase));
}
