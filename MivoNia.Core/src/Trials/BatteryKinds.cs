namespace MivoNia.Core.Trials;

/// <summary>The engine's defaults for a battery kind: rated cell voltage,
/// end cell voltage, rate in hours, reference temperature °C.</summary>
public sealed record BatteryDefaults(double CellV, double EndCellV, double Hours, double ReferenceC);

/// <summary>Operating temperature recommended by the normative document for a battery kind.
/// <paramref name="Source"/> names the clause itself.</summary>
public sealed record BatteryTemperatureRange(double MinC, double MaxC, string Text, string Source)
{
    /// <summary>Whether the temperature lies in the range the normative document recommends.</summary>
    public bool Contains(double temperatureC) =>
        temperatureC >= MinC - 1e-9 && temperatureC <= MaxC + 1e-9;
}

/// <summary>What belongs to each battery kind beyond the numbers the engine takes.</summary>
public static class BatteryKinds
{
    /// <summary>The kind as the UI writes it. VRLA is the term in use («AGM, gel»): the
    /// standard's own word «регулирующий» is not natural Russian.</summary>
    public static string Caption(BatteryKind kind) => kind switch
    {
        BatteryKind.LeadAcidVrla => "свинцово-кислотная с регулирующим клапаном (VRLA: AGM, гель)",
        BatteryKind.NickelCadmium => "никель-кадмиевая",
        BatteryKind.LithiumIon => "литий-ионная",
        _ => "свинцово-кислотная открытая"
    };

    /// <summary>The engine's own defaults for a kind: VRLA shares the open lead battery's
    /// row, NiCd and Li-ion have their own.</summary>
    public static BatteryDefaults Defaults(BatteryKind kind) => kind switch
    {
        BatteryKind.NickelCadmium => new(1.2, 1.0, 5.0, 20),
        BatteryKind.LithiumIon => new(3.2, 2.5, 5.0, 25),
        _ => new(2.0, 1.8, 10.0, 20)
    };

    /// <summary>Only lead batteries are corrected for temperature.</summary>
    public static bool CorrectsTemperature(BatteryKind kind) =>
        kind == BatteryKind.LeadAcidVented || kind == BatteryKind.LeadAcidVrla;

    /// <summary>Operating temperature each normative document prescribes.</summary>
    public static BatteryTemperatureRange TemperatureRange(BatteryKind kind) => kind switch
    {
        BatteryKind.LeadAcidVrla => new BatteryTemperatureRange(18, 27,
            "18…27 °C", "ГОСТ Р МЭК 60896-21-2013, 6.11.4"),
        BatteryKind.NickelCadmium => new BatteryTemperatureRange(15, 25,
            "(20 ± 5) °C", "ГОСТ Р МЭК 60623-2019, 7.3.2.1"),
        BatteryKind.LithiumIon => new BatteryTemperatureRange(20, 30,
            "(25 ± 5) °C", "ГОСТ Р МЭК 62620-2016, 6.3.1"),
        _ => new BatteryTemperatureRange(15, 30, "15…30 °C", "ГОСТ Р МЭК 60896-11-2015, 14.3")
    };

    /// <summary>The range that actually applies to a test: the RD 34 correction method
    /// brings its own range, otherwise the kind's range applies.</summary>
    public static BatteryTemperatureRange TemperatureRange(GensetPassport passport) =>
        passport.CorrectionMethod == BatteryCorrection.Rd34
            ? new BatteryTemperatureRange(5, 45, "5…45 °C", "РД 34.50.502-91, табл. 7")
            : TemperatureRange(passport.BatteryKind);

    /// <summary>
    /// Any method other than Rd34 gets the IEC 60896-11 caption. This matches
    /// TemperatureRange(passport), where only Rd34 brings its own range.
    /// </summary>
    public static string CorrectionCaption(BatteryCorrection method) => method == BatteryCorrection.Rd34
        ? "РД 34.50.502-91 — к 20 °C по средней температуре за разряд"
        : "ГОСТ Р МЭК 60896-11 — по температуре в начале разряда";

    /// <summary>
    /// Caption, Defaults and TemperatureRange send any kind they do not name to the open lead row.
    /// A kind added here therefore reads as open lead, with defaults 2.0, 1.8, 10 h and 20 °C,
    /// until it gets branches of its own.
    /// </summary>
    public static IReadOnlyList<BatteryKind> All { get; } =
    [
        BatteryKind.LeadAcidVented, BatteryKind.LeadAcidVrla,
        BatteryKind.NickelCadmium, BatteryKind.LithiumIon
    ];
}

/// <summary>
/// The norm row a battery test is judged against.
/// </summary>
/// <remarks>
/// The requirement depends on the battery kind: for a built-in norm set the protocol carries
/// the clause the normative document requires for the kind the passport chose. A norm set
/// that is not built in keeps its own rows as they are.
/// </remarks>
public static class BatteryCriteria
{
    /// <summary>The clause a built-in battery norm set requires for a kind; <see langword="null"/>
    /// when the set names none for that kind.</summary>
    public static string? Requirement(string normSetId, BatteryKind kind) => normSetId switch
    {
        // new single-element test: open lead battery and regulated-valve (VRLA)
        "battery-new-1" => kind == BatteryKind.LeadAcidVented
            ? "ГОСТ Р МЭК 60896-11-2015, 14.10"
            : kind == BatteryKind.LeadAcidVrla ? "ГОСТ Р МЭК 60896-22-2015, табл. 15" : null,
        // new battery, five-hour discharge
        "battery-new-5" => kind switch
        {
            BatteryKind.LeadAcidVented => "ГОСТ Р МЭК 60896-11-2015, 14.10",
            BatteryKind.NickelCadmium => "ГОСТ Р МЭК 60623-2019, табл. 5",
            BatteryKind.LithiumIon => "ГОСТ Р МЭК 62620-2016, табл. 2",
            _ => null
        },
        // in service: only the open lead battery has a clause of its own
        "battery-service" => kind == BatteryKind.LeadAcidVented
            ? "РД 34.50.502-91, табл. 8" : null,
        _ => null
    };

    /// <summary>
    /// The set's capacity row as it applies to the chosen kind: for a built-in set the clause
    /// the normative document requires replaces the row's own reference. Any other set's row
    /// is returned as it is.
    /// </summary>
    public static NormRow? CapacityRow(NormSet norms, BatteryKind kind)
    {
        // The capacity row is looked up with any direction and the Other step class.
        var row = norms.Find(TrialIndicator.BatteryCapacity, NormDirection.Any, StepSizeClass.Other);
        // A missing row gives null, and a set that is not built in keeps its row as it is.
        if (row is null || !norms.BuiltIn) return row;
        // A kind the set names no clause for keeps the row's own reference, for example
        // "battery-service" with a nickel-cadmium battery.
        if (Requirement(norms.Id, kind) is not { } reference) return row;
        // Only the value returned by Clone gets the new reference; the row the set returned is not
        // written to.
        var result = row.Clone();
        result.Reference = reference;
        return result;
    }
}
