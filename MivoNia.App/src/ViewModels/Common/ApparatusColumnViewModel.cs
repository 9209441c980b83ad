using System.Collections.Generic;
using System.Linq;
using MivoNia.Core.Model;
using MivoNia.Presentation.States;
using MivoNia.Runtime.Control;

namespace MivoNia.App.ViewModels.Common;

/// <summary>
///     Apparatus tometh bang kep, moi cot cung group Vi, Kind voi bang nguon.
/// </summary>
public sealed class ApparatusColumnViewModel
{
    public ApparatusColumnViewModel(ApparatusView view, string kind, IReadOnlyList<ApparatusViewModel> items)
    {
        View = view;
        Kind = kind;
        Items = items;
    }

    public ApparatusView View { get; }

    public string Kind { get; }

    /// <summary> Cac o trong cot, cung thu tu bang nguon. </summary>
    public IReadOnlyList<ApparatusViewModel> Items { get; }

    /// <summary>
    ///     Chay mot lan khi dung man, gom apparatus vao cot giong
    ///     <see cref="ApparatusTableViewModel.Of" />.
    /// </summary>
    public static IReadOnlyList<ApparatusColumnViewModel> Of(
        IEnumerable<ApparatusController> apparatus,
        IReadOnlyDictionary<ApparatusController, ApparatusViewModel> controls)
    {
        // Sorting by Index first keeps each group's items in index order, and it makes First() the
        // lowest index. Groups are ranked by view, then by that lowest index. For example, a group
        // holding indexes 7 and 3 lists 3 then 7 and is placed by 3. This matches
        // ApparatusTableViewModel.Of, so columns and tables come out in the same order.
        return apparatus
            .OrderBy(item => item.Apparatus.Index)
            .GroupBy(item => new { item.Apparatus.View, item.Apparatus.Kind })
            .OrderBy(group => ApparatusTexts.Rank(group.Key.View))
            .ThenBy(group => group.First().Apparatus.Index)
            .Select(group => new ApparatusColumnViewModel(group.Key.View, group.Key.Kind,
                group.Select(item => controls[item]).ToArray()))
            .ToArray();
    }
}
