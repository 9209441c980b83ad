/*
 * Holds the closing data of a trial, from finish time and outcome to end conditions and
 * after-trial battery readings, which TrialFileWriter.Complete serializes as the last JSON section
 * before the unhashed checksum section.
 */
namespace MivoNia.Core.Trials;
#pragma warning disable CS1591

/// <summary>
/// Завершение испытания: дописывается в файл перед финальной контрольной суммой.
/// </summary>
public sealed class TrialCompletion
{
    public DateTimeOffset Finished { get; set; }

    public TrialOutcome Outcome { get; set; } = new();

    public AmbientConditions? ConditionsEnd { get; set; }

    public double? BatteryTemperatureEndC { get; set; }

    public List<BatteryTemperatureReading>? BatteryTemperatureReadings { get; set; }

    public List<double?>? CellVoltagesAfter { get; set; }

    public List<double?>? ElectrolyteDensityAfter { get; set; }
}
#pragma warning restore CS1591
