using System.IO;
using System.Security;
using Microsoft.Win32;

namespace MivoNia.Wpf.Diagnostics;

/// <summary>
/// Дампы памяти при падении процесса, которое не успевает поймать ни один обработчик .NET:
/// их пишет сама Windows (Windows Error Reporting, LocalDumps). Регистрация — ключ реестра
/// компьютера, поэтому её выполняет отдельный короткий запуск программы с правами администратора.
/// </summary>
public static class CrashDumps
{
    /// <summary>Command-line argument of the registration run.</summary>
    public const string RegisterArgument = "--register-crash-dumps";
    private const string LocalDumpsKey = @"SOFTWARE\Microsoft\Windows\Windows Error Reporting\LocalDumps\";
    /// <summary>Dumps kept by Windows per program; older ones are replaced.</summary>
    private const int DumpCount = 10;
    /// <summary>Minidump. A full dump (2) would hold the logged Modbus payloads.</summary>
    private const int MiniDump = 1;

    /// <summary>One folder for the whole computer, as the registration is.</summary>
    public static string DumpFolder { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "MIVONIA", "CrashDumps");

    public static bool IsRegisterRun(string[] args) =>
        args.Any(arg => arg.Equals(RegisterArgument, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Registers minidumps of this executable into DumpFolder. Returns the process exit code: 0 when
    /// registered, 1 when it was refused (not elevated) or failed.
    /// </summary>
    public static int RegisterMachine()
    {
        try
        {
            var exe = Path.GetFileName(Environment.ProcessPath) ?? "MivoNia.exe";
            Directory.CreateDirectory(DumpFolder);
            using var key = Registry.LocalMachine.CreateSubKey(LocalDumpsKey + exe);
            key.SetValue("DumpFolder", DumpFolder, RegistryValueKind.ExpandString);
            key.SetValue("DumpType", MiniDump, RegistryValueKind.DWord);
            key.SetValue("DumpCount", DumpCount, RegistryValueKind.DWord);
            return 0;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or SecurityException or IOException)
        {
            return 1;
        }
    }

    /// <summary>Whether Windows keeps dumps of the named executable in DumpFolder.</summary>
    public static bool IsRegistered(string exe)
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(LocalDumpsKey + exe);
            return key?.GetValue("DumpFolder") is string folder
                && string.Equals(Path.TrimEndingDirectorySeparator(Environment.ExpandEnvironmentVariables(folder)),
                    Path.TrimEndingDirectorySeparator(DumpFolder), StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or SecurityException or IOException)
        {
            return false;
        }
    }
}
