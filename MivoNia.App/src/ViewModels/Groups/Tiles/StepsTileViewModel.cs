/*
 * Builds rows of step squares for every input in the group, and colours them from runtime data on
 * Refresh. An input with sections gets one row per section. An input without sections gets a
 * single row covering all its steps. Each row keeps its input and first step, so Refresh can match
 * each square to its step in the device data.
 */
using MivoNia.Core.Codes;
using MivoNia.Core.Model;
using MivoNia.Presentation.States;
using MivoNia.Presentation.Tiles;
using MivoNia.Runtime.Control;

namespace MivoNia.App.ViewModels.Groups.Tiles;

/// <summary>
/// FirstStep is the offset into the input's step arrays. Square i in Squares stands for step
/// FirstStep + i.
/// </summary>
public sealed class StepRowViewModel(string title, InputControl input, int firstStep, IReadOnlyList<StepSquareViewModel> squares)
{
    public string Title { get; } = title;
    public InputControl Input { get; } = input;
    public int FirstStep { get; } = firstStep;
    public IReadOnlyList<StepSquareViewModel> Squares { get; } = squares;
}

public sealed class StepsTileViewModel : TileViewModel
{
    public StepsTileViewModel(TileDashboardViewModel owner, TileLayout layout)
        : base(owner, TileKind.Steps, layout)
    {
        var members = owner.Group.Members;
        List<StepRowViewModel> rows = [];

        foreach (InputControl member in members)
        {
            LoadInputModel input = member.Input;
            // The member title is added only when the group has more than one member.
            string prefix = members.Count > 1 ? member.Title + " — " : string.Empty;

            if (input.HasSections)
            {
                foreach (StepSectionModel section in input.Sections)
                {
                    // The section kind key is added only when the input has reactive steps.
                    string suffix = input.HasReactive ? " (" + LoadKinds.ToKey(section.Kind) + ")" : string.Empty;
                    rows.Add(new StepRowViewModel(
                        prefix + section.Name + suffix,
                        member,
                        section.FirstStep,
                        Enumerable.Range(section.FirstStep, section.StepCount).
                            Select(step => new StepSquareViewModel(input.StepKinds[step])).ToArray()));
                }

                continue;
            }

            // The title is the member title when there are several members, otherwise the input
            // name.
            rows.Add(new StepRowViewModel(
                members.Count > 1 ? member.Title : input.Name,
                member,
                0,
                Enumerable.Range(0, input.StepCount).
                    Select(step => new StepSquareViewModel(input.StepKinds[step])).
                    ToArray()));
        }

        Rows = rows;
    }

    public IReadOnlyList<StepRowViewModel> Rows { get; }

    public override void Refresh()
    {
        foreach (StepRowViewModel row in Rows)
        {
            InputControl member = row.Input;

            Runtime.Devices.DeviceRuntimeState state = member.Device.State;
            // When the data is not usable, every square falls back to NoData.
            InputData? data = state.CanUseData
                ? state.Data?.Inputs[member.Input.Index]
                : null;

            for (var index = 0; index < row.Squares.Count; index++)
            {
                // This uses the same offset as the constructor, so each square reads its own step
                // from data.Steps.
                int step = row.FirstStep + index;
                var state1 = data is null ? StepState.NoData : data.Steps[step].State;
                StepSquareViewModel square = row.Squares[index];
                square.State = StepLooks.Square(state1);
                square.ToolTip = StepLooks.SquareToolTip(member.Input, step, state1);
            }
        }
    }
}
