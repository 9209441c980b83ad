namespace MivoNia.Core.Archive;

// The clocks an archive's timestamps can be measured against, with their captions.
// «none» marks a file whose clock was not confirmed.
public static class ArchiveClocks
{
    public const string Gnss = "gnss";
    public const string Ntp = "ntp";
    public const string Cloud = "cloud";
    public const string Rtc = "rtc";

    public const string None = "none";

    /// <summary>
    /// Only the exact, case-sensitive "none" counts as unconfirmed. Any other value, including an
    /// unknown one, counts as confirmed.
    /// </summary>
    public static bool IsConfirmed(string clock) => clock != None;

    public static string Caption(string clock) => clock switch
    {
        Gnss => "GNSS",
        Ntp => "NTP (сотовая сеть)",
        Cloud => "время облака",
        Rtc => "часы модема",
        None => "часы не сверены",
        _ => "часы компьютера",
    };
}

// How a connection takes part in a synchronisation: as control or as observer, with captions.
public static class ArchiveConnectionRoles
{
    public const string Control = "control";
    public const string Observer = "observer";

    public static string Caption(string role) => role switch
    {
        Control => "управление",
        Observer => "наблюдение",
        _ => "не указана",
    };
}
