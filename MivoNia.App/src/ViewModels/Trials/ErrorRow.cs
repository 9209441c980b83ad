/*
 * Editable row for one permissible instrument error, holding each number as text so input can be
 * typed freely. From turns an error into text, Problem checks the text and returns the first
 * message found, and ToError parses the text back into an error only when Problem finds nothing.
 * Ids are matched by enum name, and an id missing from the option lists falls back to the first
 * entry.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using MivoNia.Core.Trials;
using MivoNia.Presentation;

namespace MivoNia.App.ViewModels.Trials;

/// <summary>One measured quantity with permissible error in trial wizard.</summary>
public sealed partial class ErrorRow : ObservableObject
{
    [ObservableProperty]
    private TrialOption quantity = Quantities[0];

    [ObservableProperty]
    private TrialOption form = Forms[0];

    [ObservableProperty]
    private string value = string.Empty;

    [ObservableProperty]
    private string normalizing = string.Empty;

    [ObservableProperty]
    private string fromValue = string.Empty;

    [ObservableProperty]
    private string nominalHz = string.Empty;

    /// <summary>All quantities that can be measured.</summary>
    public static IReadOnlyList<TrialOption> Quantities { get; } = Enum.GetValues<MeasuredQuantity>()
        .Select(quantity => new TrialOption(quantity.ToString(), InstrumentError.Caption(quantity)))
        .ToList();

    /// <summary>All forms of an error.</summary>
    public static IReadOnlyList<TrialOption> Forms { get; } = Enum.GetValues<ErrorForm>()
        .Select(form => new TrialOption(form.ToString(), InstrumentError.FormCaption(form)))
        .ToList();

    /// <summary>Builds a row with a given error.</summary>
    public static ErrorRow From(InstrumentError error)
    {
        ErrorRow result = new()
        {
            Quantity = Quantities.FirstOrDefault(option => option.Id == error.Quantity.ToString()) ?? Quantities[0],
            Form = Forms.FirstOrDefault(option => option.Id == error.Form.ToString()) ?? Forms[0],
            Value = TrialText.Number(error.Value, 4)
        };
        // Absent optional settings become empty text; frequency keeps two decimals, the others
        // four.
        result.Normalizing = error.Normalizing is { } normalizing ? TrialText.Number(normalizing, 4) : string.Empty;
        result.FromValue = error.From is { } from ? TrialText.Number(from, 4) : string.Empty;
        result.NominalHz = error.NominalHz is { } nominalHz ? TrialText.Number(nominalHz, 2) : string.Empty;
        return result;
    }

    /// <summary>What is wrong with this row, or null when all is correct.</summary>
    public string? Problem
    {
        get
        {
            // Blank or non-finite text gives null and fails here, so the limit is required; zero
            // is allowed, e.g. "0" passes but "-1" does not.
            if (Number(Value) is not { } value || value < 0)
            {
                return $"предел погрешности «{Value.Trim()}» — введите число не меньше нуля";
            }

            var settings = new[] { (Normalizing, "нормирующее значение"), (FromValue, "«от»"), (NominalHz, "номинальная частота") };
            foreach ((var text, var name) in settings)
            {
                // Optional fields may stay blank, but filled ones must be positive; "is not > 0"
                // also catches null, so unparseable text is rejected too.
                if (text.Trim().Length > 0 && Number(text) is not > 0)
                {
                    return $"{name} «{text.Trim()}» — введите число больше нуля";
                }
            }

            return null;
        }
    }

    /// <summary>The error built from this row, or null when the row is not correct.</summary>
    public InstrumentError? ToError() => Problem is null && Number(Value) is { } value
        ? new InstrumentError
        {
            Quantity = Enum.Parse<MeasuredQuantity>(Quantity.Id),
            Form = Enum.Parse<ErrorForm>(Form.Id),
            Value = value,
            Normalizing = Number(Normalizing),
            From = Number(FromValue),
            NominalHz = Number(NominalHz)
        }
        : null;

    /// <summary>
    /// Infinity and NaN count as unparseable, so every number used by Problem and ToError is
    /// finite.
    /// </summary>
    private static double? Number(string text) => Fmt.TryParseNumber(text, out var number) && double.IsFinite(number) ? number : null;
}
