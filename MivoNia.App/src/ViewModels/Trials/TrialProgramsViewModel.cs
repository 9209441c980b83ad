/*
 * Keeps a grouped list of the hub's trial programs and an editor for the selected one. Choosing an
 * item, or Revert, builds a fresh editor from the stored program. New, Copy and SaveEditor all go
 * through Save, which writes the program into the service's programs document, persists it,
 * reloads the list with that program selected, raises Changed and shows a status message. Delete
 * ignores built-in items, asks for confirmation, then persists and reloads. Tick lets the owner
 * expire the status message.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MivoNia.App.ViewModels.Common;
using MivoNia.Core;
using MivoNia.Core.Trials;
using MivoNia.Runtime.Trials;

namespace MivoNia.App.ViewModels.Trials;

/// <summary>Редактор библиотеки испытаний: стандартные программы плюс свои
/// пользовательские — создать, скопировать, удалить.</summary>
public sealed partial class TrialProgramsViewModel : ObservableObject
{
    private readonly TrialHub hub;
    private readonly TrialService service;

    public ObservableCollection<TrialLibraryItem> Items { get; } = [];

    public StatusMessage Message { get; } = new();

    [ObservableProperty]
    public partial TrialLibraryItem? SelectedItem { get; set; }

    [ObservableProperty]
    public partial ProgramEditorViewModel? Editor { get; set; }

    public TrialProgramsViewModel(TrialHub hub)
    {
        this.hub = hub;
        service = hub.Service;
        // Reload sets SelectedItem, which triggers OnSelectedItemChanged and reads service, so
        // service must be assigned before this call.
        Reload();

        // Группировка списка по виду объекта — декларативно, группы
        // подхватят новые и удалённые позиции сами.
        CollectionViewSource.GetDefaultView(Items).GroupDescriptions.Add(new PropertyGroupDescription(nameof(TrialLibraryItem.Group)));
    }

    public event Action? Changed;

    public void Reload(string? select = null)
    {
        // An explicit id wins over the current selection, e.g. Reload(program.Id) after a save
        // selects the program just written.
        string? selected = select ?? SelectedItem?.Id;
        Items.Clear();
        // Sorting by object kind keeps each group's items together, and OrderBy is stable, so
        // document order is kept within a kind.
        foreach (TrialProgram program in service.Programs.AllPrograms().OrderBy(program => program.ObjectKind))
        {
            Items.Add(new TrialLibraryItem(
                program.Id, program.Name, program.BuiltIn, TrialObjectKinds.Heading(program.ObjectKind)));
        }
        // Falls back to the first item when the wanted id is gone, or to null when the list is
        // empty; a new selection rebuilds Editor.
        SelectedItem = Items.FirstOrDefault(item => item.Id == selected) ?? Items.FirstOrDefault();
    }

    [RelayCommand]
    private void New()
    {
        TrialProgramsDocument document = service.Programs;
        var program = new TrialProgram
        {
            Id = document.NewId("my"),
            Name = "Новая программа",
            Steps = [new TrialStep { Caption = "Холостой ход", Level = 0, Hold = HoldMode.Time, Checks = StepChecks.Steady }],
        };
        Save(document, program, "Программа создана — задайте шаги и сохраните.");
    }

    [RelayCommand]
    private void Copy()
    {
        TrialProgramsDocument document = service.Programs;
        TrialProgram? source = SelectedItem is not null ? document.FindProgram(SelectedItem.Id) : null;
        if (source is null)
        {
            return;
        }
        TrialProgram copy = source.CopyAsCustom(document.NewId("my"), source.Name + " — своя");
        Save(document, copy, "Своя программа создана на основе выбранной — её можно править.");
    }

    [RelayCommand]
    private async Task DeleteAsync()
    {
        TrialLibraryItem? item = SelectedItem;
        // A missing selection or a built-in program makes the command a no-op.
        if (item is null || item.BuiltIn)
        {
            return;
        }
        if (!await hub.Dialogs.ConfirmAsync(
                "Удалить программу", $"Удалить свою программу «{item.Title}»? Прошлые испытания по ней не изменятся.", "Удалить", danger: true))
        {
            return;
        }
        TrialProgramsDocument document = service.Programs;
        document.DeleteProgram(item.Id);
        service.SavePrograms(document);
        Reload();
        Changed?.Invoke();
        Message.Show("Программа удалена.", Tone.Info);
    }

    [RelayCommand]
    private void SaveEditor()
    {
        ProgramEditorViewModel? editor = Editor;
        if (editor is null || editor.IsReadOnly)
        {
            return;
        }
        // Ошибки сборки программы из редактора и её проверки показываем пользователю,
        // а не отбрасываем молча.
        var problems = new List<string>();
        // ToProgram appends build errors to the list; validation through Problems runs only when
        // the build reported none.
        TrialProgram program = editor.ToProgram(problems);
        if (problems.Count == 0)
        {
            problems.AddRange(program.Problems());
        }
        if (problems.Count > 0)
        {
            // At most eight problems are shown, one per line, as a danger message.
            Message.Show(string.Join(Environment.NewLine, problems.Take(8)), Tone.Danger, 20);
            return;
        }
        Save(service.Programs, program, "Программа сохранена.");
    }

    [RelayCommand]
    private void Revert()
    {
        // Re-running the selection handler replaces the editor with one built from the stored
        // program, dropping unsaved edits.
        OnSelectedItemChanged(SelectedItem);
    }

    partial void OnSelectedItemChanged(TrialLibraryItem? value)
    {
        TrialProgramsDocument document = service.Programs;
        TrialProgram? program = value is not null ? document.FindProgram(value.Id) : null;
        // A selected id that is no longer in the document leaves no editor.
        Editor = program is not null ? new ProgramEditorViewModel(program, document.AllNormSets()) : null;
    }

    private void Save(TrialProgramsDocument document, TrialProgram program, string message)
    {
        // An InvalidOperationException from storing or persisting is shown to the user, and the
        // list, selection and Changed are left untouched.
        try
        {
            document.SaveProgram(program);
            service.SavePrograms(document);
        }
        catch (InvalidOperationException ex)
        {
            Message.Show(ex.Message, Tone.Danger, 20);
            return;
        }
        Reload(program.Id);
        Changed?.Invoke();
        Message.Show(message, Tone.Info);
    }

    /// <summary>
    /// Clears the status message once its display time is up.
    /// </summary>
    public void Tick() => Message.Expire();
}
