/*
 * Holds one alarm entry as an immutable record with value equality over nine fields.
 */
namespace MivoNia.Runtime.Alarms;

public sealed record ActiveAlarm(
    string DeviceId,
    string DeviceName,
    string Code,
    string DisplayCode,
    int Position,
    string Text,
    bool Blocking,
    bool IsDescribed,
    DateTimeOffset Since);
