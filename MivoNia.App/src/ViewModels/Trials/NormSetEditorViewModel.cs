/*
 * Turns a NormSet into an editable form and back. The constructor copies the set's scalar values
 * into observable fields and wraps each row and envelope in its own editor. The add and remove
 * commands change those collections around the current selection. ToSet builds a new NormSet and
 * appends each validation message to the caller's list instead of throwing. HasEnvelopeTab depends
 * on both the chosen method and the envelope count, so it is re-raised from two places.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MivoNia.Core.Trials;
using MivoNia.Presentation;

namespace MivoNia.App.ViewModels.Trials;

/// <summary>Редактор набора норм: имя, документ, метод, таблица строк и огибающие.</summary>
public sealed partial class NormSetEditorViewModel : ObservableObject
{
    /// <summary>
    /// Option Ids must match TransientMethod names exactly: the constructor finds an option by
    /// set.Method.ToString(), and ToSet turns it back with Enum.Parse.
    /// </summary>
    public static readonly IReadOnlyList<TrialOption> Methods =
    [
        new("Iso8528", "ГОСТ ISO 8528-5"),
        new("Gost31540", "ГОСТ 31540 (испытание 111)"),
        new("Gost54073", "ГОСТ Р 54073 — огибающие (аэродромные 400 Гц)"),
        new("DirectCurrent", "постоянный ток — источники 27 / 48 В (ГОСТ Р 54073, ТУ)"),
        new("Battery", "аккумуляторные батареи — ёмкость и автономия")
    ];

    [ObservableProperty]
    private string name = string.Empty;

    [ObservableProperty]
    private string document = string.Empty;

    [ObservableProperty]
    private string normClass = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasEnvelopeTab))]
    private TrialOption selectedMethod = Methods[0];

    [ObservableProperty]
    private string note = string.Empty;

    [ObservableProperty]
    private string ratedPhaseVoltage = string.Empty;

    public ObservableCollection<NormRowEditor> Rows { get; } = [];
    public ObservableCollection<EnvelopeEditorViewModel> Envelopes { get; } = [];

    public NormSetEditorViewModel(NormSet set)
    {
        Id = set.Id;
        IsReadOnly = set.BuiltIn;
        // Backing fields are assigned directly, so no property-change notifications fire while the
        // editor is still being built.
        name = set.Name;
        document = set.Document;
        normClass = set.Class;
        // First throws if the set's method has no entry in Methods.
        selectedMethod = Methods.First(option => option.Id == set.Method.ToString());
        note = set.Note ?? string.Empty;
        // The voltage is kept as text so the user can clear it; an empty string stands for no
        // rated voltage.
        ratedPhaseVoltage = set.RatedPhaseVoltageV is double rated
            ? TrialText.Number(rated, 3) : string.Empty;
        foreach (var row in set.Rows)
        {
            Rows.Add(NormRowEditor.From(row));
        }
        foreach (var envelope in set.Envelopes)
        {
            Envelopes.Add(EnvelopeEditorViewModel.From(envelope));
        }
        // This selects the first envelope, or null when the set has none.
        selectedEnvelope = Envelopes.FirstOrDefault();
        // NotifyPropertyChangedFor covers only method changes, so envelope additions and removals
        // must raise HasEnvelopeTab here.
        Envelopes.CollectionChanged += (_, _) => OnPropertyChanged(nameof(HasEnvelopeTab));
    }

    public string Id { get; }
    public bool IsReadOnly { get; }
    public bool IsEditable => !IsReadOnly;

    [ObservableProperty]
    private NormRowEditor? selectedRow;

    [ObservableProperty]
    private EnvelopeEditorViewModel? selectedEnvelope;

    [ObservableProperty]
    private int selectedTab;

    /// <summary>Вкладка огибающих нужна для ГОСТ Р 54073 и постоянного тока, а также если огибающие уже заданы.</summary>
    public bool HasEnvelopeTab => SelectedMethod.Id == nameof(TransientMethod.Gost54073)
        || SelectedMethod.Id == nameof(TransientMethod.DirectCurrent)
        || Envelopes.Count > 0;

    [RelayCommand]
    private void AddEnvelope()
    {
        // A new envelope starts from the selected one, and the throwaway list discards that
        // donor's validation problems. Without a selection it falls back to the first envelope of
        // the built-in set "gost-r-54073-115", and then to a single default point.
        var donor = SelectedEnvelope?.ToEnvelope([]);
        donor ??= BuiltInNorms.Find("gost-r-54073-115")?.Envelopes.FirstOrDefault()?.Clone();
        donor ??= new NormEnvelope
        {
            Points = [new EnvelopePoint { TimeS = 0, Upper = 1, Lower = 0 }]
        };
        var envelope = EnvelopeEditorViewModel.From(donor);
        // The new envelope goes right after the selection, or at the end when nothing is selected.
        // For example, with three envelopes and the second one selected, it lands at index 2.
        Envelopes.Insert(SelectedEnvelope == null ? Envelopes.Count : Envelopes.IndexOf(SelectedEnvelope) + 1, envelope);
        SelectedEnvelope = envelope;
    }

    [RelayCommand]
    private void RemoveEnvelope()
    {
        var selected = SelectedEnvelope;
        if (selected == null)
        {
            return;
        }

        var index = Envelopes.IndexOf(selected);
        Envelopes.Remove(selected);
        // Selection moves to the item that took the removed one's place, or to the new last item.
        // Removing index 2 of three leaves two items, so Math.Min(2, 1) selects index 1.
        SelectedEnvelope = Envelopes.Count == 0
            ? null
            : Envelopes[Math.Min(index, Envelopes.Count - 1)];
    }

    public IReadOnlyList<TrialOption> IndicatorOptions => NormRowEditor.Indicators;
    public IReadOnlyList<TrialOption> DirectionOptions => NormRowEditor.Directions;
    public IReadOnlyList<TrialOption> SizeOptions => NormRowEditor.Sizes;
    public IReadOnlyList<TrialOption> DriveOptions => NormRowEditor.Drives;
    public IReadOnlyList<TrialOption> LimitOptions => NormRowEditor.Limits;

    [RelayCommand]
    private void AddRow()
    {
        // «Добавить строку» — копия выбранной строки, а без выбора — новая строка по умолчанию.
        var copy = SelectedRow == null ? new NormRowEditor() : NormRowEditor.From(SelectedRow.ToRow(0, []));
        Rows.Insert(SelectedRow == null ? Rows.Count : Rows.IndexOf(SelectedRow) + 1, copy);
        SelectedRow = copy;
    }

    [RelayCommand]
    private void RemoveRow()
    {
        // Without a selected row the command does nothing.
        if (SelectedRow != null)
        {
            Rows.Remove(SelectedRow);
        }
    }

    /// <summary>Собирает набор из формы; нарушения копятся в <paramref name="problems"/>.</summary>
    public NormSet ToSet(List<string> problems)
    {
        if (string.IsNullOrWhiteSpace(Name))
        {
            problems.Add("Не задано название набора норм.");
        }
        // A blank voltage is valid and gives null. Otherwise the text must parse to a positive
        // number; "0" adds a problem and leaves the value null.
        double? ratedPhaseVoltage = null;
        if (!string.IsNullOrWhiteSpace(RatedPhaseVoltage))
        {
            if (Fmt.TryParseNumber(RatedPhaseVoltage, out var v) && v > 0)
            {
                ratedPhaseVoltage = v;
            }
            else
            {
                problems.Add("Напряжение набора — число больше нуля, В (или пусто).");
            }
        }
        // Envelopes are converted before the Gost54073 check, so each editor's own problems are
        // listed first. DirectCurrent shows the envelope tab but does not require an envelope.
        var method = Enum.Parse<TransientMethod>(SelectedMethod.Id);
        var envelopes = Envelopes.Select(editor => editor.ToEnvelope(problems)).ToList();
        if (method == TransientMethod.Gost54073 && envelopes.Count == 0)
        {
            problems.Add("У метода ГОСТ Р 54073 переходы оцениваются по огибающим — добавьте хотя бы одну.");
        }

        // Rows are numbered from 1 in the collection's current order. The result is never marked
        // built-in, even when edited from a read-only set, and a blank note becomes null.
        return new NormSet
        {
            Id = Id,
            Name = Name.Trim(),
            Document = Document.Trim(),
            Class = NormClass.Trim(),
            Method = method,
            BuiltIn = false,
            Note = string.IsNullOrWhiteSpace(Note) ? null : Note.Trim(),
            Rows = Rows.Select((row, index) => row.ToRow(index + 1, problems)).ToList(),
            Envelopes = envelopes,
            RatedPhaseVoltageV = ratedPhaseVoltage
        };
    }
}
