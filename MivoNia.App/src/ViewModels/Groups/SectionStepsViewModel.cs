using CommunityToolkit.Mvvm.ComponentModel;
using MivoNia.App.ViewModels.Common;
using MivoNia.Core;
using MivoNia.Core.Model;

namespace MivoNia.App.ViewModels.Groups;

/// <summary>Одна секция ступеней: заголовок, плитки ступеней и колонки устройств.
/// `own` — собственные устройства секции, `ownColumn` — есть ли у неё своя колонка.</summary>
public sealed partial class SectionStepsViewModel(
    StepSectionModel? section,
    IReadOnlyList<StepTileViewModel> steps,
    IReadOnlyList<ApparatusColumnViewModel> columns,
    IReadOnlyList<SchemeApparatus>? own = null,
    bool ownColumn = false) : ObservableObject
{
    public bool HasHeader => section is not null;

    /// <summary>Заглавие секции; вид нагрузки добавляется, когда у входа есть реактивная.</summary>
    public string Title => section is null ? string.Empty
        : section.Input.HasReactive
            ? $"{section.Name} ({LoadKinds.ToKey(section.Kind)})"
            : section.Name;

    public string Nominal => section is null ? string.Empty
        : $"{section.StepCount} ступ. · {MivoNia.Presentation.Fmt.Kw(section.Nominal)}"
            + $" {LoadKinds.UnitWithMark(section.Kind)}";

    public IReadOnlyList<StepTileViewModel> Steps { get; } = steps;

    public IReadOnlyList<ApparatusColumnViewModel> Columns { get; } = columns;

    public bool HasColumns => Columns.Count > 0;

    public IReadOnlyList<SchemeApparatus> Own { get; } = own ?? [];

    public bool HasOwnColumn { get; } = ownColumn;

    [ObservableProperty]
    private string summary = string.Empty;

    /// <summary>Сводка включённой мощности секции с учётом её вида — активная либо
    /// реактивная (по модулю); единица и обозначение вида берутся из секции.</summary>
    public void Refresh(InputData? data)
    {
        if (section is null)
        {
            return;
        }
        if (data is null)
        {
            // Without data the summary is cleared rather than left stale. A view without a section
            // never gets a summary.
            Summary = string.Empty;
            return;
        }
        // Reactive steps count by magnitude, so steps of opposite sign add up instead of
        // cancelling; the sum is held in a long.
        long on = 0;
        // A section owns a contiguous range of the shared step arrays. For example, FirstStep 4
        // with StepCount 3 reads steps 4, 5 and 6. StepCount 0 reads no steps and gives a zero
        // sum.
        for (var step = section.FirstStep; step < section.FirstStep + section.StepCount; step++)
        {
            if (!data.Steps[step].IsOn)
            {
                continue;
            }
            on += section.Kind == LoadKind.Active
                ? section.Input.StepActiveW[step]
                : Math.Abs(section.Input.StepReactiveVar[step]);
        }
        Summary = "включено " + MivoNia.Presentation.Fmt.Kw(on) + " "
            + LoadKinds.UnitWithMark(section.Kind);
    }
}
