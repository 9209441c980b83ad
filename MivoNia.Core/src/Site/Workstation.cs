namespace MivoNia.Core.Site;

/// <summary>
/// Рабочее место программы: компьютер и пользователь Windows. Записывается в журнал действий
/// оператора, в события архива и в файлы испытаний.
/// </summary>
public static class Workstation
{
    /// <summary>Имя компьютера.</summary>
    public static string Computer { get; } = Environment.MachineName;

    /// <summary>Имя пользователя, под которым запущена программа.</summary>
    public static string User { get; } = Environment.UserName;

    /// <summary>Кто действовал: «пользователь@компьютер».</summary>
    public static string Subject { get; } = User + "@" + Computer;
}
