/*
 * Holds a load setpoint in watts and vars, and derives apparent power and power factor from them.
 */
using MivoNia.Core.Model;

namespace MivoNia.Core.Steps;

public readonly record struct LoadTarget(long ActiveW, long ReactiveVar)
{
    public static LoadTarget Active(long activeW) => new(activeW, 0);

    public LoadKind? Character => LoadKinds.OfReactive(ReactiveVar);
    public double ApparentVa => Math.Sqrt((double)ActiveW * ActiveW + (double)ReactiveVar * ReactiveVar);
    /// <summary>
    /// Null only when both components are zero.
    /// </summary>
    public double? PowerFactor => ApparentVa > 0 ? ActiveW / ApparentVa : null;
}
