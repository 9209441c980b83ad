using System.Reflection;

namespace MivoNia.Wpf;

/// <summary>
/// Редакция программы. Её задаёт проект программы метаданными сборки
/// <c>[assembly: AssemblyMetadata("Edition", "Demo")]</c> (или "Test"); без них это обычная редакция.
/// </summary>
public static class ProgramInfo
{
    /// <summary>Key of the AssemblyMetadata attribute that names the edition.</summary>
    public const string EditionKey = "Edition";

    /// <summary>Null when there is no managed entry assembly (for example under a test host).</summary>
    private static readonly Assembly? Entry = Assembly.GetEntryAssembly();

    /// <summary>Демо-версия: встроенный имитируемый модуль, без сети.</summary>
    public static bool IsDemoEdition { get; } = Entry is not null && IsDemo(Entry);

    /// <summary>Тестовая версия для проверки у клиента.</summary>
    public static bool IsTestEdition { get; } = Entry is not null && IsTest(Entry);

    /// <summary>Название редакции для шапки и заголовка окна; null у обычной редакции. Демо проверяется первым.</summary>
    public static string? EditionText => IsDemoEdition ? "Демо-версия" : IsTestEdition ? "Тестовая версия" : null;

    public static bool IsDemo(Assembly assembly) => string.Equals(Edition(assembly), "Demo", StringComparison.OrdinalIgnoreCase);

    public static bool IsTest(Assembly assembly) => string.Equals(Edition(assembly), "Test", StringComparison.OrdinalIgnoreCase);

    /// <summary>"1.4.2" with "Демо-версия" gives "1.4.2 (Демо-версия)"; a null edition leaves the version as is.</summary>
    public static string WithEdition(string version, string? edition) =>
        string.IsNullOrEmpty(edition) ? version : $"{version} ({edition})";

    /// <summary>
    /// The informational version without its build metadata: "1.4.2-rc.1+3f2a…" gives "1.4.2-rc.1".
    /// A missing version gives "0.0.0".
    /// </summary>
    public static string FormatVersion(string? informational)
    {
        if (string.IsNullOrWhiteSpace(informational)) return "0.0.0";
        var plus = informational.IndexOf('+');
        return (plus < 0 ? informational : informational[..plus]).Trim();
    }

    private static string? Edition(Assembly assembly) => assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
        .FirstOrDefault(attribute => attribute.Key == EditionKey)?.Value;
}
