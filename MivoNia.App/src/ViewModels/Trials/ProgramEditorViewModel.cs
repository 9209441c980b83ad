/*
 * Edits a trial program as a table of steps. The constructor copies a TrialProgram and the
 * available norm sets into observable fields, nested editors and collections. ToProgram builds a
 * new TrialProgram back from them and puts field errors into the caller's list. StepOptions is
 * rebuilt from Options whenever that collection changes, and each step keeps its choice by key.
 * The selected object kind sets HasPowerFactor, IsBatteryProgram and the interruption editor's
 * kind, and ApplyObjectKind pushes the flags to every step.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MivoNia.Core.Trials;

namespace MivoNia.App.ViewModels.Trials;

/// <summary>
/// Редактор программы испытаний в форме таблицы шагов.
/// </summary>
public sealed partial class ProgramEditorViewModel : ObservableObject
{
    /// <summary>
    /// Ids must equal ProgramDrives names: the constructor matches them against
    /// program.Drives.ToString() with First, and ToProgram parses them back with Enum.Parse.
    /// </summary>
    public static readonly IReadOnlyList<TrialOption> DriveOptions =
    [
        new("Any", "любые"),
        new("Reciprocating", "поршневые"),
        new("Turbine", "ГТУ"),
    ];

    /// <summary>
    /// The empty Id means the program sets no compensation of its own. Index 1 ("yes") maps to true
    /// and index 2 ("no") to false, both in the constructor and in ToProgram.
    /// </summary>
    public static readonly IReadOnlyList<TrialOption> CompensationOptions =
    [
        new(string.Empty, "как в настройке группы"),
        new("yes", "компенсировать"),
        new("no", "не компенсировать"),
    ];

    /// <summary>
    /// Ids must equal TrialObjectKind names, because HasPowerFactor, ApplyObjectKind and ToProgram
    /// all run Enum.Parse on the selected Id.
    /// </summary>
    public static readonly IReadOnlyList<TrialOption> ObjectKindOptions =
    [
        new("Genset", "генераторные установки"),
        new("Aerodrome", "аэродромные источники 400 Гц"),
        new("DcSource", "источники постоянного тока"),
        new("Battery", "аккумуляторные батареи"),
    ];

    /// <summary>
    /// The order matters: StepOptions is filled before any step is created, so each step gets the
    /// full list of choices. The CollectionChanged handler is attached only after loading, so
    /// filling Options does not trigger it.
    /// </summary>
    public ProgramEditorViewModel(TrialProgram program, IEnumerable<NormSet> sets)
    {
        Id = program.Id;
        IsReadOnly = program.BuiltIn;
        name = program.Name;
        basis = program.Basis;
        selectedDrives = DriveOptions.First(option =>
            option.Id == program.Drives.ToString());
        selectedObjectKind = ObjectKindOptions.First(option => option.Id == program.ObjectKind.ToString());
        foreach (var set in sets)
            NormChoices.Add(new NormChoice(set.Id, set.Name, program.NormSets.Contains(set.Id)));
        NormOptions = NormChoices.Select(choice => new TrialOption(choice.Id, choice.Title)).ToArray();
        // This is null when the program has no default set or its default is not among the given
        // sets. ToProgram then writes a null DefaultNormSet.
        selectedDefaultNorms = NormOptions.FirstOrDefault(option => option.Id == program.DefaultNormSet);
        PowerFactor.Load(program.PowerFactor);
        Interruption.Load(program.Interruption);
        // A null Compensation picks index 0, true picks 1 and false picks 2.
        selectedCompensation = CompensationOptions[
            program.Interruption.Compensation is { } compensate
                ? (compensate ? 1 : 2) : 0];
        foreach (var option in program.Options)
            Options.Add(ProgramOptionEditor.From(option));
        RefreshStepOptions();
        for (var i = 0; i < program.Steps.Count; i++)
            Steps.Add(StepEditorViewModel.From(i + 1, program.Steps[i], StepOptions));
        selectedStep = Steps.FirstOrDefault();
        // The fields above are assigned directly and so bypass the generated change hook. That is
        // why step flags and the interruption kind are applied here by hand.
        ApplyObjectKind();
        // Удалили выбор — шаг, ссылавшийся на него, не должен остаться с пустым значением.
        Options.CollectionChanged += (_, _) =>
        {
            RefreshStepOptions();
            OnPropertyChanged(nameof(HasOptions));
        };
    }

    /// <summary>Коэффициент мощности задаётся только там, где есть нагрузка переменного тока.</summary>
    public bool HasPowerFactor =>
        !TrialObjectKinds.IsDirectCurrent(Enum.Parse<TrialObjectKind>(SelectedObjectKind.Id));

    /// <summary>Параметры контрольного разряда говорят только о батареях.</summary>
    public bool IsBatteryProgram => SelectedObjectKind.Id == TrialObjectKind.Battery.ToString();

    /// <summary>
    /// The ObservableProperty generator calls this hook when the object kind is changed through its
    /// property.
    /// </summary>
    partial void OnSelectedObjectKindChanged(TrialOption value) => ApplyObjectKind();

    private void ApplyObjectKind()
    {
        // Every step takes the program-level flags, so steps stay consistent after the kind
        // changes.
        Interruption.SetKind(Enum.Parse<TrialObjectKind>(SelectedObjectKind.Id));
        foreach (var step in Steps)
        {
            step.HasPowerFactor = HasPowerFactor;
            step.IsBattery = IsBatteryProgram;
        }
    }

    public string Id { get; }

    public bool IsReadOnly { get; }

    public bool IsEditable => !IsReadOnly;

    [ObservableProperty] private string name = string.Empty;

    [ObservableProperty] private string basis = string.Empty;

    /// <summary>
    /// This default only holds until the constructor replaces it with the program's drive.
    /// </summary>
    [ObservableProperty] private TrialOption selectedDrives = DriveOptions[0];

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsGensetProgram), nameof(HasPowerFactor), nameof(IsBatteryProgram))]
    private TrialOption selectedObjectKind = ObjectKindOptions[0];

    /// <summary>Признак «это программа для генераторных установок».</summary>
    public bool IsGensetProgram => SelectedObjectKind.Id
                                   == TrialObjectKind.Genset.ToString();

    [ObservableProperty] private TrialOption selectedDefaultNorms;

    [ObservableProperty] private TrialOption selectedCompensation = CompensationOptions[0];

    /// <summary>Все наборы норм с отметкой, допустим ли набор для программы.</summary>
    public ObservableCollection<NormChoice> NormChoices { get; } = [];

    /// <summary>
    /// Built once in the constructor from NormChoices. Later changes to NormChoices do not reach
    /// this list.
    /// </summary>
    public IReadOnlyList<TrialOption> NormOptions { get; }

    public PowerFactorEditor PowerFactor { get; } = new(false);

    public InterruptionEditor Interruption { get; } = new();

    public ObservableCollection<StepEditorViewModel> Steps { get; } = [];

    public ObservableCollection<ProgramOptionEditor> Options { get; } = [];

    /// <summary>
    /// The same collection instance is passed to every step editor. Rebuilding it here therefore
    /// changes the choices all steps see.
    /// </summary>
    public ObservableCollection<TrialOption> StepOptions { get; } = [];

    [ObservableProperty] private ProgramOptionEditor? selectedOption;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelectedStep))]
    private StepEditorViewModel? selectedStep;

    public bool HasSelectedStep => SelectedStep is not null;

    public bool HasOptions => Options.Count > 0;

    /// <summary>
    /// В списке условий оставляем только те выборы, которые объявлены у программы, так что
    /// текущие значения шагов переносим по ключу. Шаг, чей выбор исчез, получает «всегда».
    /// </summary>
    private void RefreshStepOptions()
    {
        // Choices are read before Clear, and by Id rather than by reference, because the
        // TrialOption objects below are created anew on each refresh.
        var keep = Steps.Select(step => step.SelectedOption?.Id).ToArray();
        StepOptions.Clear();
        // The "always" entry is kept at index 0 as the fallback. Its empty Id matches steps whose
        // choice was null.
        StepOptions.Add(new TrialOption(string.Empty, "всегда"));
        foreach (var option in Options)
            StepOptions.Add(new TrialOption(
                option.Key, "по выбору: " + (string.IsNullOrWhiteSpace(option.Caption) ? option.Key : option.Caption)));
        // Example: a step bound to "option2" keeps it while that option exists. After "option2" is
        // removed, no entry matches and the step gets StepOptions[0].
        for (var i = 0; i < Steps.Count; i++)
            Steps[i].SelectedOption = StepOptions.FirstOrDefault(
                                          option => option.Id == (keep[i] ?? string.Empty))
                                      ?? StepOptions[0];
    }

    [RelayCommand]
    private void AddOption()
    {
        // This picks the lowest free number. With keys option1 and option3 in use, the new key is
        // option2.
        var number = 1;
        while (Options.Any(option => option.Key == $"option{number}"))
            number++;
        var option = new ProgramOptionEditor { Key = $"option{number}", Caption = "Новый выбор" };
        Options.Add(option);
        SelectedOption = option;
    }

    [RelayCommand]
    private void RemoveOption()
    {
        if (SelectedOption is not { } option) return;
        Options.Remove(option);
        // After removal the first remaining option is selected, or none if the list is empty.
        SelectedOption = Options.FirstOrDefault();
    }

    [RelayCommand]
    private void AddStep()
    {
        // A new step goes right after the selected one, or at the end when nothing is selected.
        var index = SelectedStep is null ? Steps.Count : Steps.IndexOf(SelectedStep) + 1;
        // A selected step is copied through ToStep with a throwaway problem list, so errors in the
        // source are not reported here. The number 0 is corrected by Renumber.
        var step = SelectedStep is { } selected
            ? StepEditorViewModel.From(0, selected.ToStep([]), StepOptions)
            : new StepEditorViewModel { OptionChoices = StepOptions, SelectedOption = StepOptions[0] };
        step.Caption = SelectedStep is null ? "Новый шаг" : step.Caption + " (копия)";
        step.HasPowerFactor = HasPowerFactor;
        step.IsBattery = IsBatteryProgram;
        // When nothing is selected in a battery program, the new step is filled with
        // control-discharge defaults instead of a blank step.
        if (SelectedStep is null && IsBatteryProgram)
        {
            step.Caption = "Контрольный разряд до конечного напряжения";
            step.Level = "100";
            step.CheckDischarge = true;
            step.CheckTable = true;
            step.TableIntervalMin = "0";
        }
        Steps.Insert(index, step);
        // Step numbers follow list position from 1, so they are recomputed after every insert,
        // remove or move.
        Renumber();
        SelectedStep = step;
    }

    [RelayCommand]
    private void RemoveStep()
    {
        if (SelectedStep is not { } step) return;
        var index = Steps.IndexOf(step);
        Steps.Remove(step);
        Renumber();
        // Selection moves to the step that took the removed one's place, or to the new last step.
        SelectedStep = Steps.Count == 0 ? null : Steps[Math.Min(index, Steps.Count - 1)];
    }

    [RelayCommand]
    private void MoveUp() => Move(-1);

    [RelayCommand]
    private void MoveDown() => Move(1);

    private void Move(int direction)
    {
        if (SelectedStep is not { } step) return;
        var index = Steps.IndexOf(step);
        var target = index + direction;
        // A move past either end is ignored: the first step cannot go up and the last cannot go
        // down.
        if (target < 0 || target >= Steps.Count) return;
        Steps.Move(index, target);
        Renumber();
        SelectedStep = step;
    }

    private void Renumber()
    {
        for (var i = 0; i < Steps.Count; i++)
            Steps[i].Number = i + 1;
    }

    /// <summary>
    /// Собираем программу; найденные ошибки полей складываем в список проблем.
    /// </summary>
    public TrialProgram ToProgram(List<string> problems)
    {
        var options = Options.Select(option => option.ToOption()).ToList();
        // Options with an empty caption are still included in the program, but each one is
        // reported as a problem.
        foreach (var option in options.Where(option => option.Caption.Length == 0))
            problems.Add($"У выбора «{option.Key}» нет подписи — она видна в мастере запуска и протоколе.");
        // The result is always marked BuiltIn = false, and Name and Basis are trimmed. The
        // compensation choice is mapped back to true, false or null.
        var program = new TrialProgram
        {
            Id = Id,
            Name = Name.Trim(),
            Basis = Basis.Trim(),
            BuiltIn = false,
            ObjectKind = Enum.Parse<TrialObjectKind>(SelectedObjectKind.Id),
            Options = options,
            Drives = Enum.Parse<ProgramDrives>(SelectedDrives.Id),
            NormSets = NormChoices.Where(choice => choice.IsSelected).Select(choice => choice.Id).ToList(),
            DefaultNormSet = SelectedDefaultNorms?.Id,
            PowerFactor = PowerFactor.ToSpec(problems, "Программа") ?? new PowerFactorSpec(),
            Interruption = Interruption.ToInterruption(
                problems, SelectedCompensation.Id switch { "yes" => true, "no" => false, _ => null }),
            Steps = Steps.Select(step => step.ToStep(problems)).ToList(),
        };
        // A default norm set is only valid if it is also ticked among the allowed sets.
        if (program.DefaultNormSet is { } defaultSet && !program.AllowsNormSet(defaultSet))
            problems.Add("Набор норм по умолчанию не отмечен среди допустимых.");
        // The program is returned even when problems were added. The caller decides what to do
        // with the list.
        return program;
    }
}
