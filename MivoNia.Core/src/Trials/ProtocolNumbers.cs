namespace MivoNia.Core.Trials;

/// <summary>Нумерация протоколов — серии различаются индексом после «/».</summary>
public static class ProtocolNumbers
{
    /// <summary>Индекс серии «П».</summary>
    public const string ProgramIndex = "П";

    /// <summary>Индекс серии «О»; при разборе номера принимаются также «0» и «O».</summary>
    public const string CloudIndex = "О";

    /// <summary>Номер с индексом; пустой остаётся пустым.</summary>
    public static string WithIndex(string number, string index) =>
        string.IsNullOrWhiteSpace(number) ? number : number.Trim() + "/" + index;

    /// <summary>Часть номера без индекса — для поиска по номеру из журнала.</summary>
    public static string WithoutIndex(string text)
    {
        var value = text.Trim();
        // The last slash is used. Text without a slash, or with one only at the start, is returned
        // trimmed.
        var separator = value.LastIndexOf('/');
        if (separator <= 0)
        {
            return value;
        }

        var indexPart = value[(separator + 1)..].Trim();
        // Latin, Cyrillic and digit zero forms and an empty index are stripped, so "12/" gives
        // "12". Any other suffix, such as "12/5", keeps the number whole.
        return indexPart is "0" or "O" or "o" or "О" or "П" or "о" or "п" or ""
            ? value[..separator].TrimEnd()
            : value;
    }
}
