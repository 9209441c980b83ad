using System.Collections.Concurrent;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MivoNia.App.ViewModels.Common;
using MivoNia.App.ViewModels.Groups.Tiles;
using MivoNia.App.ViewModels.Trials;
using MivoNia.Core;
using MivoNia.Core.Model;
using MivoNia.Presentation;
using MivoNia.Presentation.States;
using MivoNia.Runtime;
using MivoNia.Runtime.Control;
using MivoNia.Runtime.Groups;

namespace MivoNia.App.ViewModels.Groups;

/// <summary>
/// Mutable view state of one group — the code-behind's <c>GroupView</c>
/// fields, each written only when changed. Explicit single-selection
/// tabs: <see cref="SelectedTab"/> picks exactly one panel to show.
/// </summary>
public sealed partial class GroupViewModel : ObservableObject, IDisposable
{
    [ObservableProperty]
    private string powerUnit = "кВт";

    [ObservableProperty]
    private string reactiveUnit = "квар";

    [ObservableProperty]
    private string reactiveInstalledMark = string.Empty;

    [ObservableProperty]
    private string reactiveActualMark = string.Empty;

    [ObservableProperty]
    private bool hasReactiveActual;

    [ObservableProperty]
    private bool hasSource;

    [ObservableProperty]
    private string sourceUnit = "кВт";

    /// <summary>Tone of the reverse-power/emergency notice, if any.</summary>
    [ObservableProperty]
    private Tone statusTone = Tone.Neutral;

    [ObservableProperty]
    private string statusText = string.Empty;

    /// <summary>Auto source-switch flag.</summary>
    [ObservableProperty]
    private bool isAuto;

    /// <summary>Selected tab index (0-based) — one shared selection.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CurrentPanel), nameof(IsPanelTab))]
    private int selectedTab;

    /// <summary>
    /// These indices must match the order built in Panels; AutoLoadTab is valid only when AutoLoad
    /// exists.
    /// </summary>
    public const int PanelTab = 0;
    public const int SchemeTab = 1;
    public const int MeasurementsTab = 2;
    public const int AutoLoadTab = 3;

    /// <summary>Whether the options menu leaf is open.</summary>
    [ObservableProperty]
    private bool isMenuOpen;

    /// <summary>Unit persistence for this group (view-local switches).</summary>
    public GroupUnits Units { get; }

    public GroupViewModel(GroupController group, MivoNiaRuntime runtime, Services.DialogService dialogs, Services.UiSettingsStore store, Services.AppearanceSettings appearance, System.Func<System.Collections.Generic.IEnumerable<GroupChoice>> groups, TrialHub? trials = null)
    {
        Group = group;
        this.trials = trials;
        Units = new GroupUnits(store, group.Id);
        // The group's apparatus are those that serve one of its inputs; the array keeps the
        // apparatus order rather than the order of the members.
        var members = runtime.Apparatus
            .Where(a => a.Inputs.Any(input => group.Members.Contains(input)))
            .ToArray();

        // The auto-switch trigger and its panel exist only for a group that
        // has one; a group without it has no Авто tab.
        var autoView = group.AutoInput is { } autoInput
            ? new AutoSwitchViewModel(group, autoInput, dialogs) : null;
        Load = new LoadPanelViewModel(group, dialogs, appearance, groups, members, runtime.Archive, trials, autoView, runtime.Parameters);
        Steps = new StepsPanelViewModel(group, runtime, dialogs);
        // The lambda reads Load.GaugeMaximum on every call, so the measurements gauge follows the
        // load panel's current maximum instead of a copy taken here.
        Measurements = new MeasurementsPanelViewModel(group, store, Units,
            () => Load.GaugeMaximum);
        // Uses the same AutoInput check as autoView, so AutoLoad and autoView are either both null
        // or both set.
        if (group.AutoInput is { } input)
            AutoLoad = new AutoLoadPanelViewModel(group, input, runtime, dialogs, Units, autoView);

        // Changing the unit re-targets every on-screen value at once.
        Units.PropertyChanged += (_, e) =>
        {
            // Only a Thousands change re-targets the numbers; other GroupUnits notifications are
            // ignored here.
            if (e.PropertyName != nameof(GroupUnits.Thousands)) return;
            foreach (var value in new[]
            {
                Installed, Actual, Available, ReactiveInstalled, ReactiveActual, Source,
            })
                value.Reset();
            Refresh(true);
        };

        // Fills the view fields once at construction, before any bus pass.
        Refresh(false);
    }

    public GroupController Group { get; }

    public string Id => Group.Id;

    public string Name => Group.Name;

    public string Composition => string.Join(", ", Group.Members.Select(m => m.Title));

    public LoadPanelViewModel Load { get; }

    public bool HasReactive => Group.HasReactive;

    public System.Nullable<double> LoadFraction { get; private set; }

    public StepsPanelViewModel Steps { get; }

    public MeasurementsPanelViewModel Measurements { get; }

    public StableNumber Installed { get; } = new();

    public StableNumber Actual { get; } = new();

    public StableNumber Available { get; } = new();

    public StableNumber ReactiveInstalled { get; } = new();

    public StableNumber ReactiveActual { get; } = new();

    public StableNumber Source { get; } = new();

    /// <summary>The group's modes — none without an auto input, so the
    /// Авто tab is not offered at all.</summary>
    public AutoLoadPanelViewModel? AutoLoad { get; }

    public bool HasAutoLoad => AutoLoad != null;

    /// <summary>Tab index → panel, in tab order (Авто only when present).</summary>
    public System.Collections.Generic.IEnumerable<PanelViewModel> Panels
        => AutoLoad == null
            ? new PanelViewModel[] { Load, Steps, Measurements }
            : new PanelViewModel[] { Load, Steps, Measurements, AutoLoad };

    /// <summary>
    /// Without an auto input, AutoLoadTab gives null, and so does any index outside 0..3.
    /// </summary>
    public PanelViewModel? CurrentPanel => SelectedTab switch
    {
        PanelTab => Load,
        SchemeTab => Steps,
        MeasurementsTab => Measurements,
        AutoLoadTab => AutoLoad,
        _ => null,
    };

    public bool IsPanelTab => SelectedTab == PanelTab;

    /// <summary>Floats the current tab panel out, then leaves the menu.</summary>
    [RelayCommand]
    private void DetachCurrent()
    {
        IsMenuOpen = false;
        // An already floated panel, a panel without a detach command, or a command that refuses
        // does nothing, but the menu is still closed.
        if (CurrentPanel is { IsDetached: false } panel
            && panel.DetachCommand is { } command
            && command.CanExecute(null))
            command.Execute(null);
    }

    public System.Action? OpenSettings { get; set; }

    [RelayCommand]
    private void OpenGroupSettings()
    {
        IsMenuOpen = false;
        // With no OpenSettings handler, only the menu closes.
        OpenSettings?.Invoke();
    }

    [RelayCommand]
    private void EditPanel()
    {
        IsMenuOpen = false;
        // Switches to the load tab first, so the tile editing starts on the panel being shown.
        SelectedTab = PanelTab;
        if (Load.Tiles.EditCommand.CanExecute(null))
            Load.Tiles.EditCommand.Execute(null);
    }

    /// <summary>
    /// Refreshes the panels on the bus pass: Нагрузка always; the steps
    /// only while shown, measurements likewise, or whenever floated free
    /// of the tab.
    /// </summary>
    public void RefreshPanels(bool visible)
    {
        // Load is refreshed on every pass, even when hidden; only measurements are refreshed
        // unthrottled.
        Load.Refresh(tick: true);
        if (visible || Steps.IsDetached)
            Steps.Refresh();
        if (visible || Measurements.IsDetached)
            Measurements.Refresh(force: true);
        if (AutoLoad != null && (visible || AutoLoad.IsDetached))
            AutoLoad.Refresh();
    }

    public void Dispose()
    {
        // Panels builds a fresh array on each call, and AutoLoad is disposed only when it exists.
        foreach (var panel in Panels)
            panel.Dispose();
    }

    /// <summary>
    /// The digit clock shared by every shown number.
    /// </summary>
    private readonly DigitsClock digits = new();

    private readonly TrialHub? trials;

    /// <summary>
    /// Fills the view fields from the group state on every pass; the numbers follow at most once
    /// per DigitsInterval unless forced.
    /// </summary>
    public void Refresh(bool force = false)
    {
        var state = Group.State;
        (StatusText, StatusTone) = GroupLooks.Status(state, trials?.RunningFor(Id) is not null);
        IsAuto = state.IsAutoMode;
        // The share of the rated power that is switched on: the nav gauge of the console.
        var ratedW = System.Math.Max(Group.NominalW, Group.MaxActiveW);
        LoadFraction = ratedW > 0 ? (double)state.InstalledW / ratedW : null;
        PowerUnit = Units.Unit("p");
        ReactiveUnit = Units.Unit("q");
        var measurement = Load.LastMeasurement ?? Group.Measurement.Compute();
        var reactive = measurement.HasData ? measurement.Sec1.Q : null;
        HasReactiveActual = HasReactive && reactive is not null;
        ReactiveInstalledMark = MarkOf(state.InstalledVar / 1000d);
        ReactiveActualMark = reactive is { } q ? MarkOf(q) : string.Empty;
        // The source is the load the AUTO mode holds on the feeding source, in its own unit.
        var source = Group.Auto?.Model.SourceLoad;
        HasSource = source is not null;
        var sourceInKw = source is null || source.Unit is not { Length: > 0 } unit || unit == "кВт";
        SourceUnit = sourceInKw ? PowerUnit : source!.Unit;
        if (!digits.Due(force)) return;
        var factor = Units.Factor;
        var scale = ratedW / 1000d / factor;
        Installed.Show(state.InstalledW / 1000d / factor, scale);
        Actual.Show(measurement.HasData ? measurement.Sec1.P / factor : null, scale);
        Available.Show(state.AvailableW / 1000d / factor, scale);
        ReactiveInstalled.Show(System.Math.Abs(state.InstalledVar) / 1000d / factor);
        ReactiveActual.Show(reactive is { } kvar ? System.Math.Abs(kvar) / factor : null);
        var sourceLoad = HasSource ? state.AutoData?.SourceLoad : null;
        Source.Show(sourceInKw ? sourceLoad / factor : sourceLoad);
    }

    /// <summary>KVAR string for a direct reactive reading, else empty.</summary>
    internal static string MarkOf(double kvar)
    {
        // Rounding to 6 decimals turns float noise into exact values, for example 0.0000001
        // becomes 0.
        var kind = LoadKinds.OfReactive(System.Math.Round(kvar, 6));
        return kind is { } k ? LoadKinds.ToMark(k) : string.Empty;
    }
}
