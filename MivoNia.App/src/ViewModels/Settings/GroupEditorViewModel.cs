/*
 * Edits the group profiles stored in the runtime's group service. A profile's groups are copied
 * into editable row view models, and every user edit marks the editor dirty and re-runs
 * validation. Save, activate and delete go back through runtime.Groups and then reload the list.
 * LoadProfiles rebuilds the profile list and passes the chosen profile to StartEditing, which
 * refills Groups; both raise the loading flag so change hooks and MarkChanged ignore these
 * programmatic updates. IsDirty blocks switching, creating, duplicating and activating while edits
 * are unsaved, and together with Errors it drives CanSave.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MivoNia.App.Services;
using MivoNia.App.ViewModels.Common;
using MivoNia.Core;
using MivoNia.Core.Configuration;
using MivoNia.Core.Model;
using MivoNia.Core.Site;
using MivoNia.Presentation;
using MivoNia.Runtime;

namespace MivoNia.App.ViewModels.Settings;

public sealed partial class GroupEditorViewModel : ObservableObject
{
    private readonly MivoNiaRuntime runtime;
    private readonly DialogService dialogs;
    /// <summary>
    /// Id of the profile whose groups are currently in Groups, null until one is loaded; it is
    /// compared against the selection so reselecting it does nothing, and BuildProfile uses it as
    /// the built profile's Id.
    /// </summary>
    private string? editingProfileId;
    /// <summary>
    /// Raised while the code itself fills collections or sets selection, so
    /// OnSelectedProfileChanged and MarkChanged skip those updates instead of treating them as user
    /// edits or re-entering Edit.
    /// </summary>
    private bool loading;

    public ObservableCollection<ProfileItem> Profiles { get; } = [];
    public ObservableCollection<EditGroupViewModel> Groups { get; } = [];
    public StatusMessage Message { get; } = new();

    [ObservableProperty]
    private ProfileItem? selectedProfile;

    [ObservableProperty]
    private EditGroupViewModel? selectedGroup;

    [ObservableProperty]
    private string profileName = string.Empty;

    [ObservableProperty]
    private bool isDirty;

    [ObservableProperty]
    private string errors = string.Empty;

    [ObservableProperty]
    private bool isActiveProfile;

    public GroupEditorViewModel(MivoNiaRuntime runtime, DialogService dialogs)
    {
        this.runtime = runtime;
        this.dialogs = dialogs;
        // If the active id matches no profile, LoadProfiles falls back to the first one.
        LoadProfiles(runtime.Groups.ActiveProfileId);
    }

    public bool HasErrors => Errors.Length > 0;
    /// <summary>
    /// CanSave is computed and not generated, so OnIsDirtyChanged and OnErrorsChanged raise its
    /// change notification by hand.
    /// </summary>
    public bool CanSave => IsDirty && !HasErrors;

    public void FocusGroup(string groupId)
    {
        // Only follows a change of active profile when nothing is pending; with unsaved edits the
        // group is looked up in the profile already open.
        if (!IsDirty && editingProfileId != runtime.Groups.ActiveProfileId)
        {
            LoadProfiles(runtime.Groups.ActiveProfileId);
        }

        // An unknown id leaves the current selection as it was.
        SelectedGroup = Groups.FirstOrDefault(group =>
            group.Id.Equals(groupId, StringComparison.OrdinalIgnoreCase)) ?? SelectedGroup;
    }

    public void Tick()
    {
        Message.Expire();
    }

    partial void OnSelectedProfileChanged(ProfileItem? value)
    {
        // This returns early while LoadProfiles or StartEditing set SelectedProfile, and also when
        // the selection still points at the profile being edited.
        if (loading || value == null || value.Id == editingProfileId)
        {
            return;
        }

        if (IsDirty)
        {
            Message.Show("Сначала сохраните или отмените изменения текущего профиля.", MivoNia.Core.Tone.Warning);
            // Snaps the list back to the edited profile; loading keeps this assignment from
            // re-entering the handler.
            loading = true;
            SelectedProfile = Profiles.FirstOrDefault(profile => profile.Id == editingProfileId);
            loading = false;
            return;
        }

        Edit(value.Id);
    }

    partial void OnProfileNameChanged(string value)
    {
        // StartEditing sets ProfileName under loading, so only user typing marks the profile
        // dirty.
        MarkChanged();
    }

    partial void OnIsDirtyChanged(bool value)
    {
        OnPropertyChanged(nameof(CanSave));
    }

    partial void OnErrorsChanged(string value)
    {
        OnPropertyChanged(nameof(HasErrors));
        OnPropertyChanged(nameof(CanSave));
    }

    [RelayCommand]
    private void AddGroup()
    {
        var model = runtime.Model;
        // Id and name are made unique only against the groups of this profile.
        var id = GroupRules.UniqueId("group", Groups.Select(group => group.Id));
        var name = GroupRules.UniqueName("Новая группа", Groups.Select(group => group.Name));
        var definition = new GroupDefinition { Id = id, Name = name };
        definition.Settings = GroupRules.DefaultSettings(model, definition);
        // MarkChanged is passed as a callback so edits inside the row mark the profile dirty and
        // re-validate it.
        var group = new EditGroupViewModel(definition, model, MarkChanged);
        Groups.Add(group);
        SelectedGroup = group;
        MarkChanged();
    }

    [RelayCommand]
    private void RemoveGroup()
    {
        if (SelectedGroup == null)
        {
            return;
        }

        var index = Groups.IndexOf(SelectedGroup);
        Groups.Remove(SelectedGroup);
        // Selects the item that slid into the removed slot, or the new last one: removing index 0
        // of three selects the former second, and removing index 2 of three selects index 1.
        SelectedGroup = Groups.Count == 0 ? null : Groups[Math.Min(index, Groups.Count - 1)];
        MarkChanged();
    }

    [RelayCommand]
    private void FillDefaults()
    {
        if (SelectedGroup == null)
        {
            return;
        }

        var problems = new List<string>();
        // Problems are discarded; the definition only feeds DefaultSettings, even when the row
        // holds invalid text.
        var definition = SelectedGroup.ToDefinition(problems);
        var defaults = GroupRules.DefaultSettings(runtime.Model, definition);
        SelectedGroup.MaxSetpointKw = Fmt.Number(defaults.MaxSetpointKw);
        // Optional limits that have no default are cleared to empty text.
        SelectedGroup.MaxInductiveKvar = defaults.MaxInductiveKvar is { } inductive
            ? Fmt.Number(inductive)
            : string.Empty;
        SelectedGroup.MaxCapacitiveKvar = defaults.MaxCapacitiveKvar is { } capacitive
            ? Fmt.Number(capacitive)
            : string.Empty;
        SelectedGroup.MaxSetpointKva = defaults.MaxSetpointKva is { } apparent
            ? Fmt.Number(apparent)
            : string.Empty;
        SelectedGroup.StepKw = Fmt.Number(defaults.StepKw);
        SelectedGroup.StepKvar = defaults.StepKvar is { } stepKvar ? Fmt.Number(stepKvar) : string.Empty;
    }

    [RelayCommand]
    private void NewProfile()
    {
        if (!ConfirmNoPendingChanges())
        {
            return;
        }

        var document = runtime.Groups.Document;
        var profile = GroupRules.CreateDefaultProfile(runtime.Model);
        // Uniqueness is checked against the saved document, not the Profiles list.
        profile.Id = GroupRules.UniqueId("profile", document.Profiles.Select(item => item.Id));
        profile.Name = GroupRules.UniqueName("Новый профиль", document.Profiles.Select(item => item.Name));
        StartEditing(profile, isNew: true);
    }

    [RelayCommand]
    private void DuplicateProfile()
    {
        if (!ConfirmNoPendingChanges() || editingProfileId == null)
        {
            return;
        }

        var document = runtime.Groups.Document;
        var source = document.FindProfile(editingProfileId);
        if (source == null)
        {
            return;
        }

        // The JSON round trip builds new objects, so editing the copy leaves the stored source
        // profile unchanged.
        var json = JsonSerializer.Serialize(source, ConfigJson.WriteOptions);
        var copy = JsonSerializer.Deserialize<GroupProfile>(json, ConfigJson.ReadOptions)!;
        // For a source id "main" the base id is "main-copy", which UniqueId then makes unique
        // among saved ids.
        copy.Id = GroupRules.UniqueId($"{source.Id}-copy", document.Profiles.Select(item => item.Id));
        copy.Name = GroupRules.UniqueName($"{source.Name} (копия)", document.Profiles.Select(item => item.Name));
        StartEditing(copy, isNew: true);
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        // Any problem from the row fields or from service validation blocks saving and is shown in
        // Errors.
        var profile = BuildProfile(out var problems);
        if (problems.Count > 0)
        {
            Errors = string.Join(Environment.NewLine, problems);
            return;
        }

        // Used only to choose the message: "settings applied" is reported when the active profile
        // is saved without a rebuild.
        var active = profile.Id.Equals(runtime.Groups.ActiveProfileId, StringComparison.OrdinalIgnoreCase);
        // Confirmation is asked only when the service reports that this save would rebuild the
        // groups.
        var rebuilds = runtime.Groups.RebuildsGroups(profile);
        if (rebuilds && !await ConfirmRebuildAsync(
                "Сохранить активный профиль",
                "Изменился состав групп — группы будут пересозданы.",
                "Сохранить"))
        {
            return;
        }

        try
        {
            // If SaveProfile throws, the message goes to Errors and IsDirty stays true, so the
            // user can correct it and save again.
            runtime.Groups.SaveProfile(profile);
            IsDirty = false;
            // Reloading refreshes the active and validation flags and replaces the temporary list
            // item of a new profile.
            LoadProfiles(profile.Id);
            Message.Show(
                active && !rebuilds
                    ? $"Профиль «{profile.Name}» сохранён, настройки групп применены."
                    : $"Профиль «{profile.Name}» сохранён.",
                MivoNia.Core.Tone.Success);
        }
        catch (Exception exception)
        {
            Errors = exception.Message;
        }
    }

    private async Task<bool> ConfirmRebuildAsync(string caption, string what, string confirm)
    {
        // When any lines are under load, a danger dialog lists them; otherwise a plain
        // confirmation is shown.
        var lines = UnderLoad.LoadLines(runtime);
        if (lines.Length > 0)
        {
            return await dialogs.ConfirmAsync(
                $"{caption}: модули под нагрузкой",
                $"{what} Последняя уставка групп забудется.\n\n" +
                $"Под нагрузкой: {string.Join("; ", lines)}. Нагрузка останется включённой как есть, под управлением ПЛК.",
                $"{confirm} под нагрузкой", danger: true);
        }

        return await dialogs.ConfirmAsync(
            $"{caption}?",
            $"{what} Последняя уставка групп забудется, текущие состояния ступеней не изменятся.",
            confirm);
    }

    [RelayCommand]
    private void Revert()
    {
        IsDirty = false;
        // Reverting an unsaved new profile drops it, because it is missing from the document and
        // LoadProfiles falls back to the first saved profile.
        LoadProfiles(editingProfileId ?? runtime.Groups.ActiveProfileId);
    }

    [RelayCommand]
    private async Task ActivateAsync()
    {
        if (editingProfileId == null)
        {
            return;
        }

        // Activation works on the saved version, so pending edits must be saved first.
        if (IsDirty)
        {
            Message.Show("Сначала сохраните изменения профиля.", MivoNia.Core.Tone.Warning);
            return;
        }

        // Unlike saving, activation always asks for confirmation.
        if (!await ConfirmRebuildAsync(
                "Активировать профиль",
                "Группы будут пересозданы по выбранному профилю.",
                "Активировать"))
        {
            return;
        }

        try
        {
            runtime.Groups.ActivateProfile(editingProfileId);
            LoadProfiles(editingProfileId);
            Message.Show("Профиль активирован.", MivoNia.Core.Tone.Success);
        }
        catch (Exception exception)
        {
            Message.Show(exception.Message, MivoNia.Core.Tone.Danger, 15);
        }
    }

    [RelayCommand]
    private async Task DeleteAsync()
    {
        if (editingProfileId == null)
        {
            return;
        }

        if (!await dialogs.ConfirmAsync(
                "Удалить профиль?", $"Профиль «{ProfileName}» будет удалён без возможности восстановления.", "Удалить",
                danger: true))
        {
            return;
        }

        try
        {
            runtime.Groups.DeleteProfile(editingProfileId);
            IsDirty = false;
            // If the active id is no longer found, LoadProfiles selects the first remaining
            // profile.
            LoadProfiles(runtime.Groups.ActiveProfileId);
            Message.Show("Профиль удалён.", MivoNia.Core.Tone.Success);
        }
        catch (Exception exception)
        {
            Message.Show(exception.Message, MivoNia.Core.Tone.Danger, 15);
        }
    }

    private bool ConfirmNoPendingChanges()
    {
        if (!IsDirty)
        {
            return true;
        }

        Message.Show("Сначала сохраните или отмените изменения текущего профиля.", MivoNia.Core.Tone.Warning);
        return false;
    }

    private void LoadProfiles(string selectId)
    {
        loading = true;
        try
        {
            var document = runtime.Groups.Document;
            // Each item carries the active flag and the service's validation results for that
            // saved profile.
            Profiles.Clear();
            foreach (var profile in document.Profiles)
            {
                Profiles.Add(new ProfileItem(
                    profile.Id,
                    profile.Name,
                    profile.Id.Equals(runtime.Groups.ActiveProfileId, StringComparison.OrdinalIgnoreCase),
                    runtime.Groups.Validate(profile)));
            }

            var selected = Profiles.FirstOrDefault(profile =>
                profile.Id.Equals(selectId, StringComparison.OrdinalIgnoreCase)) ?? Profiles.FirstOrDefault();
            SelectedProfile = selected;
            if (selected != null)
            {
                Edit(selected.Id);
            }
        }
        finally
        {
            loading = false;
        }
    }

    private void Edit(string profileId)
    {
        var profile = runtime.Groups.Document.FindProfile(profileId);
        if (profile == null)
        {
            return;
        }

        StartEditing(profile, isNew: false);
    }

    private void StartEditing(GroupProfile profile, bool isNew)
    {
        // Keeps the same group selected across profiles when the new profile has a group with
        // exactly this id.
        var previousGroup = SelectedGroup?.Id;
        loading = true;
        try
        {
            editingProfileId = profile.Id;
            ProfileName = profile.Name;
            Groups.Clear();
            foreach (var group in profile.Groups)
            {
                Groups.Add(new EditGroupViewModel(group, runtime.Model, MarkChanged));
            }

            SelectedGroup = Groups.FirstOrDefault(group => group.Id == previousGroup) ?? Groups.FirstOrDefault();
            IsActiveProfile = profile.Id.Equals(runtime.Groups.ActiveProfileId, StringComparison.OrdinalIgnoreCase);
            if (isNew)
            {
                // A new or duplicated profile appears as a temporary inactive item with no
                // validation problems until it is saved.
                Profiles.Add(new ProfileItem(profile.Id, profile.Name, false, Array.Empty<string>()));
                SelectedProfile = Profiles[^1];
            }
        }
        finally
        {
            loading = false;
        }

        // Set after loading is cleared: new and duplicated profiles start dirty so they can be
        // saved, and loaded ones start clean.
        IsDirty = isNew;
        // Taken marks and errors are recomputed for the newly loaded rows.
        UpdateTaken();
        Validate();
    }

    private void MarkChanged()
    {
        if (loading)
        {
            return;
        }

        IsDirty = true;
        UpdateTaken();
        Validate();
    }

    // Отметки «занят в другой группе» пересчитываются при каждом изменении
    // состава: одна и та же ступень не может входить в две группы.
    private void UpdateTaken()
    {
        // Each input is checked against every other group, so the work grows with groups times
        // inputs; if group "A" has an input selected with the same device and input number, the
        // matching row in another group gets TakenBy naming "A", even when that row is unselected.
        foreach (var group in Groups)
        {
            foreach (var input in group.Inputs)
            {
                var other = Groups.FirstOrDefault(other => other != group &&
                    other.Inputs.Any(item => item.IsSelected &&
                        item.Device == input.Device && item.Input == input.Input));
                input.TakenBy = other == null ? string.Empty : $"в группе «{other.Name}»";
            }
        }
    }

    private void Validate()
    {
        // Shares BuildProfile with SaveAsync, so the errors shown match what would block saving.
        BuildProfile(out var problems);
        Errors = string.Join(Environment.NewLine, problems);
    }

    private GroupProfile BuildProfile(out List<string> problems)
    {
        problems = [];
        var profile = new GroupProfile
        {
            Id = editingProfileId ?? "profile",
            Name = ProfileName.Trim()
        };
        foreach (var group in Groups)
        {
            // Each row appends its own field problems before the service-level checks are added.
            profile.Groups.Add(group.ToDefinition(problems));
        }

        problems.AddRange(runtime.Groups.Validate(profile));
        return profile;
    }
}
