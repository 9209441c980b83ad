/*
 * Enumerations for site measurement modes and trigger settings. The three trigger enums are read
 * and written in JSON as member names, while MeasurementMode uses the default numeric form.
 */
using System.Text.Json.Serialization;

namespace MivoNia.Core.Site;

public enum MeasurementMode { None, Single, Sum }

[JsonConverter(typeof(JsonStringEnumConverter<TriggerCondition>))]
public enum TriggerCondition { Below, Above, Outside }

[JsonConverter(typeof(JsonStringEnumConverter<TriggerPhases>))]
public enum TriggerPhases { Any, All, Average }

[JsonConverter(typeof(JsonStringEnumConverter<TriggerQuantity>))]
public enum TriggerQuantity { P, Q, S, ULine, UPhase, I, F, PF, UDc, IDc }
