using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using MivoNia.Core.Trials;
using MivoNia.Presentation;

namespace MivoNia.App.ViewModels.Trials;

/// <summary>One edited norm-table row.</summary>
public sealed partial class NormRowEditor : ObservableObject
{
    /// <summary>Indicators offered for choice, in the protocol's order.</summary>
    public static readonly IReadOnlyList<TrialOption> Indicators = Enum.GetValues<TrialIndicator>()
        .Select(indicator => new TrialOption(indicator.ToString(), TrialIndicators.Caption(indicator)))
        .ToArray();

    /// <summary>Directions offered for choice.</summary>
    public static readonly IReadOnlyList<TrialOption> Directions =
    [
        new(nameof(NormDirection.Any), "любое"),
        new(nameof(NormDirection.Up), "наброс"),
        new(nameof(NormDirection.Down), "сброс"),
    ];

    /// <summary>Step sizes offered for choice.</summary>
    public static readonly IReadOnlyList<TrialOption> Sizes =
    [
        new(nameof(NormStepSize.Any), "любая"),
        new(nameof(NormStepSize.Full), "≈100 %"),
        new(nameof(NormStepSize.Half), "≈50 %"),
    ];

    /// <summary>Drive types offered for choice.</summary>
    public static readonly IReadOnlyList<TrialOption> Drives =
    [
        new(nameof(NormDrive.Any), "любой"),
        new(nameof(NormDrive.Diesel), "дизель"),
        new(nameof(NormDrive.Gas), "газовый"),
        new(nameof(NormDrive.Turbine), "ГТУ"),
    ];

    /// <summary>Limit kinds offered for choice.</summary>
    public static readonly IReadOnlyList<TrialOption> Limits =
    [
        new(nameof(NormLimit.AtMost), "не больше"),
        new(nameof(NormLimit.AtLeast), "не меньше"),
        new(nameof(NormLimit.Within), "±"),
        new(nameof(NormLimit.Range), "от … до"),
        new(nameof(NormLimit.Required), "обязательно"),
    ];

    /// <summary>Selected indicator.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Unit), nameof(HasLevel))]
    private TrialOption indicator = Indicators[0];

    /// <summary>Unit shown next to the norm value.</summary>
    public string Unit => TrialIndicators.Unit(Enum.Parse<TrialIndicator>(Indicator.Id));

    /// <summary>True when the row is read against a bus voltage (engine start row).</summary>
    public bool HasLevel => TrialIndicators.HasLevel(Enum.Parse<TrialIndicator>(Indicator.Id));
    /// <summary>Selected direction.</summary>
    [ObservableProperty]
    private TrialOption direction = Directions[0];

    /// <summary>Selected step size.</summary>
    [ObservableProperty]
    private TrialOption size = Sizes[0];

    /// <summary>Smallest prior load the row applies after, as typed.</summary>
    [ObservableProperty]
    private string loadFrom = string.Empty;

    /// <summary>Largest prior load the row applies after, as typed.</summary>
    [ObservableProperty]
    private string loadTo = string.Empty;

    /// <summary>Selected drive type.</summary>
    [ObservableProperty]
    private TrialOption drive = Drives[0];

    /// <summary>Selected limit kind.</summary>
    [ObservableProperty]
    private TrialOption limit = Limits[0];

    /// <summary>Norm value, as typed.</summary>
    [ObservableProperty]
    private string value = "0";

    /// <summary>Second bound, as typed, when the limit kind needs one.</summary>
    [ObservableProperty]
    private string high = string.Empty;

    /// <summary>Reference quoted from the requirement.</summary>
    [ObservableProperty]
    private string reference = string.Empty;

    /// <summary>Bus voltage, as typed, for the rows read against a voltage.</summary>
    [ObservableProperty]
    private string level = string.Empty;

    /// <summary>When the row is shown at all.</summary>
    public string ConditionText
    {
        // Built afresh on every read from the current selections and typed text.
        get
        {
            var parts = new List<string>();
            // Any choice adds nothing, because it does not narrow when the row applies.
            if (Direction.Id != nameof(NormDirection.Any))
                parts.Add(Direction.Title);
            if (Size.Id != nameof(NormStepSize.Any))
                parts.Add($"переход {Size.Title}");
            // An open lower bound reads as 0 and an open upper one as ∞; the typed text is shown
            // as is, without parsing.
            if (LoadFrom.Length > 0 || LoadTo.Length > 0)
                parts.Add($"нагрузка {(LoadFrom.Length > 0 ? LoadFrom : "0")}…{(LoadTo.Length > 0 ? LoadTo : "∞")} %");
            if (Drive.Id != nameof(NormDrive.Any))
                parts.Add(Drive.Title);
            // Level is shown only for indicators read against a voltage, matching what ToRow
            // reads.
            if (HasLevel && Level.Length > 0)
                parts.Add($"уровень {Level} В");
            // With no condition set the row applies to every step.
            return parts.Count == 0 ? "всегда" : string.Join(", ", parts);
        }
    }

    /// <summary>What the row demands.</summary>
    public string NormText => ToRow(0, new List<string>()).Describe();

    /// <summary>Copies an existing norm row into the editor.</summary>
    /// <param name="row">The row.</param>
    /// <returns>The editor row.</returns>
    public static NormRowEditor From(NormRow row) => new()
    {
        Indicator = Indicators.First(option => option.Id == row.Indicator.ToString()),
        Direction = Directions.First(option => option.Id == row.Direction.ToString()),
        Size = Sizes.First(option => option.Id == row.StepSize.ToString()),
        LoadFrom = row.LoadFromPercent is { } from ? Signed(from) : string.Empty,
        LoadTo = row.LoadToPercent is { } to ? Signed(to) : string.Empty,
        Drive = Drives.First(option => option.Id == row.Drive.ToString()),
        Limit = Limits.First(option => option.Id == row.Limit.ToString()),
        Value = Signed(row.Value),
        High = row.High is { } high ? Signed(high) : string.Empty,
        Reference = row.Reference,
        Level = row.Level is { } level ? TrialText.Number(level, 3) : string.Empty,
    };

    /// <summary>Shows a signed number with a true minus sign, for editing.</summary>
    /// <param name="value">The number.</param>
    /// <returns>The editable text.</returns>
    static string Signed(double value) => TrialText.Number(value, 3).Replace('-', '−');

    /// <summary>Reads the row.</summary>
    /// <param name="number">Its one-based number, for the messages.</param>
    /// <param name="problems">Where problems are added.</param>
    /// <returns>The row; its value is unusable when problems were found.</returns>
    public NormRow ToRow(int number, List<string> problems)
    {
        // Blank or whitespace-only text means no bound and adds no problem; only text that is
        // present but not a number is reported.
        double? Optional(string text, string what)
        {
            if (string.IsNullOrWhiteSpace(text))
                return null;
            if (Fmt.TryParseNumber(text, out var parsed))
                return parsed;
            problems.Add($"Строка {number}: «{what}» — введите число или оставьте пустым.");
            return null;
        }

        // On failure value stays 0 and the row is still built, so callers must look at problems
        // before trusting the value.
        if (!Fmt.TryParseNumber(Value, out var value))
            problems.Add($"Строка {number}: значение нормы — введите число.");

        // Level text is read only for indicators that have a level; for other indicators anything
        // typed there is ignored and never reported.
        var level = HasLevel ? Optional(Level, "уровень напряжения") : null;
        // A level that failed to parse is already reported by Optional, so this message fires only
        // when the field is blank; without the blank check a bad number would be reported twice.
        if (HasLevel && level is null && string.IsNullOrWhiteSpace(Level))
            problems.Add($"Строка {number}: у показателя запуска двигателя задайте уровень напряжения, В.");

        // Optional runs for each field in initializer order, so problems come out as value, level,
        // load from, load to, then high bound.
        return new NormRow
        {
            Level = level,
            Indicator = Enum.Parse<TrialIndicator>(Indicator.Id),
            Direction = Enum.Parse<NormDirection>(Direction.Id),
            StepSize = Enum.Parse<NormStepSize>(Size.Id),
            LoadFromPercent = Optional(LoadFrom, "нагрузка от"),
            LoadToPercent = Optional(LoadTo, "нагрузка до"),
            Drive = Enum.Parse<NormDrive>(Drive.Id),
            Limit = Enum.Parse<NormLimit>(Limit.Id),
            Value = value,
            High = Optional(High, "верхняя граница"),
            Reference = Reference.Trim(),
        };
    }
}
