using MivoNia.Core.Codes;

namespace MivoNia.App.ViewModels.Graphs;

public sealed partial record GraphPickPart
{
    /// <summary>
    /// Последние части ключей пофазных каналов тренда: линейные и фазные напряжения, токи фаз.
    /// </summary>
    private static readonly HashSet<string> PhaseKeys = new(
        new[] { Quantity.Uab, Quantity.Ubc, Quantity.Uca, Quantity.Ua, Quantity.Ub, Quantity.Uc, Quantity.Ia, Quantity.Ib, Quantity.Ic }
            .Select(quantity => quantity.ToKey()), StringComparer.Ordinal);
}
