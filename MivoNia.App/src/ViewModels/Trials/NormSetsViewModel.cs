/*
 * Lists the norm sets from the shared programs document as library rows and keeps one editor view
 * model for the selected row. Its commands copy, create, delete and save sets. Each successful
 * write updates the document, persists it through SavePrograms, rebuilds the list with Reload,
 * raises Changed and shows a status message. Selecting a row rebuilds the editor from the stored
 * set, so Revert drops unsaved edits by rebuilding it. Tick lets the status message expire.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MivoNia.App.ViewModels.Common;
using MivoNia.Core;
using MivoNia.Core.Trials;
using MivoNia.Runtime.Trials;

namespace MivoNia.App.ViewModels.Trials;

/// <summary>
/// Tab "Наборы норм" в библиотеке испытательных программ: встроенные (только
/// просмотр — на них ссылаются шаблоны) и наборы пользователя (копию встроенного
/// редактируют, пользовательский сохраняют и удаляют). Список строк — один на
/// набор, полная логика в <see cref="NormSetEditorViewModel"/>.
/// </summary>
public sealed partial class NormSetsViewModel : ObservableObject
{
    private readonly TrialHub hub;
    private readonly TrialService service;

    public ObservableCollection<TrialLibraryItem> Items { get; } = [];

    [ObservableProperty] private TrialLibraryItem? selectedItem;

    [ObservableProperty] private NormSetEditorViewModel? editor;

    public StatusMessage Message { get; } = new();

    public NormSetsViewModel(TrialHub hub)
    {
        this.hub = hub;
        service = hub.Service;
        Reload();
    }

    public event Action? Changed;

    public void Reload(string? select = null)
    {
        // The wanted id is captured before the list is cleared. An explicit select wins over the
        // current row, which lets Save move the selection to a newly created id.
        string? selected = select ?? SelectedItem?.Id;
        Items.Clear();
        foreach (NormSet set in service.Programs.AllNormSets())
            Items.Add(new TrialLibraryItem(set.Id, set.Name, set.BuiltIn,
                string.Empty));
        // If the id no longer exists, for example after a delete, the first row is selected. On an
        // empty list the selection is null.
        SelectedItem = Items.FirstOrDefault(item => item.Id == selected)
                       ?? Items.FirstOrDefault();
    }

    [RelayCommand]
    private void Copy()
    {
        TrialProgramsDocument document = service.Programs;
        // Does nothing when no row is selected or its set is no longer in the document.
        if (SelectedItem is not { } item
            || document.FindNormSet(item.Id) is not { } source)
            return;
        // The copy gets a fresh id, so the built-in source stays unchanged for the templates that
        // reference it.
        NormSet custom = source.CopyAsCustom(document.NewId("my"),
            source.Name + " — свой");
        Save(document, custom, "Свой набор создан на основе выбранного — числа "
                               + "можно править.");
    }

    [RelayCommand]
    private void New()
    {
        TrialProgramsDocument document = service.Programs;
        var set = new NormSet { Id = document.NewId("my"), Name = "Новый набор норм",
                                Document = "по ТУ" };
        Save(document, set, "Набор создан — добавьте строки норм.");
    }

    [RelayCommand]
    private async Task DeleteAsync()
    {
        // Only user sets can be deleted. A built-in row or an empty selection returns before the
        // confirmation dialog appears.
        if (SelectedItem is not { BuiltIn: false } item)
            return;
        if (!await hub.Dialogs.ConfirmAsync(
                "Удалить набор норм",
                "Удалить свой набор «" + item.Title + "»? Прошлые испытания с "
                + "ним не изменятся (нормы хранятся в файле испытания).",
                "Удалить", danger: true))
            return;
        TrialProgramsDocument document = service.Programs;
        document.DeleteNormSet(item.Id);
        service.SavePrograms(document);
        Reload();
        Changed?.Invoke();
        Message.Show("Набор норм удалён.", Tone.Success);
    }

    [RelayCommand]
    private void SaveEditor()
    {
        NormSetEditorViewModel? current = Editor;
        // Read-only editors, which are used for built-in sets, are never saved.
        if (current is null || current.IsReadOnly)
            return;
        List<string> errors = [];
        // ToSet collects validation problems into errors. Any error blocks the save, and at most
        // eight are shown.
        NormSet set = current.ToSet(errors);
        if (errors.Count > 0)
        {
            Message.Show(string.Join(Environment.NewLine, errors.Take(8)),
                Tone.Danger, 20);
            return;
        }
        Save(service.Programs, set, "Набор норм сохранён.");
    }

    [RelayCommand]
    private void Revert() => OnSelectedItemChanged(SelectedItem);

    /// <summary>
    /// Shared by Copy, New and SaveEditor. An InvalidOperationException from saving or persisting
    /// is shown as a danger message and leaves the list and selection untouched. On success the
    /// list reloads with the saved set's id selected, so the editor is rebuilt from the stored
    /// version.
    /// </summary>
    private void Save(TrialProgramsDocument document, NormSet set, string message)
    {
        try
        {
            document.SaveNormSet(set);
            service.SavePrograms(document);
        }
        catch (InvalidOperationException exception)
        {
            Message.Show(exception.Message, Tone.Danger, 20);
            return;
        }
        Reload(set.Id);
        Changed?.Invoke();
        Message.Show(message, Tone.Success);
    }

    public void Tick() => Message.Expire();

    /// <summary>
    /// Editor becomes null when no row is selected or the row's set is missing from the document.
    /// </summary>
    partial void OnSelectedItemChanged(TrialLibraryItem? value) =>
        Editor = value is not null && service.Programs.FindNormSet(value.Id) is { } set
            ? new NormSetEditorViewModel(set)
            : null;
}
