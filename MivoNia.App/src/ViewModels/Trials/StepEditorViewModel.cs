/*
 * Edits one step of a trial chain and converts it to and from the `TrialStep` model. The static
 * option lists feed the selectors, and their Ids are enum member names. `From` maps a step onto
 * the editor by matching each enum value's `ToString()` against those Ids. `ToStep` reverses this:
 * it parses the text fields, adds any input errors to the caller's list and still returns a
 * complete step. `IsBattery` controls which check flags are collected and forces the level unit to
 * percent.
 */
namespace MivoNia.App.ViewModels.Trials;

using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using MivoNia.Core.Trials;
using MivoNia.Presentation;

/// <summary>Редактор одного шага цепочки: уровень, поправки, к чему и как.</summary>
public sealed partial class StepEditorViewModel : ObservableObject
{
    /// <summary>
    /// Each Id must be a `LevelUnit` member name. `From` matches with `First`, which throws if no
    /// Id matches, and `ToStep` uses `Enum.Parse`. The first entry is the default for a new editor.
    /// </summary>
    public static readonly IReadOnlyList<TrialOption> LevelUnits =
    [
        new("Percent", "% P ном (у источника постоянного тока — % I ном)"),
        new("Kilowatt", "кВт (только в своих)"),
        new("RatedCorrected", "% P ном с поправкой на условия"),
        new("CurrentLimitPercent", "% тока ограничения (источник постоянного тока)"),
    ];

    /// <summary>
    /// Ids are `StepApproach` names, looked up and parsed the same way as the level units.
    /// </summary>
    public static readonly IReadOnlyList<TrialOption> Approaches =
    [
        new("Auto", "скачком, если можно, иначе ступенями"),
        new("Jump", "только скачком"),
        new("ManufacturerSteps", "ступенями изготовителя"),
    ];

    /// <summary>
    /// Ids are `HoldMode` names; `HasHoldTime` compares the selection against the `UntilSettled`
    /// name.
    /// </summary>
    public static readonly IReadOnlyList<TrialOption> Holds =
    [
        new("TimeAfterSettled", "время после установления"),
        new("UntilSettled", "до установления"),
        new("Time", "время от выхода на уровень"),
    ];

    /// <summary>
    /// Ids are `TransientQuantities` names. `From` falls back to the first entry ("Both") when the
    /// step's value has no match.
    /// </summary>
    public static readonly IReadOnlyList<TrialOption> TransientOptions =
    [
        new("Both", "U и f"),
        new("Voltage", "только U"),
        new("Frequency", "только f"),
    ];

    /// <summary>При каком методе оценки приёмистости выполняется шаг.</summary>
    public static readonly IReadOnlyList<TrialOption> MethodOptions =
    [
        new(string.Empty, "с любыми нормами"),
        new("Gost31540", "только с нормами по методу ГОСТ 31540"),
        new("Iso8528", "только с нормами по методу ISO 8528-5"),
    ];

    /// <summary>Доступные виды записи для шага — только описанные в паспорте.</summary>
    public IReadOnlyList<TrialOption> OptionChoices { get; init; } = [];
    /// <summary>Характер нагрузки шага.</summary>
    public PowerFactorEditor PowerFactor { get; } = new(inheritable: true);
    [ObservableProperty] private bool hasPowerFactor = true;

    /// <summary>
    /// Number, caption, level and unit all appear in `Summary`, so changing any of them also raises
    /// change notification for `Summary`.
    /// </summary>
    [ObservableProperty][NotifyPropertyChangedFor(nameof(Summary))] private int number;
    [ObservableProperty] private string section = string.Empty;
    [ObservableProperty][NotifyPropertyChangedFor(nameof(Summary))] private string caption = string.Empty;
    [ObservableProperty][NotifyPropertyChangedFor(nameof(Summary))] private string level = "0";
    [ObservableProperty][NotifyPropertyChangedFor(nameof(Summary))] private TrialOption selectedLevelUnit = LevelUnits[0];
    [ObservableProperty] private TrialOption selectedApproach = Approaches[0];
    [ObservableProperty] private bool evaluateEachStep;
    /// <summary>
    /// A hold change re-notifies `HasHoldTime`, which decides whether `ToStep` parses the hold
    /// time.
    /// </summary>
    [ObservableProperty][NotifyPropertyChangedFor(nameof(HasHoldTime))] private TrialOption selectedHold = Holds[0];
    [ObservableProperty] private string holdS = "60";
    [ObservableProperty] private string settleLimitS = "120";
    [ObservableProperty] private bool checkTransient;
    [ObservableProperty] private bool checkSteady = true;
    [ObservableProperty][NotifyPropertyChangedFor(nameof(HasTable))] private bool checkTable;
    [ObservableProperty] private bool checkPowerCorrection;
    [ObservableProperty] private bool checkStability;
    [ObservableProperty] private bool checkCurrentLimit;
    [ObservableProperty] private bool checkEngineStart;
    [ObservableProperty] private bool checkDischarge;
    [ObservableProperty] private bool checkAutonomy;
    /// <summary>
    /// The battery flag drives both `IsGeneral` and the level heading, so both are re-notified.
    /// </summary>
    [ObservableProperty][NotifyPropertyChangedFor(nameof(IsGeneral), nameof(LevelTitle))] private bool isBattery;
    [ObservableProperty] private TrialOption selectedTransient = TransientOptions[0];
    [ObservableProperty] private string tableIntervalMin = "10";
    [ObservableProperty] private TrialOption selectedMethod = MethodOptions[0];

    /// <summary>
    /// Stays null when `From` gets no options or an empty list; `ToStep` then writes a null
    /// `Option`.
    /// </summary>
    [ObservableProperty] private TrialOption? selectedOption;

    public bool IsGeneral => !IsBattery;
    public string LevelTitle => IsBattery ? "УРОВЕНЬ, % РЕЖИМА РАЗРЯДА (У АВТОНОМИИ — ИЗ ПАСПОРТА)" : "УРОВЕНЬ";
    /// <summary>
    /// For example, with "UntilSettled" selected this is false, so `ToStep` writes `HoldS` as 0
    /// without reading the text.
    /// </summary>
    public bool HasHoldTime => SelectedHold.Id != HoldMode.UntilSettled.ToString();
    public bool HasTable => CheckTable;

    /// <summary>
    /// For example, Number 3, a blank caption, Level "50" and unit Kilowatt give "3. (без подписи)
    /// — 50 кВт".
    /// </summary>
    public string Summary
        => $"{Number}. {(string.IsNullOrWhiteSpace(Caption) ? "(без подписи)" : Caption)} — {Level} {UnitShort}";

    /// <summary>
    /// Percent and any Id not listed here fall to the plain "%".
    /// </summary>
    private string UnitShort => SelectedLevelUnit.Id switch
    {
        nameof(LevelUnit.Kilowatt) => "кВт",
        nameof(LevelUnit.RatedCorrected) => "% с поправкой",
        nameof(LevelUnit.CurrentLimitPercent) => "% тока ограничения",
        _ => "%",
    };

    /// <summary>Заполняет редактор из шага цепочки; <paramref name="options"/> — записи паспорта.</summary>
    public static StepEditorViewModel From(int number, TrialStep step,
        IReadOnlyList<TrialOption>? options = null)
    {
        // A null options list becomes an empty list, so `OptionChoices` is never null.
        var editor = new StepEditorViewModel { OptionChoices = options ?? [] };
        // A null `step.Option` is compared as an empty string. If no entry matches, the first
        // entry is chosen instead, so a recorded option that is not in the passport is silently
        // replaced.
        editor.SelectedOption = options?.FirstOrDefault(option => option.Id == (step.Option ?? string.Empty))
                                 ?? options?.FirstOrDefault();
        editor.Number = number;
        editor.Section = step.Section ?? string.Empty;
        editor.Caption = step.Caption;
        editor.Level = TrialText.Number(step.Level);
        // `First` throws if the step holds a unit with no entry in `LevelUnits`; the same applies
        // to the approach and hold lookups below.
        editor.SelectedLevelUnit = LevelUnits.First(option => option.Id == step.LevelUnit.ToString());
        editor.SelectedApproach = Approaches.First(option => option.Id == step.Approach.ToString());
        editor.EvaluateEachStep = step.EvaluateEachStep;
        editor.SelectedHold = Holds.First(option => option.Id == step.Hold.ToString());
        editor.HoldS = TrialText.Number(step.HoldS);
        editor.SettleLimitS = TrialText.Number(step.SettleLimitS);
        editor.CheckTransient = step.Checks.HasFlag(StepChecks.Transient);
        editor.CheckSteady = step.Checks.HasFlag(StepChecks.Steady);
        editor.CheckTable = step.Checks.HasFlag(StepChecks.Table);
        editor.CheckPowerCorrection = step.Checks.HasFlag(StepChecks.PowerCorrection);
        editor.CheckStability = step.Checks.HasFlag(StepChecks.TurbineStability);
        editor.CheckCurrentLimit = step.Checks.HasFlag(StepChecks.CurrentLimit);
        editor.CheckEngineStart = step.Checks.HasFlag(StepChecks.EngineStart);
        editor.CheckDischarge = step.Checks.HasFlag(StepChecks.Discharge);
        editor.CheckAutonomy = step.Checks.HasFlag(StepChecks.Autonomy);
        // This lookup uses `FirstOrDefault` with a fallback, so an unknown transient value does
        // not throw.
        editor.SelectedTransient = TransientOptions.FirstOrDefault(option => option.Id == step.Transient.ToString()) ?? TransientOptions[0];
        editor.TableIntervalMin = TrialText.Number(step.TableIntervalMin);
        // A null `OnlyWithMethod` becomes the empty Id and selects the "any norms" entry.
        editor.SelectedMethod = MethodOptions.First(option => option.Id == (step.OnlyWithMethod?.ToString() ?? string.Empty));
        editor.PowerFactor.Load(step.PowerFactor);
        return editor;
    }

    /// <summary>Собирает шаг; ошибки несутся в <paramref name="problems"/>.</summary>
    public TrialStep ToStep(List<string> problems)
    {
        // Every error message from this method and from `PowerFactor.ToSpec` starts with this step
        // label.
        var where = $"Шаг {Number}";
        double Value(string text, string what)
        {
            // Non-finite results such as NaN or infinity are rejected too. On failure, 0 is
            // returned and a message is added, so the caller must inspect `problems` rather than
            // rely on the returned step.
            if (Fmt.TryParseNumber(text, out var value) && double.IsFinite(value)) return value;
            problems.Add($"{where}: «{what}» — введите число.");
            return 0;
        }

        var checks = StepChecks.None;
        // Battery steps keep only the discharge and autonomy flags; general checks ticked earlier
        // are dropped, and the reverse holds for general steps.
        if (IsBattery)
        {
            if (CheckDischarge) checks |= StepChecks.Discharge;
            if (CheckAutonomy) checks |= StepChecks.Autonomy;
        }
        else
        {
            if (CheckTransient) checks |= StepChecks.Transient;
            if (CheckSteady) checks |= StepChecks.Steady;
            if (CheckPowerCorrection) checks |= StepChecks.PowerCorrection;
            if (CheckStability) checks |= StepChecks.TurbineStability;
            if (CheckCurrentLimit) checks |= StepChecks.CurrentLimit;
            if (CheckEngineStart) checks |= StepChecks.EngineStart;
        }
        // The table flag is collected for both battery and general steps.
        if (CheckTable) checks |= StepChecks.Table;

        return new()
        {
            Section = string.IsNullOrWhiteSpace(Section) ? null : Section.Trim(),
            Caption = Caption.Trim(),
            Level = Value(Level, "уровень"),
            LevelUnit = IsBattery ? LevelUnit.Percent : System.Enum.Parse<LevelUnit>(SelectedLevelUnit.Id),
            PowerFactor = PowerFactor.ToSpec(problems, where),
            Approach = System.Enum.Parse<StepApproach>(SelectedApproach.Id),
            EvaluateEachStep = EvaluateEachStep,
            Hold = System.Enum.Parse<HoldMode>(SelectedHold.Id),
            HoldS = HasHoldTime ? Value(HoldS, "время выдержки, с") : 0,
            SettleLimitS = Value(SettleLimitS, "предел ожидания установления, с"),
            Checks = checks,
            Transient = System.Enum.Parse<TransientQuantities>(SelectedTransient.Id),
            TableIntervalMin = CheckTable ? Value(TableIntervalMin, "интервал таблицы, мин") : 10,
            OnlyWithMethod = string.IsNullOrEmpty(SelectedMethod.Id)
                ? null : System.Enum.Parse<TransientMethod>(SelectedMethod.Id),
            Option = string.IsNullOrEmpty(SelectedOption?.Id) ? null : SelectedOption!.Id,
        };
    }
}
