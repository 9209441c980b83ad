/*
 * A view model for one load group's control panel, driven by periodic calls to Refresh. Each call
 * reads the group's state, settings and a fresh measurement, and in AUTO mode the PLC's auto data,
 * then derives the setpoint and actual values, gauge scale, trends, control availability, texts
 * and drafts. Commands parse drafts and validate them. They set IsApplying and clear CanControl,
 * await the group controller, and report through Message; their finally blocks reset the flags and
 * call Refresh. The draft change handlers, syncingDraft, draftStarted and UpdateDraft share
 * editing state. The chosen setpoint mode and reactive character persist per group id in
 * AppearanceSettings.
 */
using System.Collections.Concurrent;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Threading.Tasks;
using MivoNia.App.Services;
using MivoNia.App.ViewModels.Common;
using MivoNia.App.ViewModels.Trials;
using MivoNia.Core;
using MivoNia.Core.Model;
using MivoNia.Core.Site;
using MivoNia.Core.Steps;
using MivoNia.Presentation;
using MivoNia.Presentation.States;
using MivoNia.Presentation.Tiles;
using MivoNia.Runtime.Archive;
using MivoNia.Runtime.Control;
using MivoNia.Runtime.Groups;
using MivoNia.App.ViewModels.Groups.Tiles;
using MivoNia.Wpf.Controls;

namespace MivoNia.App.ViewModels.Groups;

public sealed partial class LoadPanelViewModel : PanelViewModel
{
    /// <summary>
    /// Multiplier Scale applies to the larger of the base rating and the current reading, so the
    /// gauge top sits 8% above it; for example, base 100 kW and a reading of 110 kW give 118.8 kW.
    /// </summary>
    internal const double ScaleHeadroom = 1.08;

    /// <summary>
    /// Minimum spacing of digit updates on ticks; Refresh compares with 20 ms of slack, so a tick
    /// 285 ms after the last digit update still refreshes them.
    /// </summary>
    public static readonly TimeSpan DigitsInterval = TimeSpan.FromMilliseconds(300);

    /// <summary>
    /// Time constant of the exponential decay in Scale when the target drops: after 10 s the excess
    /// over the target falls to about 37% (e^-1).
    /// </summary>
    internal static readonly TimeSpan ScaleShrink = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Lifetime of an unconfirmed edit: UpdateDraft drops every editing flag once draftStarted is
    /// older than this.
    /// </summary>
    static readonly TimeSpan DraftTimeout = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Points older than this are dropped from the front of both trend lists in UpdateTrend.
    /// </summary>
    static readonly TimeSpan TrendWindow = TimeSpan.FromSeconds(15);
    readonly GroupController group;
    readonly DialogService dialogs;
    readonly AppearanceSettings appearance;
    readonly TrialHub? trials;

    /// <summary>
    /// Setpoint and actual kW per Refresh; cleared whenever AUTO mode changes, because the two
    /// values switch between PLC setpoint/source load and installed/measured group power.
    /// </summary>
    readonly System.Collections.Generic.LinkedList<TrendPoint> trend = new();
    /// <summary>
    /// Installed kvar against measured Q of Sec1; filled only when the group has reactive steps.
    /// </summary>
    readonly System.Collections.Generic.LinkedList<TrendPoint> reactiveTrend = new();
    /// <summary>
    /// Smallest absolute active power over all steps of all members, in kW; 0 when there are no
    /// steps (DefaultIfEmpty) or when any step has 0 W, and Refresh then turns it into a NaN
    /// tolerance.
    /// </summary>
    readonly double minimumStepKw;
    /// <summary>
    /// Per reactive kind, the smallest absolute step kvar among steps of that kind; kinds with no
    /// such steps or a zero minimum are absent, and MinimumStepKvar then returns NaN.
    /// </summary>
    readonly Dictionary<LoadKind, double> minimumStepKvar = new();
    /// <summary>
    /// UTC time of the last user change to any of the three drafts; one timestamp is shared, so
    /// typing in any field keeps all edits alive.
    /// </summary>
    DateTime draftStarted;
    /// <summary>
    /// Set while the code itself writes drafts, so the change handlers don't mistake that write for
    /// user input and start editing.
    /// </summary>
    bool syncingDraft;
    /// <summary>
    /// Set while UpdateCharacter writes IsCapacitive, so OnIsCapacitiveChanged neither checks
    /// CanChangeCharacter nor persists the value.
    /// </summary>
    bool syncingReactive;

    /// <summary>
    /// AUTO state seen by the previous Refresh. It starts false, so a first Refresh in AUTO clears
    /// the trend but records no autoEndedAt.
    /// </summary>
    bool lastAuto;
    /// <summary>
    /// Local time AUTO was last seen switching off; LastApplyText credits the PLC for the load
    /// until an apply newer than this exists.
    /// </summary>
    DateTimeOffset? autoEndedAt;

    public LoadPanelViewModel(GroupController group, DialogService dialogs, AppearanceSettings appearance,
        Func<IEnumerable<GroupChoice>> groups, IReadOnlyList<ApparatusController> apparatus,
        ArchiveService? archive, TrialHub? trials, AutoSwitchViewModel? autoSwitch,
        IReadOnlyList<ParameterController>? parameters)
        : base($"group:{group.Id}:load", $"{group.Name} — нагрузка")
    {
        this.group = group;
        this.dialogs = dialogs;
        this.appearance = appearance;
        this.trials = trials;
        // Flattens one value per input step across members and takes the minimum; for example,
        // steps of 5000 W and -2000 W give 5 and 2, so 2 kW.
        minimumStepKw = group.Members.SelectMany(member => Enumerable.Range(0, member.Input.StepCount).Select(step =>
                Math.Abs(member.Input.StepActiveW[step]) / 1000d))
            .DefaultIfEmpty(0).Min();
        foreach (var kind in LoadKinds.Reactive)
        {
            var step = group.Members.SelectMany(member => Enumerable.Range(0, member.Input.StepCount)
                    .Where(item => member.Input.StepKinds[item] == kind)
                    .Select(item => Math.Abs(member.Input.StepReactiveVar[item]) / 1000d))
                .DefaultIfEmpty(0).Min();
            // Only a positive minimum is stored, which keeps MinimumStepKvar's NaN result for
            // kinds without a usable step.
            if (step > 0) minimumStepKvar[kind] = step;
        }

        // Initial values so the panel shows something before the first Refresh; the measurement
        // call fills source and phase texts immediately.
        IsAutoMode = group.State.IsAutoMode;
        GaugeMaximum = group.MaxActiveW / 1000d;
        ActualCaption = HasReactive ? "instalado" : "факт";
        UpdateMeasurements(group.Measurement.Compute());
        // A group without an AUTO input has no AUTO switch (the group view passes null); every use
        // goes through ?.
        AutoSwitch = autoSwitch;
        Message = new StatusMessage();
        Tiles = new TileDashboardViewModel(this, group, appearance, groups, apparatus, dialogs, archive, parameters);
        // The setpoint mode chosen last time for this group; the field titles follow the mode.
        if (SetpointModes.TryParse(appearance.SetpointMode(group.Id), out var mode)) Mode = mode;
        // Called explicitly because OnModeChanged runs only when the stored mode differs from the
        // default, and otherwise the titles would stay unset.
        UpdateModeTexts();
    }

    public string GroupName => group.Name;

    public bool HasAuto => group.Auto is not null;
    /// <summary>
    /// True when the group has any reactive kind; this selects the three-field reactive editor and
    /// row texts over the single kW field.
    /// </summary>
    public bool HasReactive => LoadKinds.Reactive.Any(group.Has);

    public bool IsActiveOnly => !HasReactive;

    public bool IsDirectCurrent => group.Measurement.IsDirectCurrent;

    public bool IsAlternating => !IsDirectCurrent;

    public AutoSwitchViewModel? AutoSwitch { get; }

    public TileDashboardViewModel Tiles { get; }

    public StatusMessage Message { get; }

    /// <summary>
    /// Replaced by a fresh Compute on every Refresh, whether or not digits are updated on that
    /// call.
    /// </summary>
    public MeasurementState LastMeasurement { get; private set; }

    [ObservableProperty]
    public partial string SetpointTitle { get; set; }

    public string AutoSetpointCaption { get; private set; } = "уставка АВТО";

    [ObservableProperty]
    public partial double SetpointKw { get; set; }

    [ObservableProperty]
    public partial double ActualKw { get; set; }

    [ObservableProperty]
    public partial string SetpointText { get; set; }

    [ObservableProperty]
    public partial string ActualText { get; set; }

    [ObservableProperty]
    public partial string AvailableText { get; set; }

    [ObservableProperty]
    public partial string NominalText { get; set; }

    [ObservableProperty]
    public partial string MaxText { get; set; }

    [ObservableProperty]
    public partial string InstalledRowText { get; set; }

    [ObservableProperty]
    public partial string ActualUnit { get; set; }

    [ObservableProperty]
    public partial string ActualCaption { get; set; }

    [ObservableProperty]
    public partial string DraftText { get; set; }

    [ObservableProperty]
    public partial bool IsEditing { get; set; }

    [ObservableProperty]
    public partial bool IsApplying { get; set; }

    [ObservableProperty]
    public partial bool CanControl { get; set; }

    [ObservableProperty]
    public partial bool CanRemoveLoad { get; set; }

    [ObservableProperty]
    public partial string RemoveLoadToolTip { get; set; }

    [ObservableProperty]
    public partial string BlockText { get; set; }

    [ObservableProperty]
    public partial Tone BlockTone { get; set; }

    [ObservableProperty]
    public partial string WarningText { get; set; }

    [ObservableProperty]
    public partial bool IsAutoMode { get; set; }

    [ObservableProperty]
    public partial double GaugeMaximum { get; set; }

    [ObservableProperty]
    public partial double HysteresisLow { get; set; }

    [ObservableProperty]
    public partial double HysteresisHigh { get; set; }

    [ObservableProperty]
    public partial IReadOnlyList<TrendPoint> TrendPoints { get; set; }

    [ObservableProperty]
    public partial IReadOnlyList<TrendPoint> ReactiveTrendPoints { get; set; }

    [ObservableProperty]
    public partial double TrendMinimum { get; set; }

    [ObservableProperty]
    public partial double TrendMaximum { get; set; }

    [ObservableProperty]
    public partial string LastApplyText { get; set; }

    [ObservableProperty]
    public partial string PhaseText { get; set; }

    [ObservableProperty]
    public partial Tone PhaseTone { get; set; }

    [ObservableProperty]
    public partial string MeasurementSource { get; set; }

    [ObservableProperty]
    public partial double ToleranceKw { get; set; }

    [ObservableProperty]
    public partial bool IsTrialActive { get; set; }

    [ObservableProperty]
    public partial string TrialBanner { get; set; }

    [ObservableProperty]
    public partial string TrialSetpointText { get; set; }

    [ObservableProperty]
    public partial string TrialActualText { get; set; }

    /// <summary>
    /// Ticks pass tick=true and are throttled for digits; other calls, such as those after
    /// commands, always update digits. Throttling covers ActualText, measurement texts and tile
    /// digits, while every other value updates on each call.
    /// </summary>
    public void Refresh(bool tick = false)
    {
        var now = Environment.TickCount64;
        // With a 300 ms interval the threshold is 280 ms: a tick 290 ms after digitsAt updates
        // digits, while one 200 ms after does not.
        var digits = !tick || now - digitsAt >= DigitsInterval.TotalMilliseconds - 20;
        if (digits) digitsAt = now;
        var state = group.State;
        var settings = group.Settings;
        var measurement = group.Measurement.Compute();
        LastMeasurement = measurement;
        IsAutoMode = state.IsAutoMode;
        // Reacts only on a transition; leaving AUTO records the end time that LastApplyText uses
        // below.
        if (IsAutoMode != lastAuto)
        {
            trend.Clear();
            if (lastAuto) autoEndedAt = DateTimeOffset.Now;
            lastAuto = IsAutoMode;
        }

        // Rated size is the larger of nominal and maximum active power, converted from W to kW.
        var ratedKw = Math.Max(group.NominalW, group.MaxActiveW) / 1000d;
        // The AUTO branch needs both PLC data and an auto controller; in AUTO without either, the
        // manual branch runs instead.
        if (IsAutoMode && state.AutoData is { } data && group.Auto is { } auto)
        {
            var count = auto.Model.Setpoints.Count;
            SetpointTitle = count > 1
                ? $"АВТО · держать на источнике (уставка {auto.ActiveNumber} из {count})"
                : "АВТО · держать на источнике";
            AutoSetpointCaption = count > 1 ? $"уставка {auto.ActiveNumber}" : "уставка АВТО";
            // A missing PLC value becomes NaN, and the texts, tolerance and trend zoom test it
            // with IsFinite.
            SetpointKw = data.ActiveSetpoint ?? double.NaN;
            ActualKw = data.SourceLoad ?? double.NaN;
            ActualUnit = auto.Model.SourceLoad is { Unit: { Length: > 0 } unit } ? unit : "кВт";
            ActualCaption = "на источнике";
            // Abs of NaN stays NaN, so missing hysteresis yields NaN bounds and a NaN tolerance.
            var hysteresis = Math.Abs(data.Hysteresis ?? double.NaN);
            HysteresisLow = SetpointKw - hysteresis;
            HysteresisHigh = SetpointKw + hysteresis;
            // Example: rated 50, setpoint 80, hysteresis 5 gives HysteresisHigh 85 and 106.25;
            // actual 90 gives 99; the gauge top is 106.25.
            GaugeMaximum = Math.Max(Math.Max(ratedKw, 1), Math.Max(
                double.IsFinite(HysteresisHigh) ? HysteresisHigh * 1.25 : SetpointKw * 1.25,
                double.IsFinite(ActualKw) ? ActualKw * 1.1 : 0));
            // With finite hysteresis, the tolerance band is at least 1 kW wide.
            ToleranceKw = double.IsFinite(hysteresis) ? Math.Max(1, hysteresis) : double.NaN;
        }
        else
        {
            SetpointTitle = "Задание нагрузки";
            // Outside AUTO the setpoint shown is the installed power, and the actual value is
            // measured P on Sec1.
            SetpointKw = state.InstalledW / 1000d;
            ActualKw = measurement.Sec1.P ?? double.NaN;
            ActualUnit = "кВт";
            ActualCaption = measurement.HasData ? "факт" : "нет измерений";
            HysteresisLow = HysteresisHigh = double.NaN;
            // Scale lets the gauge top jump up immediately but shrink slowly, so the gauge does
            // not rescale jerkily as readings move.
            GaugeMaximum = Scale(Math.Max(1, Math.Max(ratedKw, settings.MaxSetpointKw)),
                Math.Max(SetpointKw, ActualKw));
            // The tolerance equals the smallest active step, since installed power can only move
            // in such steps; 0 becomes NaN.
            ToleranceKw = minimumStepKw > 0 ? minimumStepKw : double.NaN;
        }

        SetpointText = Fmt.Kw(SetpointKw);
        // Setpoint text updates on every call; actual text updates only on digit calls, to keep
        // fast-changing readings legible.
        if (digits) ActualText = Fmt.Kw(ActualKw);
        UpdateRows(state, settings);

        var severalSetpoints = IsAutoMode && group.Auto?.Model?.Setpoints is { Count: > 1 };
        // Several AUTO setpoints always block editing here with a fixed note; with one setpoint,
        // the controller's own SetpointBlock decides.
        var autoBlock = IsAutoMode && group.Auto is { } controller
            ? severalSetpoints
                ? "Уставок АВТО несколько, действующую выбирает ПЛК — изменить их можно во вкладке «АВТО» и в «Параметрах ПЛК»."
                : controller.SetpointBlock
            : null;
        // In AUTO, control depends only on the absence of an auto block; otherwise on the group
        // state.
        var canControl = IsAutoMode ? autoBlock is null : state.CanControl;
        // A running command also disables control; the command's finally block calls Refresh to
        // re-enable it.
        CanControl = canControl && !IsApplying;
        var hasLoad = state.InstalledW != 0 || state.InstalledVar != 0;
        var canSwitchOff = IsAutoMode && AutoSwitch is { CanToggle: true, IsOn: true };
        // Removal is possible either manually when controllable, or in AUTO when the AUTO switch
        // is on and can be toggled; either way, installed P or Q must be nonzero.
        CanRemoveLoad = ((!IsAutoMode && CanControl) || canSwitchOff) && hasLoad && !IsApplying;
        RemoveLoadToolTip = !hasLoad
            ? "Нагрузка не включена."
            : canSwitchOff
                ? "Снять всю нагрузку группы: режим АВТО будет выключен (с подтверждением), затем уставка 0 кВт."
                : IsAutoMode
                    ? AutoSwitch?.ToolTip ?? "Режим АВТО: нагрузкой управляет ПЛК."
                    : state.CanControl
                        ? "Снять всю нагрузку группы: уставка 0" + (HasReactive ? " кВт и 0 квар" : " кВт") +
                          ", одним нажатием."
                        : state.BlockReason ?? "Управление группой сейчас недоступно.";
        BlockText = (IsAutoMode ? autoBlock : state.BlockReason) ?? string.Empty;
        // In AUTO, the several-setpoints note is informational; any other auto block is a warning.
        BlockTone = !IsAutoMode ? state.BlockTone : severalSetpoints ? Tone.Info : Tone.Warning;
        var alarm = state.BlockingAlarm is { } blocking
            ? "Активна " + blocking + (IsAutoMode ? "." : ": компенсация выбывших ступеней приостановлена.")
            : null;
        // Warnings show only while control is possible, in priority order: blocking alarm,
        // non-remote warning, then (outside AUTO) the measurement warning.
        WarningText = canControl
            ? alarm ?? state.NonRemoteWarning ?? (IsAutoMode ? string.Empty : measurement.Warning ?? string.Empty)
            : string.Empty;
        // Order matters: the trend reads SetpointKw, ActualKw, the hysteresis bounds and
        // GaugeMaximum set above, UpdateDraft copies SetpointKw, and UpdateTrial copies the row
        // and value texts.
        if (digits) UpdateMeasurements(measurement);
        UpdateTrend(state, measurement);
        UpdateCharacter(state);
        UpdateDraft();
        // When neither AUTO history nor any apply exists, LastApplyText keeps its previous value.
        if (IsAutoMode)
            LastApplyText = "Нагрузкой управляет ПЛК в режиме АВТО.";
        else if (autoEndedAt is { } endedAt && (group.LastApply is not { } applied || applied.Time < endedAt))
            LastApplyText = $"Нагрузку подобрал ПЛК в режиме АВТО (до {endedAt:HH:mm:ss}).";
        else if (group.LastApply is { } last)
            LastApplyText = $"Последняя уставка {Requested(last)} ({last.Origin}, {last.Time:HH:mm:ss})";
        UpdateTrial();
        AutoSwitch?.Refresh();
        Tiles.Refresh(digits);
        Message.Expire();
    }

    [RelayCommand]
    void OpenTrial() => trials?.OpenProgress();

    [RelayCommand]
    Task StopTrialAsync()
    {
        // Does nothing when there is no trial hub or no run for this group.
        var run = trials?.RunningFor(group.Id);
        return run is null ? Task.CompletedTask : trials!.StopAsync(run);
    }

    /// <summary>
    /// With no run, only IsTrialActive changes; the banner texts keep their last values.
    /// </summary>
    void UpdateTrial()
    {
        var run = trials?.RunningFor(group.Id);
        IsTrialActive = run is not null;
        if (run is null) return;
        TrialBanner = TrialHub.Banner(run);
        TrialSetpointText = HasReactive ? InstalledRowText : SetpointText + " кВт";
        TrialActualText = "факт " + ActualText + " кВт";
    }

    /// <summary>
    /// Each change is persisted per group in OnModeChanged and re-titles the reactive fields.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsModePq), nameof(IsModePcos), nameof(IsModeScos))]
    public partial SetpointMode Mode { get; set; }

    public bool IsModePq
    {
        get => Mode == SetpointMode.ActiveReactive;
        // Setters for radio buttons: only true selects a mode, so unchecking one button does not
        // change Mode.
        set { if (value) Mode = SetpointMode.ActiveReactive; }
    }

    public bool IsModePcos
    {
        get => Mode == SetpointMode.ActivePowerFactor;
        set { if (value) Mode = SetpointMode.ActivePowerFactor; }
    }

    public bool IsModeScos
    {
        get => Mode == SetpointMode.ApparentPowerFactor;
        set { if (value) Mode = SetpointMode.ApparentPowerFactor; }
    }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsInductive))]
    public partial bool IsCapacitive { get; set; }

    public bool IsInductive
    {
        get => !IsCapacitive;
        // Setting false is ignored; IsCapacitive alone holds the choice.
        set { if (value) IsCapacitive = false; }
    }

    /// Характер реактивной нагрузки: всегда индуктивный или ёмкостный.
    public LoadKind Character => IsCapacitive ? LoadKind.Capacitive : LoadKind.Inductive;

    public bool HasInductive => group.Has(LoadKind.Inductive);
    public bool HasCapacitive => group.Has(LoadKind.Capacitive);

    /// <summary>
    /// The character choice is shown only when the group has both inductive and capacitive steps.
    /// </summary>
    public bool ShowCharacter => HasInductive && HasCapacitive;

    [ObservableProperty]
    public partial bool CanChangeCharacter { get; set; }

    [ObservableProperty]
    public partial string CharacterHint { get; set; }

    public string InductiveLabel => group.Has(LoadKind.Active) ? "R+L (инд.)" : "L (инд.)";
    public string CapacitiveLabel => group.Has(LoadKind.Active) ? "R+C (емк.)" : "C (емк.)";

    /// <summary>
    /// NaN means the kind has no usable step; callers test for it instead of for zero.
    /// </summary>
    public double MinimumStepKvar(LoadKind kind)
        => minimumStepKvar.TryGetValue(kind, out var step) && step > 0 ? step : double.NaN;

    [ObservableProperty]
    public partial string FirstTitle { get; set; }

    [ObservableProperty]
    public partial string FirstUnit { get; set; }

    [ObservableProperty]
    public partial string SecondTitle { get; set; }

    [ObservableProperty]
    public partial string SecondUnit { get; set; }

    [ObservableProperty]
    public partial string FirstDraft { get; set; }

    [ObservableProperty]
    public partial string SecondDraft { get; set; }

    [ObservableProperty]
    public partial bool IsEditingFirst { get; set; }

    [ObservableProperty]
    public partial bool IsEditingSecond { get; set; }

    /// <summary>
    /// TickCount64 of the last digit update; it starts at 0, so the first tick always updates
    /// digits.
    /// </summary>
    long digitsAt;

    /// <summary>
    /// Any user change starts editing and restarts the shared draft timer.
    /// </summary>
    partial void OnDraftTextChanged(string value)
    {
        if (syncingDraft) return;
        IsEditing = true;
        draftStarted = DateTime.UtcNow;
    }

    /// <summary>
    /// Persists the mode and discards field edits, because the values mean different things in the
    /// new mode; then rewrites titles and drafts and refreshes tile digits.
    /// </summary>
    partial void OnModeChanged(SetpointMode value)
    {
        appearance.SetSetpointMode(group.Id, SetpointModes.ToKey(value));
        IsEditingFirst = IsEditingSecond = false;
        UpdateModeTexts();
        UpdateReactiveDrafts();
        Tiles?.Refresh(true);
    }

    /// <summary>
    /// Texts update first, because the Q unit mark depends on Character. When the character may not
    /// change, the hint is shown and UpdateCharacter reverts the value under syncingReactive, so
    /// the nested change returns early.
    /// </summary>
    partial void OnIsCapacitiveChanged(bool value)
    {
        UpdateModeTexts();
        if (syncingReactive) return;
        if (!CanChangeCharacter)
        {
            Message.Show(CharacterHint, Tone.Warning, 12);
            UpdateCharacter(group.State);
            return;
        }
        appearance.SetReactiveCharacter(group.Id, LoadKinds.ToKey(Character));
    }

    partial void OnFirstDraftChanged(string value)
    {
        if (syncingDraft) return;
        IsEditingFirst = true;
        draftStarted = DateTime.UtcNow;
    }

    partial void OnSecondDraftChanged(string value)
    {
        if (syncingDraft) return;
        IsEditingSecond = true;
        draftStarted = DateTime.UtcNow;
    }

    [RelayCommand]
    Task ApplyAsync()
    {
        // An unparsable draft leaves editing on, so the user can correct it.
        if (!Fmt.TryParseNumber(DraftText, out var value))
        {
            Message.Show("Введите число, кВт.", Tone.Warning);
            return Task.CompletedTask;
        }
        return ApplyValueAsync(value);
    }

    /// <summary>
    /// Clears the edit flags first, so later refreshes rewrite the drafts from the real values.
    /// </summary>
    [RelayCommand]
    async Task RemoveLoadAsync()
    {
        IsEditingFirst = IsEditingSecond = IsEditing = false;
        if (IsApplying) return;
        // In AUTO, the user must confirm. The dialog states that AUTO will be switched off; the
        // actual unload is done by group.UnloadAsync.
        if (group.State.IsAutoMode)
        {
            var off = await dialogs.ConfirmAsync(
                "Снять нагрузку в режиме АВТО",
                "Нагрузкой сейчас управляет ПЛК в режиме АВТО. Режим АВТО будет выключен, " +
                "затем включённая нагрузка " + Fmt.Kw(group.State.InstalledW / 1000d) +
                " кВт снимется уставкой 0.",
                "Выключить АВТО и снять", true, "Отмена");
            if (!off) return;
        }

        IsApplying = true;
        CanControl = false;
        try
        {
            var result = await group.UnloadAsync();
            ShowResult(result);
        }
        catch (Exception error)
        {
            Message.Show("Нагрузка не снята: " + error.Message, Tone.Danger, 15);
        }
        finally
        {
            IsApplying = false;
            Refresh();
        }
    }

    [RelayCommand]
    Task IncreaseAsync() => StepAsync(1);

    [RelayCommand]
    Task DecreaseAsync() => StepAsync(-1);

    /// <summary>
    /// Active-only groups apply the quick value's kW; other groups convert it into a full
    /// LoadSetpoint with reactive parts.
    /// </summary>
    public Task ApplyQuickAsync(QuickSetpointValue value)
        => !HasReactive ? ApplyValueAsync(value.Kw) : ApplySetpointAsync(QuickSetpointText.ToSetpoint(value));

    [RelayCommand]
    void CancelEdit()
    {
        IsEditingFirst = IsEditingSecond = IsEditing = false;
        UpdateDraft();
    }

    /// <summary>
    /// Starts from the parsed draft when editing, otherwise from the shown setpoint. In AUTO it
    /// snaps to the step grid and moves one step, clamped to the PLC limit; otherwise it asks
    /// NextAsync for a reachable value.
    /// </summary>
    async Task StepAsync(int direction)
    {
        var start = IsEditing && Fmt.TryParseNumber(DraftText, out var draft) ? draft : SetpointKw;
        // The 0.001 floor keeps the division in the AUTO rounding finite when StepKw is 0.
        var step = Math.Max(0.001, group.Settings.StepKw);
        if (AutoMaximum is { } autoMaximum)
        {
            // Example: step 0.5 and start 10.3 give 20.6, rounded to 21, times 0.5 is 10.5; one
            // step up is 11.
            var next = Math.Round(start / step) * step + direction * step;
            await ApplyValueAsync(Math.Clamp(next, 0, autoMaximum));
            return;
        }
        var result = await NextAsync(LoadSetpoint.Active(start),
            SetpointField.First, direction, step, 0,
            group.Settings.MaxSetpointKw, "P");
        if (result is not null) await ApplyValueAsync(result.First);
    }

    /// <summary>
    /// Searches for the next reachable setpoint on a worker thread, using group.Preview and a
    /// predicate that accepts only targets group.CheckTarget passes. Returns null when nothing
    /// fits, on an error, or when another command is running.
    /// </summary>
    async Task<LoadSetpoint?> NextAsync(LoadSetpoint start, SetpointField field, int direction,
        double step, double minimum, double maximum, string title)
    {
        if (IsApplying) return null;
        IsApplying = true;
        CanControl = false;
        LoadSetpoint? next = null;
        try
        {
            next = await Task.Run(() => SetpointArrows.Next(start, field, direction, step,
                minimum, maximum, group.Preview, target => group.CheckTarget(target) is null));
            if (next is null)
                Message.Show(title + " " + (direction > 0 ? "выше" : "ниже") + " не подобрать.",
                    Tone.Warning);
        }
        catch (Exception error)
        {
            Message.Show("Уставка не передана: " + error.Message, Tone.Danger, 15);
        }
        finally
        {
            // IsApplying is reset before returning, so the caller's follow-up apply is not
            // rejected by its own IsApplying guard.
            IsApplying = false;
            // Refreshes only on failure, because on success the caller goes on to apply and that
            // apply refreshes.
            if (next is null) Refresh();
        }
        return next;
    }

    /// <summary>
    /// Upper limit of the active PLC setpoint while in AUTO; null outside AUTO or without an auto
    /// controller.
    /// </summary>
    double? AutoMaximum => group.State.IsAutoMode && group.Auto is { } auto
        ? auto.ActiveSetpoint.Limits.Item2 : null;

    async Task ApplyValueAsync(double valueKw)
    {
        if (IsApplying) return;
        var maximum = AutoMaximum ?? group.Settings.MaxSetpointKw;
        // The 1e-9 slack accepts values that exceed the maximum only through floating-point error,
        // such as 100.0000000001 against 100.
        if (valueKw < 0 || valueKw > maximum + 1e-9)
        {
            Message.Show("Допустимый диапазон: 0…" + Fmt.Kw(maximum) + " кВт.", Tone.Warning);
            IsEditing = false;
            return;
        }

        IsApplying = true;
        CanControl = false;
        try
        {
            if (group.State.IsAutoMode && group.Auto is { } auto)
            {
                var setpoint = auto.ActiveSetpoint;
                // Non-F32 parameters are rounded to a multiple of their scale; for example, scale
                // 0.1 turns 12.34 into 123.4, rounded to 123, giving 12.3.
                var value = setpoint.Type == ParameterType.F32
                    ? valueKw
                    : Math.Round(valueKw / setpoint.Scale) * setpoint.Scale;
                await group.WriteAutoSetpointAsync(value);
                Message.Show(setpoint.Name + ": " + Fmt.Kw(value) + " кВт передано в ПЛК.", Tone.Success);
                // Returning here still runs the finally block, so the flags reset and Refresh
                // runs.
                return;
            }

            var result = await group.ApplySetpointAsync(valueKw);
            ShowResult(result);
        }
        catch (Exception error)
        {
            Message.Show("Уставка не передана: " + error.Message, Tone.Danger, 15);
        }
        finally
        {
            IsApplying = false;
            IsEditing = false;
            Refresh();
        }
    }

    /// <summary>
    /// In S mode the first field holds installed apparent power, rounded as it is displayed;
    /// otherwise it holds active power, both in kW/kVA.
    /// </summary>
    double CurrentFirst => Mode == SetpointMode.ApparentPowerFactor
        ? Fmt.KwShown(group.State.Installed.ApparentVa / 1000d)
        : group.State.Installed.ActiveW / 1000d;

    /// <summary>
    /// In PQ mode the second field holds |Q| in kvar; otherwise the power factor rounded to three
    /// decimals, or 1 when it is unknown.
    /// </summary>
    double CurrentSecond => Mode == SetpointMode.ActiveReactive
        ? Math.Abs(group.State.Installed.ReactiveVar) / 1000d
        : Math.Round(group.State.Installed.PowerFactor ?? 1, 3);

    [RelayCommand]
    async Task ApplyReactiveAsync()
    {
        if (!Fmt.TryParseNumber(FirstDraft, out var first))
        {
            Message.Show($"Введите число: {FirstTitle}, {FirstUnit}.", Tone.Warning);
            return;
        }
        if (!Fmt.TryParseNumber(SecondDraft, out var second))
        {
            Message.Show(Mode == SetpointMode.ActiveReactive ? "Введите число: Q, квар." : "Введите число: cos φ (0…1).",
                Tone.Warning);
            return;
        }
        await ApplySetpointAsync(new LoadSetpoint(Mode, first, second, Character));
    }

    [RelayCommand]
    Task IncreaseFirstAsync() => StepReactiveAsync(true, 1);

    [RelayCommand]
    Task DecreaseFirstAsync() => StepReactiveAsync(true, -1);

    [RelayCommand]
    Task IncreaseSecondAsync() => StepReactiveAsync(false, 1);

    [RelayCommand]
    Task DecreaseSecondAsync() => StepReactiveAsync(false, -1);

    /// <summary>
    /// Each field uses the parsed draft when it is being edited, otherwise the installed value;
    /// limits then depend on the field and the mode.
    /// </summary>
    async Task StepReactiveAsync(bool first, int direction)
    {
        var settings = group.Settings;
        var firstValue = IsEditingFirst && Fmt.TryParseNumber(FirstDraft, out var parsedFirst)
            ? parsedFirst
            : CurrentFirst;
        var secondValue = IsEditingSecond && Fmt.TryParseNumber(SecondDraft, out var parsedSecond)
            ? parsedSecond
            : CurrentSecond;
        double step;
        double minimum;
        double maximum;
        if (!first)
        {
            if (Mode != SetpointMode.ActiveReactive)
            {
                // cos φ moves in steps of 0.01 within 0.01…1 in P-cos mode and 0…1 in S-cos mode.
                step = 0.01;
                minimum = Mode == SetpointMode.ActivePowerFactor ? 0.01 : 0;
                maximum = 1;
            }
            else
            {
                // A missing kvar step defaults to 1; the maximum follows the selected character.
                step = Math.Max(0.001, settings.StepKvar ?? 1);
                maximum = settings.MaxReactiveKvar(Character);
                minimum = 0;
            }
        }
        else
        {
            step = Math.Max(0.001, settings.StepKw);
            // In S mode the kVA limit applies, falling back to the kW limit when none is
            // configured.
            maximum = Mode == SetpointMode.ApparentPowerFactor ? settings.MaxSetpointKva ?? settings.MaxSetpointKw : settings.MaxSetpointKw;
            minimum = 0;
        }
        var start = new LoadSetpoint(Mode, firstValue, secondValue, Character);
        var next = await NextAsync(start, first ? SetpointField.First : SetpointField.Second,
            direction, step, minimum, maximum, first ? FirstTitle : SecondTitle);
        if (next is not null) await ApplySetpointAsync(next);
    }

    async Task ApplySetpointAsync(LoadSetpoint setpoint)
    {
        if (IsApplying) return;
        // The setpoint's own check runs first; a reachability problem from the group is reported
        // the same way and nothing is sent.
        var problem = setpoint.Problem() ?? group.CheckTarget(setpoint.ToTarget());
        if (problem is not null)
        {
            Message.Show(problem, Tone.Warning, 12);
            return;
        }
        IsApplying = true;
        CanControl = false;
        try
        {
            var result = await group.ApplySetpointAsync(setpoint);
            ShowResult(result);
        }
        catch (Exception error)
        {
            Message.Show("Уставка не передана: " + error.Message, Tone.Danger, 15);
        }
        finally
        {
            IsApplying = false;
            IsEditingFirst = IsEditingSecond = false;
            Refresh();
        }
    }

    /// <summary>
    /// Uses the structured setpoint's description when there is one, otherwise the formatted
    /// requested power.
    /// </summary>
    string Requested(ApplyResult result)
        => result.Setpoint?.Describe() ?? GroupController.Power(result.Requested, HasReactive, 3);

    void ShowResult(ApplyResult result)
    {
        var text = "Уставка " + Requested(result) + " — передана.";
        // A partial result lists each failure and stays visible for 20 s instead of 10.
        if (result.IsPartial) text += " Не переданы: " + string.Join("; ", result.Failures);
        Message.Show(text, result.IsPartial ? Tone.Warning : Tone.Success, result.IsPartial ? 20 : 10);
    }

    void UpdateModeTexts()
    {
        (FirstTitle, FirstUnit) = Mode switch
        {
            SetpointMode.ApparentPowerFactor => ("S", "кВА"),
            _ => ("P", "кВт")
        };
        (SecondTitle, SecondUnit) = Mode switch
        {
            SetpointMode.ActiveReactive => ("Q", LoadKinds.UnitWithMark(Character)),
            _ => ("cos φ", string.Empty)
        };
    }

    /// <summary>
    /// Three cases: installed reactive load fixes the character; a group with only one kind fixes
    /// it to that kind; otherwise the persisted choice is restored and may be changed when control
    /// is allowed.
    /// </summary>
    void UpdateCharacter(GroupState state)
    {
        if (!HasReactive) return;
        syncingReactive = true;
        try
        {
            if (state.InstalledCharacter is { } installed)
            {
                // The character can only change when reactive power is zero, hence
                // CanChangeCharacter is false while a character is installed.
                IsCapacitive = installed == LoadKind.Capacitive;
                CanChangeCharacter = false;
                CharacterHint = HasInductive && HasCapacitive
                    ? $"Включена {(installed == LoadKind.Inductive ? "индуктивная" : "ёмкостная")} " +
                    "нагрузка. Сменить характер можно только при нулевой реактивной мощности: " +
                    "задайте Q = 0."
                    : string.Empty;
            }
            else if (!HasInductive || !HasCapacitive)
            {
                // With only one reactive kind present, the character is that kind.
                IsCapacitive = !HasInductive;
                CanChangeCharacter = false;
                CharacterHint = HasInductive ? "В группе только индуктивные ступени." :
                    "В группе только ёмкостные ступени.";
            }
            else
            {
                if (LoadKinds.TryParse(appearance.ReactiveCharacter(group.Id), out var character) &&
                    LoadKinds.IsReactive(character))
                    IsCapacitive = character == LoadKind.Capacitive;
                CanChangeCharacter = state.CanControl && !IsApplying;
                CharacterHint = "Реактивная нагрузка не включена — характер можно выбрать.";
            }
        }
        finally
        {
            syncingReactive = false;
        }
    }

    void UpdateRows(GroupState state, GroupSettings settings)
    {
        UpdateRowsCore(state, settings);
        // When all members are observers, the available row is replaced by a note; an empty group
        // keeps the computed text.
        if (group.Members.Count > 0 && group.Members.All(
                member => member.Device.State.IsObserver))
            AvailableText = "— (наблюдение: управлять из программы нельзя)";
    }

    void UpdateRowsCore(GroupState state, GroupSettings settings)
    {
        // An active-only group shows single kW values.
        if (!HasReactive)
        {
            InstalledRowText = Fmt.Kw(state.InstalledW / 1000d) + " кВт";
            AvailableText = Fmt.Kw(state.AvailableW) + " кВт";
            NominalText = Fmt.Kw(group.NominalW) + " кВт";
            MaxText = Fmt.Kw(settings.MaxSetpointKw) + " кВт";
            return;
        }

        var installed = state.Installed;
        InstalledRowText = Fmt.Kw(installed.ActiveW)
                           + " кВт, " + Fmt.Reactive(installed.ReactiveVar / 1000d)
                           + (installed.PowerFactor is { } factor ? ", cos φ " + factor.ToString("0.000") : "");
        var active = group.Has(LoadKind.Active);
        var available = new List<string>();
        var nominal = new List<string>();
        var max = new List<string>();
        if (active)
        {
            available.Add(Fmt.Kw(state.AvailableW) + " кВт");
            nominal.Add(Fmt.Kw(group.NominalW) + " кВт");
            max.Add(Fmt.Kw(settings.MaxSetpointKw) + " кВт");
        }
        // Each reactive kind present adds one entry with its unit mark to each of the three rows.
        foreach (var kind in LoadKinds.Reactive.Where(group.Has))
        {
            available.Add(Fmt.Kw(state.AvailableReactiveVar(kind)) + " " + LoadKinds.UnitWithMark(kind));
            nominal.Add(Fmt.Kw(group.NominalReactiveVar(kind)) + " " + LoadKinds.UnitWithMark(kind));
            max.Add(Fmt.Kw(settings.MaxReactiveKvar(kind)) + " " + LoadKinds.UnitWithMark(kind));
        }
        // The kVA limit, when configured, is added only to the maximum row.
        if (settings.MaxSetpointKva is { } kva) max.Add(Fmt.Kw(kva) + " кВА");
        AvailableText = string.Join(", ", available);
        NominalText = string.Join(", ", nominal);
        MaxText = string.Join(", ", max);
    }

    void UpdateDraft()
    {
        // The timeout counts from the last keystroke in any field, since every change resets
        // draftStarted.
        if ((IsEditing || IsEditingFirst || IsEditingSecond) && DateTime.UtcNow - draftStarted > DraftTimeout)
        {
            IsEditingFirst = IsEditingSecond = IsEditing = false;
            Message.Show("Ввод сброшен: уставка не была подтверждена клавишей Enter.", Tone.Warning);
        }
        if (!IsEditing)
        {
            syncingDraft = true;
            try
            {
                // Written under syncingDraft so this write doesn't restart editing.
                DraftText = Fmt.Kw(SetpointKw);
            }
            finally
            {
                syncingDraft = false;
            }
        }
        UpdateReactiveDrafts();
    }

    void UpdateReactiveDrafts()
    {
        // Nothing to rewrite when both fields are being edited or the group has no reactive steps.
        if (!HasReactive || (IsEditingFirst && IsEditingSecond)) return;
        syncingDraft = true;
        try
        {
            if (!IsEditingFirst) FirstDraft = Fmt.Kw(CurrentFirst);
            if (!IsEditingSecond) SecondDraft = Mode == SetpointMode.ActiveReactive
                ? Fmt.Kw(CurrentSecond)
                : CurrentSecond.ToString("0.00#");
        }
        finally
        {
            syncingDraft = false;
        }
    }

    void UpdateMeasurements(MeasurementState measurement)
    {
        MeasurementSource = measurement.SourceText;
        // Phase order applies only to alternating current, so direct-current groups skip it.
        if (IsDirectCurrent) return;
        (PhaseText, PhaseTone) = GroupLooks.PhaseOrder(measurement.PhaseOrder, measurement.HasData);
    }

    double? scaleKw;
    long scaleAt;

    /// <summary>
    /// Example: previous top 120, target 100, 5 s since the last call gives 100 + 20·e^-0.5 ≈
    /// 112.1.
    /// </summary>
    double Scale(double baseKw, double currentKw)
    {
        var target = Math.Max(baseKw, double.IsFinite(currentKw) ? currentKw : 0) * ScaleHeadroom;
        var now = Environment.TickCount64;
        // The first call or a rising target jumps straight to the target.
        if (scaleKw is not { } previous || target >= previous) scaleKw = target;
        else scaleKw = target + (previous - target) * Math.Exp(-(now - scaleAt) / ScaleShrink.TotalMilliseconds);
        scaleAt = now;
        return scaleKw.Value;
    }

    void UpdateTrend(GroupState state, MeasurementState measurement)
    {
        var now = DateTime.UtcNow;
        // One point per Refresh, so the number of points in the window depends on how often
        // Refresh runs.
        trend.AddLast(new TrendPoint(now, SetpointKw, ActualKw));
        while (trend.First is { } first && now - first.Value.Time > TrendWindow) trend.RemoveFirst();
        TrendPoints = trend.ToArray();
        if (HasReactive)
        {
            reactiveTrend.AddLast(new TrendPoint(now, state.InstalledVar / 1000d, measurement.Sec1.Q ?? double.NaN));
            while (reactiveTrend.First is { } first && now - first.Value.Time > TrendWindow) reactiveTrend.RemoveFirst();
            ReactiveTrendPoints = reactiveTrend.ToArray();
        }

        // In AUTO the chart zooms around the setpoint. The half-height is the largest of 1,
        // 1.5·hysteresis, 0.5% of the setpoint and 1.1·the largest deviation; for setpoint 100,
        // hysteresis 4 and deviation 3, that is 6, giving 94…106.
        if (IsAutoMode && double.IsFinite(HysteresisLow))
        {
            var measured = trend.Select(point => point.Actual).Where(double.IsFinite).ToArray();
            var spread = measured.Select(value => Math.Abs(value - SetpointKw)).DefaultIfEmpty(0).Max();
            var half = Math.Max(1.0, Math.Max((HysteresisHigh - SetpointKw) * 1.5,
                Math.Max(Math.Abs(SetpointKw) * 0.005, spread * 1.1)));
            // The bottom is raised only when setpoint minus half is below zero, and then only as
            // far as 0 or the lowest negative reading; for example, setpoint 2 and half 6 with all
            // readings positive give 0.
            TrendMinimum = Math.Max(SetpointKw - half, Math.Min(0, measured.DefaultIfEmpty(0).Min()));
            TrendMaximum = SetpointKw + half;
        }
        else
        {
            // Outside AUTO the chart spans from 0 to the gauge top, at least 1.
            TrendMinimum = 0;
            TrendMaximum = Math.Max(1.0, GaugeMaximum);
        }
    }
}
