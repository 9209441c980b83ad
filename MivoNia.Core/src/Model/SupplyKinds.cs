/*
 * Lists the three supply kinds and converts between them and text.
 */
using System.Collections.Generic;
using System.Linq;

namespace MivoNia.Core.Model;

public static class SupplyKinds
{
    public static IReadOnlyList<string> Names { get; } = [SupplyKind.AC3.ToString(), SupplyKind.AC1.ToString(), SupplyKind.DC.ToString()];

    /// <summary>
    /// Parsing is case-sensitive and also requires a listed name, so numeric text such as "0",
    /// which Enum.TryParse would accept, is rejected.
    /// </summary>
    public static bool TryParse(string? text, out SupplyKind kind) =>
        System.Enum.TryParse(text, ignoreCase: false, out kind) && Names.Contains(text);

    public static string ToText(this SupplyKind kind) => kind switch
    {
        SupplyKind.AC3 => "~3 фазы",
        SupplyKind.AC1 => "~1 фаза",
        SupplyKind.DC => "постоянный ток",
        _ => kind.ToString(),
    };
}
