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

    /// <summary>
    /// Unsigned profiles load only in the demo edition (its profiles are unsigned by design) and in a debug build;
    /// a production build refuses them.
    /// </summary>
    public static bool AllowUnsigned { get; } = ProgramInfo.IsDemoEdition
#if DEBUG
        || true
#endif
        ;

    public static string Product => $"MIVONIA Control Center {Version}";

    internal static string Format(string? informational) => ProgramInfo.FormatVersion(informational);
}
