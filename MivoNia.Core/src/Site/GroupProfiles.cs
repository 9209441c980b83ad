/*
 * Defines the JSON shape of the groups document. A document holds profiles and an optional active
 * profile id, each profile holds groups, and each group lists device inputs, a measurement
 * definition and set-point limits. Devices, inputs and meters are referenced by plain string ids,
 * compared case-insensitively.
 */
using System.Text.Json.Serialization;
using MivoNia.Core.Model;

namespace MivoNia.Core.Site;

// Versioned JSON schema of mivonia-groups.json.

public sealed class GroupsDocument
{
    public const string FormatName = "mivonia-groups";

    public string Format { get; set; } = FormatName;
    public int FormatVersion { get; set; } = 1;
    /// <summary>null = no active profile.</summary>
    public string? ActiveProfile { get; set; }
    public List<GroupProfile> Profiles { get; set; } = new();

    /// <summary>
    /// Returns the first profile whose Id equals id ignoring case, or null. ComplexRules.Apply
    /// removes profiles by the same comparison, so both agree on which profile an id names.
    /// </summary>
    public GroupProfile? FindProfile(string id)
        => Profiles.FirstOrDefault(profile => profile.Id.Equals(id, StringComparison.OrdinalIgnoreCase));
}

public sealed class GroupProfile
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public List<GroupDefinition> Groups { get; set; } = new();
}

public sealed class GroupDefinition
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Policy { get; set; } = "nearest";
    public List<InputRef> Inputs { get; set; } = new();
    public GroupMeasurementDefinition Measurement { get; set; } = new();
    public GroupSettings Settings { get; set; } = new();
}

public sealed class InputRef
{
    public string Device { get; set; } = string.Empty;    // device Id
    public string Input { get; set; } = string.Empty;    // input id
    /// <summary>
    /// Key keeps the original casing while Matches ignores it, so two references that match can
    /// still have different Keys.
    /// </summary>
    public string Key => Device + "/" + Input;
    public bool Matches(string device, string input)
        => Device.Equals(device, StringComparison.OrdinalIgnoreCase)
        && Input.Equals(input, StringComparison.OrdinalIgnoreCase);
}

public sealed class MeterRef
{
    public string Device { get; set; } = string.Empty;
    public string Meter { get; set; } = string.Empty;
    public string Key => Device + "/" + Meter;
    /// <summary>
    /// ComplexRules uses this to skip a meter it has already collected, comparing device and meter
    /// ids case-insensitively.
    /// </summary>
    public bool Matches(MeterRef other)
        => Device.Equals(other.Device, StringComparison.OrdinalIgnoreCase)
        && Meter.Equals(other.Meter, StringComparison.OrdinalIgnoreCase);
}

public sealed class GroupMeasurementDefinition
{
    /// <summary>
    /// Stores the MeasurementModes key text rather than the enum, so reading it back goes through
    /// TryParse.
    /// </summary>
    public string Mode { get; set; } = "none";   // none | single | sum
    public MeterRef? Reference { get; set; }
    public List<MeterRef> Meters { get; set; } = new();
}

public sealed class GroupSettings
{
    /// <summary>
    /// Unlike the optional ceilings below, this limit is not nullable and defaults to 0.
    /// </summary>
    public double MaxSetpointKw { get; set; }
    // Asymmetric reactive ceilings; null reads as 0.
    public double? MaxInductiveKvar { get; set; }
    public double? MaxCapacitiveKvar { get; set; }
    public double? MaxSetpointKva { get; set; }
    public double? StepKvar { get; set; }

    /// <summary>The reactive ceiling of this group in the sense of the setpoint.</summary>
    public double MaxReactiveKvar(LoadKind kind) => kind switch
    {
        LoadKind.Inductive => MaxInductiveKvar ?? 0,
        LoadKind.Capacitive => MaxCapacitiveKvar ?? 0,
        _ => 0,                     // any other kind: no reactive ceiling
    };
    public double StepKw { get; set; } = 1.0;
    public bool CompensateLostSteps { get; set; } = true;
    // Quick setpoints, kW.
    public List<double>? QuickSetpointsKw { get; set; }
}
