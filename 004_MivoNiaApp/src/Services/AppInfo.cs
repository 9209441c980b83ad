using System.Reflection;
using MivoNia.Wpf;

namespace MivoNia.App.Services;

public static class AppInfo
{
    /// <summary>
    /// The demo check comes before the test check, so an assembly matching both is labelled demo.
    /// </summary>
    public static string Version { get; } =
        ProgramInfo.WithEdition(
            Format(typeof(AppInfo).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion),
            ProgramInfo.IsDemo(typeof(AppInfo).Assembly) ? "Демо-версия" : ProgramInfo.IsTest(typeof(AppInfo).Assembly) ? "Тестовая версия" : null);

    public static string Product => $"MIVONIA Control Center {Version}";

    internal static string Format(string? informational) => ProgramInfo.FormatVersion(informational);
}
