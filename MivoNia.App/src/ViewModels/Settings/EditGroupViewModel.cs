/*
 * Edits one group of load inputs. The constructor copies a GroupDefinition into editable text
 * fields and option lists, and builds one selectable entry per input and per meter of every device
 * in the SystemModel. Selecting inputs recomputes which reactive kinds are available and the total
 * step power. Selecting meters keeps the reference meter consistent. Each edit calls the changed
 * callback. ToDefinition parses the text fields back into a new GroupDefinition and adds a message
 * to the caller's errors list for each field that does not parse.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using MivoNia.Core;
using MivoNia.Core.Model;
using MivoNia.Core.Site;
using MivoNia.Core.Steps;
using MivoNia.Presentation;
namespace MivoNia.App.ViewModels.Settings;

/// <summary>Редактор группы нагрузочных входов.</summary>
public sealed partial class EditGroupViewModel : ObservableObject
{
    /// <summary>
    /// Owner's notification, invoked after each user edit. The constructor writes backing fields
    /// directly, so no generated change hook and no changed call fires while the editor is being
    /// built.
    /// </summary>
    private readonly Action changed;

    public EditGroupViewModel(GroupDefinition definition, SystemModel model, Action changed)
    {
        this.changed = changed;
        this.model = model;
        Id = definition.Id;
        name = definition.Name;
        // Policy keys match case-insensitively. An unknown or missing key falls back to the first
        // option, which is the first SelectionPolicy enum value.
        policy = Policies.FirstOrDefault(option => option.Key.Equals(definition.Policy, StringComparison.OrdinalIgnoreCase))
                 ?? Policies[0];
        measurementMode = Modes.FirstOrDefault(option => option.Key.Equals(
                              definition.Measurement.Mode, StringComparison.OrdinalIgnoreCase)) ?? Modes[0];
        // Flattens every input of every device into one list labelled "device · input". IsSelected
        // is set in the initializer before the handlers below are attached, so preselection raises
        // nothing.
        Inputs = [.. model.Devices.SelectMany(device => device.Type.Inputs.Select(input => new InputOption(
            device.Id, input.Id, device.DisplayName + " · " + input.Name)
        { IsSelected = definition.Inputs.Any(reference => reference.Matches(device.Id, input.Id)) }))];
        // Meters are matched to the saved definition by device id and meter id, both
        // case-insensitive. DC meters get an extra suffix in their label.
        Meters = [.. model.Devices.SelectMany(device => device.Type.Meters.Select(meter => new MeterOption(
            device.Id, meter.Id, device.DisplayName + " · " + meter.Name +
                                 (meter.Kind == MeterKind.DC ? " (Щ01П, постоянный ток)" : string.Empty))
        { IsSelected = definition.Measurement.Meters.Any(item =>
              item.Device.Equals(device.Id, StringComparison.OrdinalIgnoreCase) &&
              item.Meter.Equals(meter.Id, StringComparison.OrdinalIgnoreCase)) }))];
        // The saved reference is resolved by Key among all meters, not only selected ones. If no
        // option matches, it stays null.
        reference = definition.Measurement.Reference is null ? null : Meters.FirstOrDefault(meter =>
            meter.Key.Equals(definition.Measurement.Reference.Key, StringComparison.OrdinalIgnoreCase));
        var settings = definition.Settings;
        // Numbers show with up to three decimals, so 12.5 shows as "12.5" and 3 shows as "3".
        // Optional values that are null become empty text.
        maxSetpointKw = Fmt.Number(settings.MaxSetpointKw, "0.###");
        maxInductiveKvar = Optional(settings.MaxInductiveKvar);
        maxCapacitiveKvar = Optional(settings.MaxCapacitiveKvar);
        maxSetpointKva = Optional(settings.MaxSetpointKva);
        stepKw = Fmt.Number(settings.StepKw, "0.###");
        stepKvar = Optional(settings.StepKvar);
        // Quick setpoints are not editable here. A copy is kept only so that ToDefinition writes
        // them back unchanged.
        legacyQuickSetpoints = settings.QuickSetpointsKw?.ToList();
        compensateLostSteps = settings.CompensateLostSteps;
        // Runs after model and maxSetpointKw are assigned, because it reads both. This sets
        // HasInductive, HasCapacitive and the setpoint note for the initial selection.
        UpdateKinds();
        // Переключатель входа меняет доступный реактив.
        foreach (var input in Inputs)
        {
            // Any change to an input's selection can add or remove reactive kinds and step power,
            // so the kinds are recomputed first and the owner is notified afterwards.
            input.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName != nameof(InputOption.IsSelected)) return;
                UpdateKinds();
                changed();
            };
        }
        // Снятие выбора со счётчика сбрасывает опорный счётчик, если он больше не выбран.
        foreach (var meter in Meters)
            meter.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName != nameof(MeterOption.IsSelected)) return;
                // SelectedMeters is computed on each read, so bindings must be told to re-query
                // it.
                OnPropertyChanged(nameof(SelectedMeters));
                // Clearing Reference goes through the generated setter, whose hook also calls
                // changed. One deselection can therefore notify the owner twice.
                if (Reference is not null && !Reference.IsSelected) Reference = null;
                changed();
            };
    }

    public string Id { get; }

    /// <summary>Политики ступеней.</summary>
    public static IReadOnlyList<Option> Policies { get; } = [.. Enum.GetValues<SelectionPolicy>()
                                                                  .Select(policy => new Option(
                                                                      SelectionPolicies.ToKey(policy),
                                                                      SelectionPolicies.ToText(policy)))];

    /// <summary>Опции режима измерения.</summary>
    public static IReadOnlyList<Option> Modes { get; } = [.. Enum.GetValues<MeasurementMode>()
                                                                .Select(mode => new Option(
                                                                    MeasurementModes.ToKey(mode),
                                                                    MeasurementModes.ToText(mode)))];

    public IReadOnlyList<InputOption> Inputs { get; }
    public IReadOnlyList<MeterOption> Meters { get; }
    /// <summary>
    /// Builds a new array on every read, in Meters order.
    /// </summary>
    public IReadOnlyList<MeterOption> SelectedMeters => Meters.Where(meter => meter.IsSelected).ToArray();
    /// <summary>
    /// Raised through NotifyPropertyChangedFor on hasInductive and hasCapacitive.
    /// </summary>
    public bool HasReactive => HasInductive || HasCapacitive;

    private static string Optional(double? value) =>
        value is { } number ? Fmt.Number(number, "0.###") : string.Empty;

    /// <summary>
    /// Пересчитывает доступные виды реактива и мощность ступеней по выбранным входам.
    /// </summary>
    private void UpdateKinds()
    {
        // Selected inputs that the model cannot resolve are skipped, so they add no reactive kind
        // and no power.
        var selected = Inputs.Where(input => input.IsSelected)
                             .Select(input => model.FindInput(input.Device, input.Input))
                             .Where(found => found.HasValue)
                             .Select(found => found!.Value.Input)
                             .ToArray();
        HasInductive = selected.Any(input => input.Has(LoadKind.Inductive));
        HasCapacitive = selected.Any(input => input.Has(LoadKind.Capacitive));
        // Converts watts to kilowatts. For example, selected inputs of 1500 W and 2500 W give 4
        // kW.
        activeStepsKw = selected.Sum(input => input.CalculatedActivePowerW) / 1000d;
        UpdateMaxSetpointNote();
    }

    private void UpdateMaxSetpointNote()
    {
        // With no active step power there is nothing to compare against, so the note is cleared.
        if (activeStepsKw <= 0d)
        {
            MaxSetpointNote = string.Empty;
            MaxSetpointTone = Tone.Success;
            return;
        }
        var ceiling = Fmt.Number(activeStepsKw, "0.##");
        // Уставка меньше мощности всех ступеней: все ступени группы уставкой не включить.
        if (Fmt.TryParseNumber(MaxSetpointKw, out var setpoint) && setpoint < activeStepsKw - 1e-6)
        {
            // For example, with steps totalling 4 kW and a setpoint of "3.5", this warning shows.
            // The 1e-6 margin stops a setpoint of exactly 4 from warning on rounding. Text that
            // does not parse gets the success note.
            MaxSetpointNote = "Меньше мощности всех ступеней (" + ceiling +
                              " кВт с коэффициентами): все ступени уставкой не включить.";
            MaxSetpointTone = Tone.Warning;
        }
        else
        {
            MaxSetpointNote = "Все активные ступени с коэффициентами — " + ceiling + " кВт.";
            MaxSetpointTone = Tone.Success;
        }
    }

    public GroupDefinition ToDefinition(List<string> errors)
    {
        // Taken once so that the saved Meters list and the reference check use the same selection.
        var meters = SelectedMeters;
        // The reference is saved only if its meter is still selected. A null policy or mode falls
        // back to the Nearest key or "none".
        var definition = new GroupDefinition
        {
            Id = Id,
            Name = Name.Trim(),
            Policy = Policy?.Key ?? SelectionPolicies.ToKey(SelectionPolicy.Nearest),
            Inputs = [.. Inputs.Where(input => input.IsSelected)
                               .Select(input => new InputRef { Device = input.Device, Input = input.Input })],
            Measurement = new GroupMeasurementDefinition
            {
                Mode = MeasurementMode?.Key ?? "none",
                Meters = [.. meters.Select(meter => new MeterRef { Device = meter.Device, Meter = meter.Meter })],
                Reference = Reference is { IsSelected: true }
                    ? new MeterRef { Device = Reference.Device, Meter = Reference.Meter }
                    : null
            }
        };
        // Error messages name the group by Id when the name is blank.
        var caption = string.IsNullOrWhiteSpace(Name) ? Id : Name;

        // Разбирает поле, актуальное для выбранных видов реактива; иначе null.
        double? Parse(bool relevant, string text, string what)
        {
            // Fields for reactive kinds the selected inputs lack are saved as null and never
            // reported, even when their stale text would not parse.
            if (!relevant) return null;
            if (Fmt.TryParseNumber(text, out var value)) return value;
            errors.Add($"Группа «{caption}»: {what} — число.");
            return null;
        }

        // A failed parse only adds an error. The definition is still built, so callers must check
        // errors before using it.
        if (!Fmt.TryParseNumber(MaxSetpointKw, out var maxSetpoint))
            errors.Add($"Группа «{caption}»: максимальная уставка P — число, кВт.");
        if (!Fmt.TryParseNumber(StepKw, out var step))
            errors.Add($"Группа «{caption}»: шаг — число, кВт.");
        var maxInductive = Parse(HasInductive, MaxInductiveKvar, "максимальная уставка Q, квар(L),");
        var maxCapacitive = Parse(HasCapacitive, MaxCapacitiveKvar, "максимальная уставка Q, квар(C),");
        var maxKva = Parse(HasReactive, MaxSetpointKva, "максимальная уставка S, кВА,");
        var stepKvar = Parse(HasReactive, StepKvar, "шаг Q, квар,");
        // Settings are assigned after the object initializer because the parse results depend on
        // local helpers and may add errors.
        definition.Settings = new GroupSettings
        {
            MaxSetpointKw = maxSetpoint,
            MaxInductiveKvar = maxInductive,
            MaxCapacitiveKvar = maxCapacitive,
            MaxSetpointKva = maxKva,
            StepKw = step,
            StepKvar = stepKvar,
            QuickSetpointsKw = legacyQuickSetpoints,
            CompensateLostSteps = CompensateLostSteps
        };
        // Returned even when errors were added during parsing.
        return definition;
    }
    /// <summary>
    /// Each ObservableProperty field generates a public property and an On…Changed hook. The hooks
    /// below forward edits to changed.
    /// </summary>
    [ObservableProperty]
    private string name;

    [ObservableProperty]
    private Option policy;

    [ObservableProperty]
    private Option measurementMode;

    [ObservableProperty]
    private MeterOption? reference;

    [ObservableProperty]
    private string maxSetpointKw;

    [ObservableProperty]
    private string maxInductiveKvar;

    [ObservableProperty]
    private string maxCapacitiveKvar;

    [ObservableProperty]
    private string maxSetpointKva;

    [ObservableProperty]
    private string stepKw;

    [ObservableProperty]
    private string stepKvar;

    /// <remarks>Суммарная активная мощность выбранных входов, кВт.</remarks>
    private double activeStepsKw;

    /// <summary>
    /// The reactive flags are set only by UpdateKinds, never by the user.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasReactive))]
    private bool hasInductive;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasReactive))]
    private bool hasCapacitive;

    /// <remarks>Компенсировать потерянные ступени.</remarks>
    [ObservableProperty]
    private bool compensateLostSteps;

    /// <summary>
    /// The note and tone are derived by UpdateMaxSetpointNote and are shown next to the maximum
    /// setpoint field.
    /// </summary>
    [ObservableProperty]
    private string maxSetpointNote = string.Empty;

    [ObservableProperty]
    private Tone maxSetpointTone = Tone.Success;

    /// <remarks>Модель — источник входов и счётчиков.</remarks>
    private readonly SystemModel model;

    /// <summary>Устаревшие быстрые уставки — сохраняются без изменений.</summary>
    private readonly List<double>? legacyQuickSetpoints;

    partial void OnNameChanged(string value) => changed();

    partial void OnPolicyChanged(Option value) => changed();

    partial void OnMeasurementModeChanged(Option value) => changed();

    partial void OnReferenceChanged(MeterOption? value) => changed();

    /// <summary>
    /// The warning depends on the setpoint text, so it is re-evaluated on every keystroke before
    /// the owner is notified.
    /// </summary>
    partial void OnMaxSetpointKwChanged(string value)
    {
        UpdateMaxSetpointNote();
        changed();
    }

    partial void OnMaxInductiveKvarChanged(string value) => changed();

    partial void OnMaxCapacitiveKvarChanged(string value) => changed();

    partial void OnMaxSetpointKvaChanged(string value) => changed();

    partial void OnStepKwChanged(string value) => changed();

    partial void OnStepKvarChanged(string value) => changed();

    partial void OnCompensateLostStepsChanged(bool value) => changed();
}
