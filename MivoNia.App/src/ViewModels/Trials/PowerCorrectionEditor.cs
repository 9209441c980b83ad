/*
 * Backs an editor for a power-correction block. The user picks a method (none, manufacturer table
 * or ISO 3046 formula), an engine type or custom coefficients, and rating conditions, all held as
 * text for binding. Load fills the text fields and table rows from a PowerCorrectionSpec, or from
 * the drive's default rating. ToSpec parses them back, reporting bad input as messages in the
 * caller's problems list instead of throwing. Choosing a known engine type overwrites a, m, n and
 * s through OnSelectedEngineChanged.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MivoNia.Core.Trials;
using MivoNia.Presentation;
using System;
using System.Collections.ObjectModel;
using System.Linq;

namespace MivoNia.App.ViewModels.Trials;

/// <summary>
/// Редактор блока поправок мощности: метод, формула или таблица изготовителя, условия
/// номинала.
/// </summary>
public sealed partial class PowerCorrectionEditor : ObservableObject
{
    /// <summary>Код «свои коэффициенты»: a..S вводятся руками.</summary>
    public const string CustomEngine = "custom";

    /// <summary>
    /// Changing the method raises notifications for the three derived flags, so bound panels can
    /// switch between table and formula inputs.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsTable), nameof(IsFormula), nameof(IsEnabled))]
    private TrialOption selectedMethod;

    /// <summary>
    /// Besides notifying IsCustomEngine, a change runs the generated hook into
    /// OnSelectedEngineChanged.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCustomEngine))]
    private TrialOption selectedEngine;

    [ObservableProperty]
    private string a = "0";

    [ObservableProperty]
    private string m = "0,7";

    [ObservableProperty]
    private string n = "1,2";

    [ObservableProperty]
    private string s = "1";

    [ObservableProperty]
    private string efficiency = "0,8";

    /// <summary>
    /// The coolant field may be left blank: ToSpec turns blank into a null coolant temperature, and
    /// Load turns null back into an empty string.
    /// </summary>
    [ObservableProperty]
    private string ratingTemperature = "25";

    [ObservableProperty]
    private string ratingPressure = "100";

    [ObservableProperty]
    private string ratingHumidity = "30";

    [ObservableProperty]
    private string ratingCoolant = "25";

    /// <summary>Таблица изготовителя, прямой порядок «значение → процент».</summary>
    public ObservableCollection<DeratingRow> Temperature { get; } = new();

    /// <summary>
    /// Manufacturer table by pressure, in the same row format as Temperature; unlike that table,
    /// ToSpec lets it be empty.
    /// </summary>
    public ObservableCollection<DeratingRow> Pressure { get; } = new();

    public PowerCorrectionEditor()
    {
        // Each option Id equals a PowerCorrectionMethod member name, because Load matches by
        // ToString and ToSpec uses Enum.Parse on the Id.
        Methods = new[]
        {
            new TrialOption("None", "не выполняется"),
            new TrialOption("ManufacturerTable", "таблица поправок изготовителя"),
            new TrialOption("Iso3046", "формула ГОСТ Р 52517 (ISO 3046-1)"),
        };
        // Assigns the backing field, so no change notification is raised during construction.
        selectedMethod = Methods[0];

        var engines = new System.Collections.Generic.List<TrialOption>();
        engines.AddRange(from type in PowerCorrection.EngineTypes
                         select new TrialOption(type.Key, type.Caption));
        // The custom entry goes last, and Engines[^1] is used below and in Load as the fallback
        // selection.
        engines.Add(new TrialOption(CustomEngine, "свои коэффициенты изготовителя"));
        Engines = engines;
        // Setting the field rather than the property keeps OnSelectedEngineChanged from running,
        // so a..s keep their initial values.
        selectedEngine = Engines[^1];
    }

    public System.Collections.Generic.IReadOnlyList<TrialOption> Methods { get; }

    public System.Collections.Generic.IReadOnlyList<TrialOption> Engines { get; }

    public bool IsEnabled => SelectedMethod.Id != nameof(PowerCorrectionMethod.None);

    public bool IsTable => SelectedMethod.Id == nameof(PowerCorrectionMethod.ManufacturerTable);

    public bool IsFormula => SelectedMethod.Id == nameof(PowerCorrectionMethod.Iso3046);

    public bool IsCustomEngine => SelectedEngine.Id == CustomEngine;

    [RelayCommand]
    private void AddTemperature() => Temperature.Add(new DeratingRow());

    [RelayCommand]
    private void RemoveTemperature(DeratingRow? row)
    {
        if (row is not null)
        {
            Temperature.Remove(row);
        }
    }

    [RelayCommand]
    private void AddPressure() => Pressure.Add(new DeratingRow());

    [RelayCommand]
    private void RemovePressure(DeratingRow? row)
    {
        if (row is not null)
        {
            Pressure.Remove(row);
        }
    }

    /// <summary>Подставить спецификацию в редактор; <c>null</c> — умолчания по типу привода.</summary>
    public void Load(PowerCorrectionSpec? spec, DriveKind drive)
    {
        AmbientConditions rating = spec?.Rating ?? PowerCorrectionSpec.DefaultRating(drive);
        // First throws InvalidOperationException if no option's Id equals the method's name.
        SelectedMethod = Methods.First(option => option.Id == (spec?.Method ?? PowerCorrectionMethod.None).ToString());

        // Both tables are emptied first, so loading again replaces the rows instead of appending
        // to them.
        Temperature.Clear();
        Pressure.Clear();
        foreach (DeratingPoint point in spec?.Temperature ?? [])
        {
            Temperature.Add(new DeratingRow { Value = TrialText.Number(point.Value, 3), Percent = TrialText.Number(point.Percent, 3) });
        }

        foreach (DeratingPoint point in spec?.Pressure ?? [])
        {
            Pressure.Add(new DeratingRow { Value = TrialText.Number(point.Value, 3), Percent = TrialText.Number(point.Percent, 3) });
        }

        // A null spec, or an EngineType found in no option, selects the custom entry. A known type
        // fires OnSelectedEngineChanged, which writes that type's a..s. The block below then
        // overwrites them with the spec's own values, so saved coefficients win.
        TrialOption? match = Engines.FirstOrDefault(option => option.Id == spec?.EngineType);
        SelectedEngine = match ?? Engines[^1];
        if (spec is not null)
        {
            A = TrialText.Number(spec.A, 3);
            M = TrialText.Number(spec.M, 3);
            N = TrialText.Number(spec.N, 3);
            S = TrialText.Number(spec.S, 3);
            Efficiency = TrialText.Number(spec.MechanicalEfficiency, 3);
        }

        RatingTemperature = TrialText.Number(rating.TemperatureC, 3);
        RatingPressure = TrialText.Number(rating.PressureKPa, 3);
        RatingHumidity = TrialText.Number(rating.HumidityPercent, 3);
        RatingCoolant = rating.CoolantTemperatureC is { } coolant ? TrialText.Number(coolant, 3) : string.Empty;
    }

    /// <summary>Спецификация для сборки испытания; <c>null</c> — поправка не выполняется.</summary>
    public PowerCorrectionSpec? ToSpec(System.Collections.Generic.List<string> problems)
    {
        // With method None the result is null and problems is left untouched.
        if (!IsEnabled)
        {
            return null;
        }

        var spec = new PowerCorrectionSpec { Method = Enum.Parse<PowerCorrectionMethod>(SelectedMethod.Id) };
        if (IsTable)
        {
            spec.Temperature = Points(Temperature, "таблица по температуре", problems);
            spec.Pressure = Points(Pressure, "таблица по давлению", problems);
            // An empty temperature table is reported; an empty pressure table is not.
            if (spec.Temperature.Count == 0)
            {
                problems.Add("Пересчёт мощности: в таблице изготовителя нет точек по температуре.");
            }
        }
        else
        {
            // This branch is the formula method. Custom coefficients store a null EngineType,
            // which Load maps back to the custom entry.
            spec.EngineType = IsCustomEngine ? null : SelectedEngine.Id;
            spec.A = Number(A, "a", problems);
            spec.M = Number(M, "m", problems);
            spec.N = Number(N, "n", problems);
            spec.S = Number(S, "s", problems);
            spec.MechanicalEfficiency = Number(Efficiency, "механический КПД", problems);
        }

        // Rating conditions are parsed whatever the method, since only None returns early.
        spec.Rating = new AmbientConditions
        {
            TemperatureC = Number(RatingTemperature, "температура номинала", problems),
            PressureKPa = Number(RatingPressure, "давление номинала", problems),
            HumidityPercent = Number(RatingHumidity, "влажность номинала", problems),
            CoolantTemperatureC = string.IsNullOrWhiteSpace(RatingCoolant) ? null : Number(RatingCoolant, "температура охладителя", problems),
        };
        return spec;
    }

    private static System.Collections.Generic.List<DeratingPoint> Points(
        System.Collections.Generic.IEnumerable<DeratingRow> rows,
        string what,
        System.Collections.Generic.List<string> problems)
    {
        var points = new System.Collections.Generic.List<DeratingPoint>();
        foreach (DeratingRow row in rows)
        {
            // Rows with both cells blank are skipped silently; a row with one cell filled or
            // unparsable gets a message and is left out.
            if (string.IsNullOrWhiteSpace(row.Value) && string.IsNullOrWhiteSpace(row.Percent))
            {
                continue;
            }

            if (Fmt.TryParseNumber(row.Value, out double value) && Fmt.TryParseNumber(row.Percent, out double percent))
            {
                points.Add(new DeratingPoint { Value = value, Percent = percent });
            }
            else
            {
                problems.Add($"Пересчёт мощности, {what}: «{row.Value}» → «{row.Percent}» — введите числа.");
            }
        }

        // Points are sorted ascending by Value, so rows entered as 40, 20, 30 come out as 20, 30,
        // 40. Rows with the same Value are all kept, in entry order.
        return points.OrderBy(point => point.Value).ToList();
    }

    private static double Number(string? text, string what, System.Collections.Generic.List<string> problems)
    {
        // Infinity and NaN are rejected too. On failure 0 is returned with a message, so a zero
        // result can't be told from a typed 0 without checking problems.
        if (Fmt.TryParseNumber(text, out double value) && double.IsFinite(value))
        {
            return value;
        }

        problems.Add($"Пересчёт мощности: «{what}» — введите число.");
        return 0d;
    }

    partial void OnSelectedEngineChanged(TrialOption value)
    {
        // When no EngineTypes entry has this Id, the coefficients stay as the user typed them.
        IsoEngineType? type = PowerCorrection.EngineTypes.FirstOrDefault(candidate => candidate.Key == value.Id);
        if (type is null)
        {
            return;
        }

        A = TrialText.Number(type.A, 3);
        M = TrialText.Number(type.M, 3);
        N = TrialText.Number(type.N, 3);
        S = TrialText.Number(type.S, 3);
    }
}
