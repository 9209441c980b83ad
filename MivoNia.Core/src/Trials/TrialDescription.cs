/*
 * Defines the description that TrialFileWriter.Create serializes as the first JSON section right
 * after the file prefix, together with a battery temperature sample record and a record of an
 * earlier droop measurement. Nullable properties may stay null, while the defaults keep the
 * string, list and nested object properties non-null on a new instance.
 */
namespace MivoNia.Core.Trials;
#pragma warning disable CS1591

/// <summary>
/// Отсчет температуры аккумуляторной батареи по времени испытания.
/// </summary>
public sealed record BatteryTemperatureReading(double TimeS, double TemperatureC);

/// <summary>
/// Описание испытания, записывается в файл первым разделом.
/// </summary>
public sealed class TrialDescription
{
    public const string FormatName = "mivonia-trial";

    /// <summary>
    /// Format starts as FormatName and FormatVersion as 1; both live inside the JSON and are
    /// separate from the binary container version in the file prefix, which is the one
    /// TrialFileReader checks.
    /// </summary>
    public string Format { get; set; } = FormatName;

    public int FormatVersion { get; set; } = 1;

    public string AppVersion { get; set; } = string.Empty;

    public DateTimeOffset Started { get; set; }

    public Guid TrialId { get; set; }

    public string ProtocolNumber { get; set; } = string.Empty;

    public string? Workstation { get; set; }

    public string SiteName { get; set; } = string.Empty;

    public string ConfigurationFingerprint { get; set; } = string.Empty;

    public List<TrialModule> Modules { get; set; } = new();

    public string GroupName { get; set; } = string.Empty;

    public bool? RefreshCounted { get; set; }

    public bool? Demo { get; set; }

    public string? Customer { get; set; }

    public string? Place { get; set; }

    public string? TestKind { get; set; }

    public string? TestPurpose { get; set; }

    /// <summary>
    /// Питание вентиляторов нагрузочного комплекса; <c>null</c> — не задано.
    /// </summary>
    public FanSupply? FanSupply { get; set; }

    public TrialRequisites? Requisites { get; set; }

    public double? DcStepVoltageV { get; set; }

    public bool? ChargerDisconnected { get; set; }

    public double? BatteryTemperatureC { get; set; }

    public List<double?>? CellVoltagesBefore { get; set; }

    public PriorDroop? PriorDroop { get; set; }

    public bool UseCorrectedRating { get; set; }

    public AmbientConditions? ConditionsStart { get; set; }

    public TrialProgram Program { get; set; } = new();

    public GensetPassport Passport { get; set; } = new();

    public TrialPerson? Tester { get; set; }

    public TrialPerson? CustomerRepresentative { get; set; }

    public string? Notes { get; set; }

    public NormSet Norms { get; set; } = new();

    public TrialInterruption Interruption { get; set; } = new();

    public List<TrialEquipment> Equipment { get; set; } = new();

    public List<string> Warnings { get; set; } = new();

    public List<string> Sources { get; set; } = new();
}

/// <summary>
/// Зафиксированное провисание с указанием документа.
/// </summary>
public sealed record PriorDroop(double Percent, string ProtocolNumber, DateTimeOffset Measured)
{
    /// <summary>
    /// Builds the citation text from the protocol number and the measurement moment converted to
    /// local time, formatted as two-digit day, two-digit month and four-digit year with
    /// TextFormat.Culture; because of the local conversion the printed day can differ from the UTC
    /// day of Measured.
    /// </summary>
    public string Source =>
        "в испытании № " + ProtocolNumber + " от " +
        Measured.LocalDateTime.ToString("dd.MM.yyyy", TextFormat.Culture);
}
#pragma warning restore CS1591
