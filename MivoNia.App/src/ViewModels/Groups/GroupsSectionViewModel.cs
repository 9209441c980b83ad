/*
 * Builds the group view models from the runtime's group controllers and keeps the chosen group
 * saved in UI settings. Rebuild disposes the old view models, creates new ones, registers their
 * panels with the panel host and restores the selection by id. Tick refreshes every group but
 * updates panels only for the selected group while the section is visible. GroupUnits saves a
 * per-group thousands toggle, and DigitsClock limits how often a repeated operation runs.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using MivoNia.Core.Site;
using MivoNia.Runtime;
using MivoNia.App.Services;
using MivoNia.App.ViewModels.Common;
using MivoNia.App.ViewModels.Trials;
using MivoNia.Presentation.Trials;

namespace MivoNia.App.ViewModels.Groups;

public sealed partial class GroupsSectionViewModel : ObservableObject {
    private readonly MivoNiaRuntime runtime;
    private readonly DialogService dialogs;
    private readonly UiSettingsStore store;
    private readonly PanelHostService panels;
    private readonly AppearanceSettings appearance;
    private readonly TrialHub? trials;

    public ObservableCollection<GroupViewModel> Groups { get; } = [];
    [ObservableProperty] public partial GroupViewModel? SelectedGroup { get; set; }
    [ObservableProperty] public partial bool HasSeveralProfiles { get; set; }

    public System.Action? OpenGroupSettings { get; set; }
    [ObservableProperty] public partial string ProfileName { get; set; } = string.Empty;
    [ObservableProperty] public partial string Warnings { get; set; } = string.Empty;

    public GroupsSectionViewModel(MivoNiaRuntime runtime, DialogService dialogs, UiSettingsStore store, PanelHostService panels,
                                  AppearanceSettings appearance, TrialHub? trials = null) {
        this.runtime = runtime;
        this.dialogs = dialogs;
        this.store = store;
        this.panels = panels;
        this.appearance = appearance;
        this.trials = trials;
        Rebuild();
    }

    /// <summary>
    /// A null selection, such as when Rebuild finds no groups, leaves the saved id untouched so it
    /// can be restored on a later rebuild.
    /// </summary>
    partial void OnSelectedGroupChanged(GroupViewModel? value) {
        if (value is not null) {
            store.Settings.SelectedGroup = value.Id;
        }
    }

    public void Rebuild() {
        // The id is captured before the old view models are disposed and cleared. It prefers the
        // live selection and falls back to the saved one.
        var selectedId = SelectedGroup?.Id ?? store.Settings.SelectedGroup;
        foreach (var group in Groups) {
            group.Dispose();
        }
        Groups.Clear();
        foreach (var controller in runtime.Groups.Groups) {
            var groupVm = new GroupViewModel(controller, runtime, dialogs, store, appearance,
                                             () => runtime.Groups.Groups.Select(item => new Tiles.GroupChoice(item.Id, item.Name)), trials);
            foreach (var panel in groupVm.Panels) {
                panels.Register(panel);
            }
            // OpenGroupSettings is read when the action runs, so a handler assigned after Rebuild
            // is still reached.
            groupVm.OpenSettings = () => OpenGroupSettings?.Invoke();
            Groups.Add(groupVm);
        }
        // Ids match case-insensitively. If the remembered id no longer exists, the first group is
        // selected, or null when there are no groups.
        SelectedGroup = Groups.FirstOrDefault(group => group.Id.Equals(selectedId, System.StringComparison.OrdinalIgnoreCase)) ?? Groups.FirstOrDefault();
        var document = runtime.Groups.Document;
        // Empty when the active profile id has no matching profile.
        ProfileName = document.FindProfile(runtime.Groups.ActiveProfileId)?.Name ?? string.Empty;
        HasSeveralProfiles = document.Profiles.Count > 1;
        Warnings = string.Join(System.Environment.NewLine, runtime.Groups.LoadWarnings);
    }

    // All panels of all groups.
    public IEnumerable<PanelViewModel> AllPanels => Groups.SelectMany(group => group.Panels);

    // Every group is refreshed; only the selected group's panels get the (potentially heavy) per-panel update.
    public void Tick(bool sectionVisible) {
        foreach (var group in Groups) {
            group.Refresh(force: false);
            group.RefreshPanels(sectionVisible && ReferenceEquals(group, SelectedGroup));
        }
    }

    public void Select(string groupId) {
        var group = Groups.FirstOrDefault(item => item.Id.Equals(groupId, System.StringComparison.OrdinalIgnoreCase));
        if (group is not null) {
            SelectedGroup = group;
        }
    }

    public void ShowPanels() {
        foreach (var group in Groups) {
            group.SelectedTab = GroupViewModel.PanelTab;
        }
    }
}

public sealed partial class GroupUnits(UiSettingsStore store, string groupId) : ObservableObject {
    [ObservableProperty] public partial bool Thousands { get; set; } = store.Settings.ThousandsGroups.Contains(groupId, System.StringComparer.OrdinalIgnoreCase);
    public double Factor => Thousands ? 1000d : 1d;

    public string Unit(string key) => MivoNia.Presentation.Tiles.TileQuantities.Unit(key, Thousands);

    partial void OnThousandsChanged(bool value) {
        var list = store.Settings.ThousandsGroups;
        // Every case-insensitive match is removed before re-adding, so the list keeps at most one
        // entry per group. For example, "A" and "a" collapse into one entry.
        list.RemoveAll(id => id.Equals(groupId, System.StringComparison.OrdinalIgnoreCase));
        if (value) {
            list.Add(groupId);
        }
        store.Save();
    }
}

// Gates an operation so it runs at most once every DigitsInterval; force: true lets it through at once.
public sealed class DigitsClock {
    /// <summary>
    /// Starting far in the past lets the first Due call pass. Halving MinValue keeps now - last
    /// from overflowing.
    /// </summary>
    private long last = long.MinValue / 2;

    public bool Due(bool force = false) {
        long now = Environment.TickCount64;
        // The 20 ms slack lets calls that arrive slightly early still pass. With a 1000 ms
        // interval, a call 985 ms after the last accepted one passes, while one at 975 ms is
        // refused.
        if (!force && now - last < LoadPanelViewModel.DigitsInterval.TotalMilliseconds - 20) {
            return false;
        }
        last = now;
        return true;
    }
}
