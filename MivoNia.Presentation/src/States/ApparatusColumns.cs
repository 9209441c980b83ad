using System.Collections.Generic;
using System.Linq;
using MivoNia.Core.Model;

namespace MivoNia.Presentation.States;

/// <summary>Column visibility of the apparatus grid.</summary>
public sealed record ApparatusColumns(
    bool Position,
    bool Earthing,
    bool Voltage,
    bool Current,
    bool StartCurrent,
    bool Remain,
    bool Command)
{
    /// <summary>Reproduces the grid's column-visibility conditions over the given rows.</summary>
    public static ApparatusColumns Of(ApparatusView view, IReadOnlyList<ApparatusModel> items) =>
        new(
            // Every Core view (KSO, breaker, fan) reports a position; the Low view this excluded
            // exists in no model.
            true,
            items.Any(static item => item.Earthing is not null),
            items.Any(static item => item.Value("voltage") is not null),
            items.Any(static item => item.Value("current") is not null),
            items.Any(static item => item.Value("startCurrent") is not null),
            items.Any(static item => item.Value("remain") is not null),
            items.Any(static item => item.Command is not null));
}
