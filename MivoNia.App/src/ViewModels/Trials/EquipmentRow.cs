/*
 * Backs one editable measuring-instrument row in the trials editor. It wraps a TrialEquipment as
 * observable string fields and an ErrorRow collection, and rebuilds a TrialEquipment through
 * ToEquipment whenever a derived value (validity mark, error summaries) or a template fill needs
 * one. From loads a row from the model. The constructor makes sure edits inside any added ErrorRow
 * refresh the error summaries.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MivoNia.Core;
using MivoNia.Core.Trials;
using MivoNia.Presentation;
using static MivoNia.App.ViewModels.Trials.UnitInfoEditor;

namespace MivoNia.App.ViewModels.Trials;

/// <summary>Редактируемое средство измерений.</summary>
public sealed partial class EquipmentRow : ObservableObject
{
    /// <summary>
    /// Each Id is passed to Enum.Parse&lt;EquipmentKind&gt; in ToEquipment, so it must match an
    /// enum member name exactly.
    /// </summary>
    public static readonly IReadOnlyList<TrialOption> Kinds =
    [
        new("Meter", "измеритель"),
        new("CurrentTransformer", "трансформатор тока"),
        new("VoltageTransformer", "трансформатор напряжения"),
        new("LoadBank", "нагрузочный комплекс"),
        new("Other", "другое"),
    ];

    /// <summary>Шаблоны КИП, из которых подставляются пределы погрешности.</summary>
    public static IReadOnlyList<TrialOption> Templates { get; } =
        InstrumentTemplates.All.Select(item => new TrialOption(item.Item1, item.Item2)).ToList();

    /// <summary>
    /// Only ValidityText is notified because its wording depends on the kind, while ValidityTone is
    /// raised from ValidUntil changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ValidityText))]
    private TrialOption kind = Kinds[0];

    /// <summary>
    /// A plain property without change notification, copied unchanged between the model and the
    /// row.
    /// </summary>
    public string MeterId { get; set; } = string.Empty;

    [ObservableProperty]
    private string name = string.Empty;

    [ObservableProperty]
    private string serialNumber = string.Empty;

    [ObservableProperty]
    private string accuracyClass = string.Empty;

    [ObservableProperty]
    private string certificate = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ValidityTone), nameof(ValidityText))]
    private string validUntil = string.Empty;

    /// <summary>
    /// Blank text is not an error. Only non-blank text that ParseDate rejects counts.
    /// </summary>
    public bool HasDateError => validUntil.Trim().Length > 0 && ParseDate(validUntil) is null;

    /// <summary>Выбранный шаблон КИП.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TemplateNormalizingCaption), nameof(NeedsNormalizing))]
    private TrialOption? template;

    /// <summary>Номинал, по которому приводятся пределы погрешности.</summary>
    [ObservableProperty]
    private string templateNormalizing = string.Empty;

    /// <summary>Подпись номинала выбранного шаблона.</summary>
    public string TemplateNormalizingCaption =>
        template is null || InstrumentTemplates.NormalizingCaption(template.Id) is not { } caption
            ? string.Empty
            : caption;

    /// <summary>Есть ли у выбранного шаблона номинал, по которому приводятся пределы.</summary>
    public bool NeedsNormalizing => TemplateNormalizingCaption.Length > 0;

    /// <summary>Подставить пределы допускаемой погрешности из выбранного КИП.</summary>
    [RelayCommand]
    private void FillErrors()
    {
        // With no template selected the command leaves the row untouched.
        if (template is null)
        {
            return;
        }

        // The template is applied to a copy built from the current fields, so values the template
        // does not set keep what the user typed.
        TrialEquipment item = ToEquipment();
        // Only a finite positive number is passed as the nominal. Text such as "0", "-5" or an
        // unparsable entry becomes null.
        var normalizing = Fmt.TryParseNumber(templateNormalizing, out double value) && double.IsFinite(value) && value > 0
            ? value
            : (double?)null;
        // When Apply reports failure, nothing is copied back and the row stays as it was.
        if (!InstrumentTemplates.Apply(template.Id, item, normalizing))
        {
            return;
        }

        // Keeps the current kind if the template's kind has no matching option. Serial number,
        // certificate and date are not written back.
        Kind = Kinds.FirstOrDefault(option => option.Id == item.Kind.ToString()) ?? Kind;
        Name = item.Name;
        AccuracyClass = item.AccuracyClass ?? string.Empty;
        ErrorSource = item.ErrorSource ?? string.Empty;
        // Existing limits are replaced, not merged, with those produced by the template.
        Errors.Clear();
        foreach (InstrumentError error in item.Errors)
        {
            Errors.Add(ErrorRow.From(error));
        }
    }

    [RelayCommand]
    private void AddError() => Errors.Add(new ErrorRow());

    [RelayCommand]
    private void RemoveError(ErrorRow? row)
    {
        if (row is not null)
        {
            Errors.Remove(row);
        }
    }

    public static EquipmentRow From(TrialEquipment item)
    {
        // An unknown kind falls back to the first option. ValidUntil is written as dd.MM.yyyy,
        // which ParseDate reads back under ru-RU. The constructor has already subscribed to
        // Errors, so the rows added below raise change notifications.
        var row = new EquipmentRow
        {
            Kind = Kinds.FirstOrDefault(option => option.Id == item.Kind.ToString()) ?? Kinds[0],
            Name = item.Name,
            MeterId = item.MeterId,
            SerialNumber = item.SerialNumber ?? string.Empty,
            AccuracyClass = item.AccuracyClass ?? string.Empty,
            Certificate = item.Certificate ?? string.Empty,
            ValidUntil = item.ValidUntil?.ToString("dd.MM.yyyy", System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty,
            ErrorSource = item.ErrorSource ?? string.Empty,
        };
        foreach (InstrumentError error in item.Errors)
        {
            row.Errors.Add(ErrorRow.From(error));
        }
        return row;
    }

    /// <summary>
    /// Error rows whose ToError yields null are dropped, so the model holds only rows that parsed.
    /// </summary>
    public TrialEquipment ToEquipment() => new()
    {
        Kind = Enum.Parse<EquipmentKind>(Kind.Id),
        Name = Name.Trim(),
        MeterId = MeterId,
        SerialNumber = Trim(SerialNumber),
        AccuracyClass = Trim(AccuracyClass),
        Certificate = Trim(Certificate),
        ValidUntil = ParseDate(ValidUntil),
        Errors = Errors.Select(row => row.ToError()).OfType<InstrumentError>().ToList(),
        ErrorSource = Trim(ErrorSource),
    };

    /// <summary>Цвет отметки о сроке поверки или аттестата.</summary>
    public Tone ValidityTone
    {
        get
        {
            TrialEquipment equipment = ToEquipment();
            DateOnly today = DateOnly.FromDateTime(DateTime.Today);
            // Expiry is tested first so an expired date shows Danger rather than Warning. A date
            // within 30 days of today shows Warning.
            if (equipment.Expired(today))
            {
                return Tone.Danger;
            }
            return equipment.ExpiresSoon(today, 30) ? Tone.Warning : Tone.Neutral;
        }
    }

    public string ValidityText
    {
        get
        {
            TrialEquipment equipment = ToEquipment();
            DateOnly today = DateOnly.FromDateTime(DateTime.Today);
            // Load banks are described by a certificate, other kinds by verification. No date or a
            // distant date gives empty text.
            string what = equipment.Kind == EquipmentKind.LoadBank ? "аттестат" : "поверка";
            if (equipment.Expired(today))
            {
                return $"{what} истекла";
            }
            return equipment.ExpiresSoon(today, 30) ? $"{what} истекает" : string.Empty;
        }
    }

    /// <summary>Пределы допускаемой погрешности по величинам.</summary>
    public ObservableCollection<ErrorRow> Errors { get; } = new();

    /// <summary>Краткий вид погрешности для строки списка КИП.</summary>
    public string ErrorsText
    {
        get
        {
            // Unparsed rows are skipped, so a list of only invalid rows also reads "не заданы".
            List<InstrumentError> parsed = Errors.Select(row => row.ToError()).OfType<InstrumentError>().ToList();
            return parsed.Count == 0
                ? "не заданы"
                : string.Join("; ", parsed.Select(error => error.Describe()));
        }
    }

    /// <summary>Сводка по символам величин для одной строки списка.</summary>
    public string ErrorsShort
    {
        get
        {
            // Several limits for the same quantity collapse to one symbol.
            var symbols = Errors.Select(row => row.ToError())
                .OfType<InstrumentError>().Select(error => InstrumentError.Symbol(error.Quantity)).Distinct().ToList();
            return symbols.Count == 0 ? "не заданы" : string.Join(", ", symbols);
        }
    }

    public EquipmentRow()
    {
        // Clear raises a reset with no NewItems, which the empty fallback covers. The summaries
        // are refreshed for every change either way.
        Errors.CollectionChanged += (_, e) =>
        {
            foreach (ErrorRow added in e.NewItems?.OfType<ErrorRow>() ?? [])
            {
                // Edits inside a row do not change the collection itself, so each added row's own
                // notifications are forwarded to the summaries.
                added.PropertyChanged += (_, _) => ErrorsChanged();
            }
            ErrorsChanged();
        };
    }

    /// <summary>
    /// ErrorsText is notified because the source is part of the error summary.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ErrorsText))]
    private string errorSource = string.Empty;

    private void ErrorsChanged()
    {
        OnPropertyChanged(nameof(ErrorsText));
        OnPropertyChanged(nameof(ErrorsShort));
    }

    /// <summary>Проблемы разбора погрешностей, с указанием средства измерений.</summary>
    public IEnumerable<string> ErrorProblems => Errors.Where(row => row.Problem is not null)
        .Select(row => $"«{(string.IsNullOrWhiteSpace(Name) ? "средство измерений" : Name.Trim())}»: {row.Problem}");

    /// <summary>
    /// Accepts any date text the ru-RU culture parses and drops the time part. Unparsable or blank
    /// text gives null.
    /// </summary>
    private static DateOnly? ParseDate(string text) =>
        DateTime.TryParse(text.Trim(), System.Globalization.CultureInfo.GetCultureInfo("ru-RU"),
            System.Globalization.DateTimeStyles.None, out DateTime date)
            ? DateOnly.FromDateTime(date)
            : null;
}
