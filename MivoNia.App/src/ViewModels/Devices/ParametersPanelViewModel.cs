/*
 * Builds a device's parameter panel from a ParameterController. Only plain parameters become rows,
 * grouped by their descriptive group, and ungrouped ones go into the "*" pseudo-group. The
 * collapsed groups for each device are read from UiSettingsStore at construction and saved again
 * whenever a group is expanded or collapsed. Refresh reloads rows only in open groups, or in every
 * group while comparing, and then recounts differences against a loaded set. Filtering goes
 * through each group's ApplyFilter, and export and comparison read and write CSV through
 * ParameterSetCsv.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MivoNia.App.Services;
using MivoNia.App.ViewModels.Common;
using MivoNia.Core;
using MivoNia.Core.Model;
using MivoNia.Runtime.Control;

namespace MivoNia.App.ViewModels.Devices;

/// <summary>Panel of a device's parameters, in collapsible groups, with filtering,
/// export and comparison with a saved set.</summary>
public sealed partial class ParametersPanelViewModel : ObservableObject
{
    /// <summary>Key of the pseudo-group for parameters that belong to no group.</summary>
    public const string OtherKey = "*";

    private readonly ParameterController controller;
    private readonly UiSettingsStore store;
    /// <summary>
    /// Saved values keyed by parameter address, with a caption for the status text; null when no
    /// comparison is active.
    /// </summary>
    private (IReadOnlyDictionary<int, string> Values, string Caption)? compared;

    [ObservableProperty] private bool nothingFound;
    [ObservableProperty] private bool isComparing;

    public ParametersPanelViewModel(
        ParameterController controller, UiSettingsStore store, DialogService? dialogs = null)
    {
        this.controller = controller;
        this.store = store;
        Dialogs = dialogs;
        // When the device has no entry, hidden stays null and becomes an empty set, so every group
        // starts expanded.
        store.Settings.CollapsedParameterGroups.TryGetValue(
            controller.Device.Device.Id, out var hidden);
        var closed = new HashSet<string>(hidden ?? [], StringComparer.Ordinal);
        // Groups with no plain parameters are dropped, and only plain parameters become rows.
        var groups = controller.Groups
            .Where(group => group.Parameters.Any(parameter => parameter.IsPlain))
            .Select(group => new ParameterGroupViewModel(
                this, group.Id, group.Name,
                group.Parameters.Where(parameter => parameter.IsPlain),
                !closed.Contains(group.Id)))
            .ToList();
        // The pseudo-group is appended last, only when non-empty, and its collapse state is stored
        // under OtherKey like any real group.
        var other = controller.Parameters
            .Where(parameter => parameter.Group is null && parameter.IsPlain)
            .ToArray();
        if (other.Length > 0)
        {
            groups.Add(new ParameterGroupViewModel(
                this, OtherKey, "Прочие параметры", other, !closed.Contains(OtherKey)));
        }
        Groups = groups;
        // The service lock gets every plain parameter, grouped or not.
        Service = new ServiceLockViewModel(
            controller, controller.Parameters.Where(parameter => parameter.IsPlain));
    }

    internal ParameterController Controller => controller;

    internal DialogService? Dialogs { get; }

    public IReadOnlyList<ParameterGroupViewModel> Groups { get; }

    public StatusMessage Message { get; } = new();

    public ServiceLockViewModel Service { get; }

    [ObservableProperty] private string blockText = string.Empty;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsFiltering))]
    private string filter = string.Empty;

    public bool HasBlock => BlockText.Length > 0;

    public bool IsFiltering => Filter.Trim().Length > 0;

    [ObservableProperty] private string compareText = string.Empty;
    [ObservableProperty] private Tone compareTone = Tone.Neutral;

    public void Refresh()
    {
        // A null WriteBlock becomes empty text, so HasBlock is false.
        BlockText = controller.WriteBlock ?? string.Empty;
        Service.Refresh();
        foreach (var group in Groups)
        {
            // Rows in collapsed groups are skipped unless comparing, because UpdateCompare then
            // counts over every row.
            if (group.IsOpen || IsComparing)
                foreach (var row in group.Rows)
                    row.Refresh();
        }
        if (compared.HasValue)
            UpdateCompare();
        Message.Expire();
    }

    [RelayCommand]
    private void Export()
    {
        if (Dialogs is null)
            return;
        var device = controller.Device.Device;
        var file = Dialogs.SaveFile(
            "CSV (*.csv)|*.csv", $"Параметры ПЛК №{device.Serial} {DateTime.Now:yyyy-MM-dd HH-mm}.csv",
            "Выгрузить параметры ПЛК");
        if (file is null)
            return;
        try
        {
            // Every row is refreshed, including rows in collapsed groups, so the file holds
            // current values for all of them.
            foreach (var row in Groups.SelectMany(group => group.Rows))
                row.Refresh();
            ParameterSetCsv.Write(
                file, device.DisplayName, DateTime.Now,
                Groups.SelectMany(group => group.Rows.Select(row => row.ToSetRow(group.Title))));
            Message.Show($"Выгружено: {file}", Tone.Success);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Only I/O and access errors are reported here; other exceptions propagate.
            Message.Show($"Не удалось выгрузить: {exception.Message}", Tone.Danger);
        }
    }

    [RelayCommand]
    private void Compare()
    {
        var file = Dialogs?.OpenFile(
            "CSV (*.csv)|*.csv", "Сравнить с сохранённым набором параметров");
        if (file is null)
            return;
        try
        {
            // compared is assigned only after Read returns, so a failed read leaves any earlier
            // comparison in place.
            compared = ParameterSetCsv.Read(file);
            IsComparing = true;
            Refresh();
        }
        catch (Exception exception) when (exception
            is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            Message.Show($"Набор не прочитан: {exception.Message}", Tone.Danger);
        }
    }

    [RelayCommand]
    private void ClearCompare()
    {
        compared = null;
        IsComparing = false;
        CompareText = string.Empty;
        // Null clears a row's saved value, unlike the empty string UpdateCompare gives to
        // addresses missing from the set.
        foreach (var row in Groups.SelectMany(group => group.Rows))
            row.SetSaved(null);
    }

    /// <summary>Compares with the parameter set of a saved report.</summary>
    internal void CompareWith(IReadOnlyDictionary<int, string> values, string caption)
    {
        compared = (values, caption);
        IsComparing = true;
        Refresh();
    }

    private void UpdateCompare()
    {
        // Deconstructs the nullable tuple and returns when no comparison is set.
        if (compared is not var (values, caption))
            return;
        var rows = Groups.SelectMany(group => group.Rows).ToArray();
        foreach (var row in rows)
            row.SetSaved(values.TryGetValue(row.Address, out var value) ? value : string.Empty);
        var differs = rows.Count(row => row.Differs);
        var missing = rows.Count(row => !values.ContainsKey(row.Address));
        // For example, 40 rows with 3 differing and 5 addresses absent give "отличаются 3 из 40, в
        // наборе нет 5."; the tone is Warning when anything differs, so missing addresses alone
        // still give Success.
        CompareText = $"Сравнение с набором «{caption}»: отличаются {differs} из {rows.Length}"
            + (missing > 0 ? $", в наборе нет {missing}" : string.Empty) + ".";
        CompareTone = differs > 0 ? Tone.Warning : Tone.Success;
    }

    internal void SaveExpanded()
    {
        var collapsed = Groups
            .Where(group => !group.IsExpanded)
            .Select(group => group.Key)
            .ToList();
        var map = store.Settings.CollapsedParameterGroups;
        // With nothing collapsed, the device's entry is removed rather than stored as an empty
        // list; the settings are saved on every call.
        if (collapsed.Count == 0)
            map.Remove(controller.Device.Device.Id);
        else
            map[controller.Device.Device.Id] = collapsed;
        store.Save();
    }

    partial void OnBlockTextChanged(string value) => OnPropertyChanged(nameof(HasBlock));

    partial void OnFilterChanged(string value)
    {
        var text = value.Trim();
        foreach (var group in Groups)
            group.ApplyFilter(text);
        // NothingFound needs a non-blank filter and no shown row in any group.
        NothingFound = text.Length > 0 && Groups.All(group => !group.HasShown);
        // Filtering makes every group open, so Refresh loads rows that were skipped while
        // collapsed.
        Refresh();
    }
}

/// <summary>One descriptive group of parameters, collapsible.</summary>
public sealed partial class ParameterGroupViewModel : ObservableObject
{
    private readonly ParametersPanelViewModel owner;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsOpen))]
    private bool isExpanded;

    [ObservableProperty] private bool hasShown = true;

    public ParameterGroupViewModel(
        ParametersPanelViewModel owner, string key, string title,
        IEnumerable<ParameterModel> parameters, bool expanded)
    {
        this.owner = owner;
        Key = key;
        Title = title;
        Rows = parameters
            .Select(parameter => new ParameterRowViewModel(
                owner.Controller, parameter, null, owner.Dialogs))
            .ToArray();
        // Setting the field rather than IsExpanded skips OnIsExpandedChanged, which would call
        // owner.SaveExpanded before the owner's Groups is assigned.
        isExpanded = expanded;
    }

    public string Key { get; }

    public string Title { get; }

    public IReadOnlyList<ParameterRowViewModel> Rows { get; }

    /// <summary>
    /// A non-blank filter opens every group, so matches inside collapsed groups become visible.
    /// </summary>
    public bool IsOpen => IsExpanded || owner.IsFiltering;

    internal void ApplyFilter(string text)
    {
        foreach (var row in Rows)
        {
            // A row matches by a case-insensitive substring of its name, or by its decimal address
            // exactly; filter "12" matches address 12 but not 120 by address.
            row.IsShown = text.Length == 0
                || row.Name.Contains(text, StringComparison.CurrentCultureIgnoreCase)
                || row.Address.ToString(CultureInfo.InvariantCulture) == text;
        }
        HasShown = Rows.Any(row => row.IsShown);
        // IsOpen depends on the owner's filter, which raises no change here, so ApplyFilter raises
        // it.
        OnPropertyChanged(nameof(IsOpen));
    }

    public string CountText
    {
        get
        {
            // For example, 5 rows with 2 writable give "5 параметров · 2 записываемых".
            var writable = Rows.Count(row => row.Writable);
            var all = $"{Rows.Count} {Noun(Rows.Count, "параметр", "параметра", "параметров")}";
            return writable switch
            {
                0 => all + " · только чтение",
                _ when writable == Rows.Count => all + " · все записываемые",
                _ => $"{all} · {writable} {Noun(writable, "записываемый", "записываемых", "записываемых")}",
            };
        }
    }

    /// <summary>
    /// Picks the Russian plural form: 1, 21 and 101 take one; 2–4 and 22–24 take few; 0, 5–20 and
    /// 25 take many, because 11 and 12–14 are excluded by the hundreds check.
    /// </summary>
    internal static string Noun(int count, string one, string few, string many) =>
        count % 10 == 1 && count % 100 != 11 ? one
            : count % 10 is >= 2 and <= 4 && count % 100 is < 12 or > 14 ? few
            : many;

    partial void OnIsExpandedChanged(bool value)
    {
        owner.SaveExpanded();
        // Opening a group reloads its rows, since Refresh skips them while the group is collapsed.
        if (value)
            foreach (var row in Rows)
                row.Refresh();
    }
}
