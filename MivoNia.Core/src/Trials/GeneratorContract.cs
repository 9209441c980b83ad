/*
 * Enumerations for generator trials: transient method, power duty, drive kind, power correction
 * method and load step size. All but StepSizeClass appear in JSON as member names.
 */
using System.Text.Json.Serialization;

namespace MivoNia.Core.Trials;

[JsonConverter(typeof(JsonStringEnumConverter<TransientMethod>))]
public enum TransientMethod
{
    Iso8528,

    Gost31540,

    Gost54073,

    DirectCurrent,

    Battery,
}

[JsonConverter(typeof(JsonStringEnumConverter<PowerDuty>))]
public enum PowerDuty { Prime, Standby, Emergency }
[JsonConverter(typeof(JsonStringEnumConverter<DriveKind>))]
public enum DriveKind { Diesel, GasPiston, GasTurbine }
[JsonConverter(typeof(JsonStringEnumConverter<PowerCorrectionMethod>))]
public enum PowerCorrectionMethod { None, ManufacturerTable, Iso3046 }

/// <summary>Sizes of load steps.</summary>
public enum StepSizeClass
{
    /// <summary>
    /// Other is zero, so an unset value reads as Other; with no converter attribute it is written
    /// to JSON as a number.
    /// </summary>
    Other,

    Full,

    Half,
}
