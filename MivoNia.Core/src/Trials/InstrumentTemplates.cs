/*
 * Fills a TrialEquipment from a template id, with error limits built into the code. Apply parses
 * whatever accuracy class the equipment already has, then sets its kind, error rows and error
 * source. Default then writes a name and class only where they are blank. The normalizing argument
 * of Apply is the value the user enters under the NormalizingCaption prompt. All lists the ids
 * offered for one-click adding.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace MivoNia.Core.Trials;

/// <summary>
/// Templates of installed measuring instruments. Each template gives the error limits taken
/// from the instrument's type description, its manual or its accuracy class.
/// </summary>
public static class InstrumentTemplates
{
    public const string SatecId = "satec-pm130-plus";
    public const string Shch01VoltmeterId = "shch01p-voltmeter";
    public const string Shch01AmmeterId = "shch01p-ammeter";
    public const string CurrentTransformerId = "current-transformer";
    public const string VoltageTransformerId = "voltage-transformer";

    public const string SatecSource = "Описание типа средства измерений, рег. № 58210-14, табл. 3";
    public const string Shch01Source = "Руководство по эксплуатации 0ПЧ.140.332, п. 1.2.19, табл. 10 (рег. № 64095-16)";
    public const string ClassSource = "По классу точности";

    /// <summary>
    /// The caption of the normalizing value that the instrument's reduced error is taken from;
    /// null when the instrument has none to enter.
    /// </summary>
    public static string? NormalizingCaption(string id) => id switch
    {
        Shch01VoltmeterId => "Размах диапазона показаний, В (у прибора на 50 В — 100 В)",
        Shch01AmmeterId => "Размах диапазона показаний, А (у шунта 200 А / 75 мВ — 400 А)",
        _ => null,
    };

    public static bool Apply(string id, TrialEquipment target, double? normalizing)
    {
        // The class is parsed before Default runs, so a class the user typed steers the template;
        // for example "Cl. 0,2S" gives 0.2.
        double? kClass = ParseClass(target.AccuracyClass);
        switch (id)
        {
            case SatecId:
                target.Kind = EquipmentKind.Meter;
                Default(target, "SATEC PM130 Plus", "0,5S");
                // The error list is replaced, not merged, so any rows entered earlier are lost.
                // Each frequency row carries its own NominalHz, so there is one frequency limit
                // per nominal frequency.
                target.Errors =
                [
                    new() { Quantity = MeasuredQuantity.Voltage, Form = ErrorForm.Reduced, Value = 0.2 },
                    new() { Quantity = MeasuredQuantity.Frequency, Form = ErrorForm.Relative, Value = 0.02, NominalHz = 50 },
                    new() { Quantity = MeasuredQuantity.Frequency, Form = ErrorForm.Relative, Value = 0.04, NominalHz = 60 },
                    new() { Quantity = MeasuredQuantity.Frequency, Form = ErrorForm.Relative, Value = 0.04, NominalHz = 25 },
                    new() { Quantity = MeasuredQuantity.Frequency, Form = ErrorForm.Relative, Value = 0.04, NominalHz = 400 },
                    new() { Quantity = MeasuredQuantity.PowerFactor, Form = ErrorForm.Relative, Value = 0.2, From = 0.5 },
                    new() { Quantity = MeasuredQuantity.ActivePower, Form = ErrorForm.Relative, Value = 0.5 },
                    new() { Quantity = MeasuredQuantity.VoltageThd, Form = ErrorForm.Relative, Value = 1.5, From = 1 },
                ];
                target.ErrorSource = SatecSource;
                return true;

            case Shch01VoltmeterId:
            case Shch01AmmeterId:
                // Only a class equal to 0.1 (within 1e-6) gives 0.1 percent. A blank class, 0.5 or
                // any other value falls to 0.2, and Default then writes that same figure as the
                // class.
                double kReduced = kClass is not null && Math.Abs(kClass.Value - 0.1) < 1e-6 ? 0.1 : 0.2;
                target.Kind = EquipmentKind.Meter;
                Default(target, "Щ01П", TrialText.Number(kReduced, 1));
                target.Errors =
                [
                    new()
                    {
                        // The voltmeter and ammeter share one branch; only the quantity depends on
                        // the id.
                        Quantity = id == Shch01VoltmeterId ? MeasuredQuantity.DcVoltage : MeasuredQuantity.DcCurrent,
                        Form = ErrorForm.Reduced,
                        Value = kReduced,
                        Normalizing = normalizing is > 0 ? normalizing : null,
                    },
                ];
                target.ErrorSource = Shch01Source;
                return true;

            case CurrentTransformerId:
                // Without a class that can be parsed, the transformer takes 0.5 percent. The class
                // number itself becomes the relative error in percent.
                CurrentTransformer(target, kClass ?? 0.5);
                return true;

            case VoltageTransformerId:
                VoltageTransformer(target, kClass ?? 0.5);
                return true;

            default:
                // An unknown id leaves the target exactly as it was, so the caller can tell from
                // false that nothing was applied.
                return false;
        }
    }

    private static void Default(TrialEquipment target, string name, string accuracyClass)
    {
        // Only blank fields are filled, so a name or class that is already set survives applying
        // the template again.
        if (string.IsNullOrWhiteSpace(target.Name)) target.Name = name;
        if (string.IsNullOrWhiteSpace(target.AccuracyClass)) target.AccuracyClass = accuracyClass;
    }

    private static void CurrentTransformer(TrialEquipment target, double percent)
    {
        target.Kind = EquipmentKind.CurrentTransformer;
        // The same percent limits both the current and the active power, since the transformer's
        // error passes into the power measured through it.
        Default(target, "Трансформатор тока", TrialText.Number(percent, 2));
        target.Errors =
        [
            new() { Quantity = MeasuredQuantity.Current, Form = ErrorForm.Relative, Value = percent },
            new() { Quantity = MeasuredQuantity.ActivePower, Form = ErrorForm.Relative, Value = percent },
        ];
        target.ErrorSource = ClassSource;
    }

    private static void VoltageTransformer(TrialEquipment target, double percent)
    {
        target.Kind = EquipmentKind.VoltageTransformer;
        // As for the current transformer, one percent covers both the voltage and the active
        // power.
        Default(target, "Трансформатор напряжения", TrialText.Number(percent, 2));
        target.Errors =
        [
            new() { Quantity = MeasuredQuantity.Voltage, Form = ErrorForm.Relative, Value = percent },
            new() { Quantity = MeasuredQuantity.ActivePower, Form = ErrorForm.Relative, Value = percent },
        ];
        target.ErrorSource = ClassSource;
    }

    /// <summary>Numeric value of an accuracy class — «0,5», «Cl. 0,2S», «1,0»; null when there is none.</summary>
    public static double? ParseClass(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        // Only the first number in the text is taken: "Cl. 0,2S" yields "0,2". The comma becomes a
        // point, so that parsing with the invariant culture reads it as 0.2. Text with no digits
        // gives null.
        Match match = Regex.Match(text, @"\d+(?:[.,]\d+)?");
        return match.Success
            && double.TryParse(match.Value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double value)
                ? value
                : null;
    }

    /// <summary>Equipment that can be added with one click; the applied template overwrites the errors.</summary>
    public static IReadOnlyList<(string Id, string Caption)> All { get; } =
    [
        (SatecId, "SATEC PM130 Plus — по описанию типа (рег. № 58210-14)"),
        (Shch01VoltmeterId, "Щ01П, вольтметр — по руководству (класс 0,1 или 0,2)"),
        (Shch01AmmeterId, "Щ01П, амперметр с шунтом — по руководству (класс 0,1 или 0,2)"),
        (CurrentTransformerId, "Трансформатор тока — по классу точности"),
        (VoltageTransformerId, "Трансформатор напряжения — по классу точности"),
    ];
}
