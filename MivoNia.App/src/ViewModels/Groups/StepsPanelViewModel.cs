/*
 * Builds one steps view model per group member and refreshes them all together. Each one receives
 * every runtime apparatus whose Inputs contain that member.
 */
using System.Collections.Generic;
using System.Linq;
using MivoNia.App.Services;
using MivoNia.App.ViewModels.Common;
using MivoNia.Runtime;
using MivoNia.Runtime.Groups;

namespace MivoNia.App.ViewModels.Groups;

/// <summary>Панель «Схема» группы: этапы каждого входа группы.</summary>
public sealed class StepsPanelViewModel : PanelViewModel
{
    public StepsPanelViewModel(GroupController group, MivoNiaRuntime runtime, DialogService dialogs)
        : base($"group:{group.Id}:steps", $"{group.Name} — схема")
    {
        // A member that no apparatus lists gets an empty array, and a member listed by several
        // apparatus gets all of them.
        Inputs = group.Members.Select(member => new InputStepsViewModel(member,
            runtime.Apparatus.Where(item => item.Inputs.Contains(member)).ToArray(), dialogs)).ToArray();
    }

    public IReadOnlyList<InputStepsViewModel> Inputs { get; }

    public void Refresh()
    {
        foreach (InputStepsViewModel input in Inputs)
        {
            input.Refresh();
        }
    }
}
