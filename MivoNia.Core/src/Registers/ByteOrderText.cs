namespace MivoNia.Core.Registers;

/// <summary>Text form of a 32-bit byte order (<c>"1234"</c>, <c>"3412"</c>, <c>"4321"</c>, <c>"2143"</c>).</summary>
public static class ByteOrderText
{
    /// <summary>Parses a byte-order text; on failure returns <see cref="ByteOrder.Order1234"/> and false.</summary>
    public static bool TryParse(string? text, out ByteOrder order)
    {
        // Surrounding whitespace is ignored (" 3412 " parses), and null falls to the default
        // branch.
        switch (text?.Trim())
        {
            case "1234":
                order = ByteOrder.Order1234;
                return true;
            case "3412":
                order = ByteOrder.Order3412;
                return true;
            case "4321":
                order = ByteOrder.Order4321;
                return true;
            case "2143":
                order = ByteOrder.Order2143;
                return true;
            default:
                // The out value is always assigned, so callers must test the return value rather
                // than trust the order.
                order = ByteOrder.Order1234;
                return false;
        }
    }

    /// <summary>The text form of <paramref name="order"/>.</summary>
    public static string ToText(this ByteOrder order) => order switch
    {
        ByteOrder.Order1234 => "1234",
        ByteOrder.Order3412 => "3412",
        ByteOrder.Order4321 => "4321",
        ByteOrder.Order2143 => "2143",
        _ => throw new ArgumentOutOfRangeException(nameof(order)),
    };

    /// <summary>All accepted text forms.</summary>
    public static IReadOnlyList<string> All { get; } = ["1234", "3412", "4321", "2143"];
}
