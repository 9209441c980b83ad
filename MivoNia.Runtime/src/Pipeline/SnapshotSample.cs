using MivoNia.Runtime.Devices;

namespace MivoNia.Runtime.Pipeline;

/// <summary>One append-only sample of a device's state.</summary>
public sealed record SnapshotSample(DateTimeOffset Time, long Sequence, DeviceRuntimeState State)
{
    /// <summary>The measured data of this sample.</summary>
    public Core.Model.DeviceData Data => State.Data;
}
