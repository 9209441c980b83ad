/*
 * Lets the user edit a norm envelope as text rows plus three option lists and keeps a parsed
 * NormEnvelope preview up to date. Every change to an option, to the point list or to any cell of
 * a row calls Rebuild. Rebuild parses the rows through Build, adds the envelope's own Problems(),
 * then publishes Preview and ProblemsText. ToEnvelope runs the same pipeline for the final result,
 * and From fills the editor from an existing envelope.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MivoNia.Core.Trials;
using MivoNia.Presentation;

namespace MivoNia.App.ViewModels.Trials;

/// <summary>
/// Описываемая огибающая: список точек время/верхняя/нижняя и метаданные (что измеряем, забор,
/// уставка в списке забора; шкала рисунка). Собирает <see cref="NormEnvelope"/> и сразу отдаёт
/// его проверку — как в окне трёхфазных трансформаторов, без невидимых попыток загрузить.
/// </summary>
public sealed partial class EnvelopeEditorViewModel : ObservableObject
{
    // Готовые варианты выпадающих списков — id совпадает с перечислениями в MivoNia.Core,
    // подписи уже по-русски (как в окне трёхфазных трансформаторов: симметричная пара + текст).
    public static readonly IReadOnlyList<TrialOption> Quantities =
    [
        new TrialOption(nameof(EnvelopeQuantity.Voltage), "напряжение, В (фазное; у постоянного тока — Щ01П)"),
        new TrialOption(nameof(EnvelopeQuantity.Frequency), "частота, Гц"),
    ];

    /// <summary>
    /// Build treats only the id "abnormal" as abnormal and any other id as normal; From relies on
    /// the order, taking Kinds[1] for abnormal envelopes.
    /// </summary>
    public static readonly IReadOnlyList<TrialOption> Kinds =
    [
        new TrialOption("normal", "нормальные переходы — критерий соответствия"),
        new TrialOption("abnormal", "ненормальная работа — граница прерывания"),
    ];

    /// <summary>
    /// Only the id "log" turns on LogTime; From picks Scales[1] for log-time envelopes.
    /// </summary>
    public static readonly IReadOnlyList<TrialOption> Scales =
    [
        new TrialOption("linear", "линейная (как рис. 4)"),
        new TrialOption("log", "логарифмическая (как рис. 5)"),
    ];

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Title))]
    private TrialOption selectedQuantity = Quantities[0];

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Title))]
    private TrialOption selectedKind = Kinds[0];

    [ObservableProperty]
    private TrialOption selectedScale = Scales[0];

    /// <summary>
    /// A change here re-raises only Title; Preview and ProblemsText are not rebuilt by it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Title))]
    private string reference = string.Empty;

    public ObservableCollection<EnvelopePointRow> Points { get; } = new();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SelectedIndex))]
    private EnvelopePointRow? selectedPoint;

    [ObservableProperty]
    private NormEnvelope? preview;

    [ObservableProperty]
    private string problemsText = string.Empty;

    public EnvelopeEditorViewModel()
    {
        // Rows added later get their own PropertyChanged hook, so editing any cell rebuilds.
        // NewItems is null for removals, and Rebuild still runs then.
        Points.CollectionChanged += (_, e) =>
        {
            foreach (var row in e.NewItems?.OfType<EnvelopePointRow>() ?? Array.Empty<EnvelopePointRow>())
            {
                row.PropertyChanged += (_, _) => Rebuild();
            }

            Rebuild();
        };
    }

    /// <summary>Индекс выделенной точки — для кнопок «+/−».</summary>
    public int SelectedIndex => SelectedPoint is null ? -1 : Points.IndexOf(SelectedPoint);

    /// <summary>
    /// Builds a throwaway envelope on every read and discards its parse problems.
    /// </summary>
    public string Title => Build([]).Describe();

    public static EnvelopeEditorViewModel From(NormEnvelope envelope)
    {
        // Each initializer setter fires its change callback, so Rebuild already runs during
        // construction. Quantity is matched by enum name, and First throws if no option id
        // matches.
        var vm = new EnvelopeEditorViewModel
        {
            SelectedQuantity = Quantities.First(option => option.Id == envelope.Quantity.ToString()),
            SelectedKind = envelope.Abnormal ? Kinds[1] : Kinds[0],
            SelectedScale = envelope.LogTime ? Scales[1] : Scales[0],
            Reference = envelope.Reference,
        };
        foreach (var point in envelope.Points)
        {
            // Each Add triggers a Rebuild through the collection handler.
            vm.Points.Add(EnvelopePointRow.From(point));
        }

        return vm;
    }

    partial void OnSelectedQuantityChanged(TrialOption value) => Rebuild();

    partial void OnSelectedKindChanged(TrialOption value) => Rebuild();

    partial void OnSelectedScaleChanged(TrialOption value) => Rebuild();

    [RelayCommand]
    private void AddPoint()
    {
        // Новая точка — копия выделенной (или последней): на ступени врезки действия то же, а
        // следующую интервал можно сменить; пустой 0/0/0 как у катушек не нужен.
        var template = SelectedPoint ?? Points.LastOrDefault();
        // Copies the text of the template. For example, a selected row of 10/1,1/0,9 yields a new
        // row with the same three strings.
        var row = template is null ? new EnvelopePointRow() : new EnvelopePointRow
        {
            Time = template.Time,
            Upper = template.Upper,
            Lower = template.Lower,
        };
        // Inserts right after the selection, or appends when nothing is selected. With the
        // selection at index 2 of 5 rows, the new row lands at index 3.
        Points.Insert(SelectedPoint is null ? Points.Count : Points.IndexOf(SelectedPoint) + 1, row);
        SelectedPoint = row;
    }

    [RelayCommand]
    private void RemovePoint()
    {
        if (SelectedPoint is not { } row)
        {
            return;
        }

        var index = Points.IndexOf(row);
        Points.Remove(row);
        // Selection moves to the row that took the removed index, or to the new last row. Removing
        // index 4 of 5 rows selects Min(4, 3) = 3.
        SelectedPoint = Points.Count == 0 ? null : Points[Math.Min(index, Points.Count - 1)];
    }

    /// <summary>
    /// Собираем итог под OK: огибающая и её проблемы (пояснение впереди, как в окне трёхфазных).
    /// </summary>
    public NormEnvelope? ToEnvelope(List<string> problems)
    {
        // A local list keeps the caller's existing entries from getting this envelope's prefix.
        var local = new List<string>();
        var envelope = Build(local);
        local.AddRange(envelope.Problems());
        // Each message reads as the envelope description, then ". ", then the problem.
        problems.AddRange(local.Select(problem => envelope.Describe() + ". " + problem));
        return envelope;
    }

    private NormEnvelope Build(List<string> problems)
    {
        // Enum.Parse throws on an unknown id; the ids come from nameof, so they match.
        var envelope = new NormEnvelope
        {
            Quantity = Enum.Parse<EnvelopeQuantity>(SelectedQuantity.Id),
            Abnormal = SelectedKind.Id == "abnormal",
            LogTime = SelectedScale.Id == "log",
            Reference = Reference.Trim(),
        };
        for (var i = 0; i < Points.Count; i++)
        {
            var row = Points[i];
            // A row enters the envelope only if all three fields parse. Otherwise it is skipped
            // and reported by its 1-based number, so Preview can hold fewer points than Points.
            if (Fmt.TryParseNumber(row.Time, out var time)
                && Fmt.TryParseNumber(row.Upper, out var upper)
                && Fmt.TryParseNumber(row.Lower, out var lower))
            {
                envelope.Points.Add(new EnvelopePoint { TimeS = time, Upper = upper, Lower = lower });
            }
            else
            {
                problems.Add($"Огибающая, точка {i + 1}: время и границы — числа.");
            }
        }

        return envelope;
    }

    private void Rebuild()
    {
        var problems = new List<string>();
        var envelope = Build(problems);
        problems.AddRange(envelope.Problems());
        Preview = envelope;
        // Duplicate messages collapse; with no problems the text is empty.
        ProblemsText = string.Join(Environment.NewLine, problems.Distinct());
        // Title and SelectedIndex are computed, so they are re-raised after each rebuild;
        // SelectedIndex shifts when rows are inserted or removed before the selection.
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(SelectedIndex));
    }
}
