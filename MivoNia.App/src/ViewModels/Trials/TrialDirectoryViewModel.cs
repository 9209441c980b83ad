/*
 * Edits a test-lab directory made of unit passports, measuring equipment, customers, places,
 * people and named power-correction tables. Reload copies service.Directory into observable
 * collections, and each unit option's Id is its index into the private units list. Edits stay in
 * memory until SaveAll checks correction tables and equipment, builds a fresh document and passes
 * it to service.SaveDirectory. On success it reloads, restores the unit selection and raises
 * Changed. Unit add and delete change units first and undo that change when SaveAll fails.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MivoNia.Core.Trials;
using MivoNia.Runtime.Trials;
using MivoNia.App.ViewModels.Common;

namespace MivoNia.App.ViewModels.Trials;

/// <summary>Редактор всего справочника испытательной лаборатории.</summary>
public sealed partial class TrialDirectoryViewModel : ObservableObject
{
    /// <summary>
    /// Source of the service and of the confirmation dialog used when deleting a unit.
    /// </summary>
    private readonly TrialHub hub;
    private readonly TrialService service;
    /// <summary>
    /// Passports in directory order. Reload rebuilds Units from this list so that option Id "2"
    /// always means units[2].
    /// </summary>
    private List<GensetPassport> units = [];

    public ObservableCollection<TrialOption> Units { get; } = [];

    public ObservableCollection<EquipmentRow> Equipment { get; } = [];

    public ObservableCollection<TextItem> Customers { get; } = [];

    public ObservableCollection<TextItem> Places { get; } = [];

    public ObservableCollection<PersonItem> People { get; } = [];

    public ObservableCollection<CorrectionItem> Corrections { get; } = [];

    public StatusMessage Message { get; } = new();

    public TrialDirectoryViewModel(TrialHub hub)
    {
        this.hub = hub;
        service = hub.Service;
        // The editor exists before Reload runs, because Reload selects the first unit and that
        // selection loads its passport into Passport.
        Passport = new PassportEditorViewModel(service.Programs.AllNormSets());
        Reload();
    }

    /// <summary>Полная форма паспорта. Это не фрагмент: всегда меняется сразу вся установка.</summary>
    public PassportEditorViewModel Passport { get; }

    public IReadOnlyList<TrialOption> EquipmentKinds => EquipmentRow.Kinds;

    [ObservableProperty]
    private int selectedTab;

    [ObservableProperty]
    private TrialOption? selectedUnit;

    [ObservableProperty]
    private EquipmentRow? selectedEquipment;

    [ObservableProperty]
    private TextItem? selectedCustomer;

    [ObservableProperty]
    private TextItem? selectedPlace;

    [ObservableProperty]
    private PersonItem? selectedPerson;

    [ObservableProperty]
    private CorrectionItem? selectedCorrection;

    /// <summary>
    /// Computed from SelectedUnit, so OnSelectedUnitChanged raises its change notification by hand.
    /// </summary>
    public bool HasUnit => SelectedUnit is not null;

    public event Action? Changed;

    partial void OnSelectedUnitChanged(TrialOption? value)
    {
        OnPropertyChanged(nameof(HasUnit));
        // Returns early for null, for the NewUnit placeholder (its Id does not parse as an int)
        // and for an index past the end of units, so Passport keeps whatever it already holds.
        if (value is null || !int.TryParse(value.Id, out int index) || index >= units.Count) return;
        Passport.Load(units[index]);
    }

    /// <summary>
    /// Placeholder Id for a unit not yet in units. It cannot clash with index Ids, which are digits
    /// only.
    /// </summary>
    private const string NewUnit = "new";

    [RelayCommand] private void AddUnit()
    {
        // Reuses an existing placeholder, so pressing AddUnit repeatedly leaves at most one in
        // Units.
        TrialOption item = Units.FirstOrDefault(item => item.Id == NewUnit)
            ?? new(NewUnit, "— новая установка —");
        if (!Units.Contains(item)) Units.Add(item);
        SelectedUnit = item;
        // Selecting the placeholder loads nothing (see OnSelectedUnitChanged), so the form is
        // cleared here instead.
        Passport.LoadNew();
    }

    public void Reload()
    {
        TrialDirectoryDocument document = service.Directory;
        units = document.Units;
        Units.Clear();
        // For example, the unit at index 0 named "A" with serial "17" becomes option ("0", "A №
        // 17"). A blank serial gives just "A".
        for (int i = 0; i < units.Count; i++)
            Units.Add(new(i.ToString(System.Globalization.CultureInfo.InvariantCulture),
                string.IsNullOrWhiteSpace(units[i].SerialNumber)
                    ? units[i].Name
                    : units[i].Name + " № " + units[i].SerialNumber));
        // Clear also drops any placeholder. With no units the selection becomes null and HasUnit
        // turns false.
        SelectedUnit = Units.FirstOrDefault();

        Equipment.Clear();
        foreach (TrialEquipment item in document.Equipment) Equipment.Add(EquipmentRow.From(item));
        Fill(Customers, document.Customers);
        Fill(Places, document.Places);
        People.Clear();
        foreach (TrialPerson item in document.People)
            People.Add(new() { Name = item.Name, Position = item.Position ?? string.Empty });
        Corrections.Clear();
        foreach (NamedPowerCorrection item in document.CorrectionTables)
        {
            CorrectionItem row = new() { Name = item.Name };
            // Every stored table is opened in the editor with DriveKind.Diesel.
            row.Editor.Load(item.Spec, DriveKind.Diesel);
            Corrections.Add(row);
        }
        SelectedCorrection = Corrections.FirstOrDefault();
    }

    [RelayCommand]
    private void SaveUnit()
    {
        if (SelectedUnit is null) return;
        bool isNew = SelectedUnit.Id == NewUnit;
        // A non-placeholder selection must parse to a valid index into units.
        if (!isNew && !(int.TryParse(SelectedUnit.Id, out int index) && index < units.Count)) return;
        GensetPassport passport = Passport.ToPassport(out List<string> errors);
        if (errors.Count > 0)
        {
            // Only the first eight errors are shown.
            Message.Show(string.Join(Environment.NewLine, errors.Take(8)), Core.Tone.Danger, 20);
            return;
        }
        if (isNew)
        {
            // On success, SaveAll's reload puts the new unit last and cannot find the "new" Id, so
            // the selection is set to the last option here. On failure the appended passport is
            // removed and the placeholder stays selected.
            units.Add(passport);
            if (SaveAll("Установка добавлена в справочник."))
                SelectedUnit = Units.LastOrDefault();
            else units.RemoveAt(units.Count - 1);
            return;
        }
        units[int.Parse(SelectedUnit.Id!, System.Globalization.CultureInfo.InvariantCulture)] = passport;
        SaveAll("Паспорт установки сохранён.");
    }

    [RelayCommand]
    private async Task DeleteUnitAsync()
    {
        // The placeholder is not in units, so it is dropped without confirmation or a save.
        if (SelectedUnit?.Id == NewUnit) { Units.Remove(SelectedUnit); SelectedUnit = Units.FirstOrDefault(); return; }
        if (SelectedUnit is null || !int.TryParse(SelectedUnit.Id, out int index) || index >= units.Count) return;
        bool ok = await hub.Dialogs.ConfirmAsync("Удалить установку", $"Удалить «{SelectedUnit.Title}» из справочника? Прошлые испытания не изменятся.", "Удалить", true, "Отмена");
        if (!ok) return;
        GensetPassport removed = units[index];
        units.RemoveAt(index);
        // Reinserting at the same index keeps the Ids that Reload hands out in line with units.
        if (!SaveAll("Установка удалена из справочника.")) units.Insert(index, removed);
    }

    /// <summary>
    /// These add and remove commands only change the in-memory collections. Nothing is written
    /// until Save or a unit save calls SaveAll.
    /// </summary>
    [RelayCommand] private void AddEquipment() { EquipmentRow row = new(); Equipment.Add(row); SelectedEquipment = row; }
    [RelayCommand] private void RemoveEquipment() { if (SelectedEquipment is not null) Equipment.Remove(SelectedEquipment); }
    [RelayCommand] private void AddCustomer() => Customers.Add(SelectedCustomer = new() { Text = "Новый заказчик" });
    [RelayCommand] private void RemoveCustomer() { if (SelectedCustomer is not null) Customers.Remove(SelectedCustomer); }
    [RelayCommand] private void AddPlace() => Places.Add(SelectedPlace = new() { Text = "Новое место" });
    [RelayCommand] private void RemovePlace() { if (SelectedPlace is not null) Places.Remove(SelectedPlace); }
    [RelayCommand] private void AddPerson() => People.Add(SelectedPerson = new() { Name = "Фамилия И. О." });
    [RelayCommand] private void RemovePerson() { if (SelectedPerson is not null) People.Remove(SelectedPerson); }
    [RelayCommand] private void AddCorrection()
    {
        CorrectionItem row = new() { Name = "Таблица изготовителя" };
        row.Editor.Load(new() { Method = PowerCorrectionMethod.ManufacturerTable }, DriveKind.Diesel);
        Corrections.Add(row);
        SelectedCorrection = row;
    }
    [RelayCommand] private void RemoveCorrection() { if (SelectedCorrection is not null) Corrections.Remove(SelectedCorrection); }

    /// <summary>Проверяет все вкладки целиком, не оставляя справочник в половинчатом состоянии.</summary>
    [RelayCommand]
    private void Save()
    {
        // Writes every tab together, including list edits made outside the passport form.
        SaveAll("Справочники сохранены.");
    }

    [RelayCommand]
    private void Revert()
    {
        // Discards edits by rebuilding everything from service.Directory.
        Reload();
        Message.Show("Изменения отменены.", Core.Tone.Warning, 10);
    }

    public void Tick() => Message.Expire();

    private bool SaveAll(string message)
    {
        // All checks run before anything is written. A single error blocks the whole save.
        List<string> errors = [];
        List<NamedPowerCorrection> corrections = [];
        foreach (CorrectionItem item in Corrections)
        {
            // ToSpec adds its own errors to the shared list. A table whose spec is null is left
            // out, and a blank name is also reported.
            PowerCorrectionSpec? spec = item.Editor.ToSpec(errors);
            if (string.IsNullOrWhiteSpace(item.Name)) errors.Add("Таблица поправок без названия.");
            if (spec is not null)
                corrections.Add(new() { Name = item.Name.Trim(), Spec = spec });
        }
        if (Equipment.Any(row => string.IsNullOrWhiteSpace(row.Name)))
            errors.Add("Средство измерений без наименования — заполните или удалите строку.");
        foreach (EquipmentRow row in Equipment.Where(row => row.HasDateError))
            errors.Add($"«{row.Name}»: дата «{row.ValidUntil}» — введите в виде дд.мм.гггг.");
        // Each equipment problem gets a trailing full stop.
        errors.AddRange(Equipment.SelectMany(row => row.ErrorProblems).Select(problem => problem + "."));
        if (errors.Count > 0) { Message.Show(string.Join(Environment.NewLine, errors.Take(8)), Core.Tone.Danger, 20); return false; }

        // Customers and places are kept as typed, blanks included. People with blank names are
        // dropped, and the rest have their names trimmed.
        TrialDirectoryDocument document = new()
        {
            Units = units,
            Equipment = [.. Equipment.Select(row => row.ToEquipment())],
            Customers = [.. Customers.Select(item => item.Text)],
            Places = [.. Places.Select(item => item.Text)],
            People = [.. People.Where(item => !string.IsNullOrWhiteSpace(item.Name))
                .Select(item => new TrialPerson { Name = item.Name.Trim(), Position = UnitInfoEditor.Trim(item.Position) })],
            CorrectionTables = corrections,
        };
        // Only IOException and UnauthorizedAccessException become a message. Any other exception
        // propagates to the caller.
        try { service.SaveDirectory(document); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Message.Show("Справочники не сохранены: " + ex.Message, Core.Tone.Danger, 20); return false;
        }
        // The Id is captured before Reload, because Reload resets the selection to the first unit.
        string? selected = SelectedUnit?.Id;
        Reload();
        // Falls back to the first unit when the saved Id no longer exists, for example after a
        // delete or for the "new" placeholder.
        SelectedUnit = Units.FirstOrDefault(option => option.Id == selected) ?? Units.FirstOrDefault();
        // Raised only after a successful write.
        Changed?.Invoke();
        Message.Show(message, Core.Tone.Success, 10);
        return true;
    }

    /// <summary>
    /// Replaces the target's contents with one TextItem per string, in order.
    /// </summary>
    static void Fill(ObservableCollection<TextItem> target, IEnumerable<string> values)
    {
        target.Clear();
        foreach (string value in values) target.Add(new() { Text = value });
    }
}
