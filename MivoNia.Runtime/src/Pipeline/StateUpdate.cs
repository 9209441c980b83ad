using MivoNia.Core.Model;
using MivoNia.Runtime.Devices;

namespace MivoNia.Runtime.Pipeline;

/// <summary>
/// One computed state for a device. <see cref="Changes"/> is non-null only
/// for a new poll; for provisional updates it is null.
/// </summary>
public sealed record StateUpdate(
    IDeviceLink Device,
    DeviceRuntimeState State,
    DeviceData Previous,
    DeviceChanges Changes,
    bool AfterGap)
{
    /// <summary>Whether this update stems from a new poll.</summary>
    public bool IsNewPoll => Changes is not null;

    /// <summary>
    /// States computed for other devices, looked up by StateOf; when this is null or lacks the
    /// device, StateOf falls back to device.State.
    /// </summary>
    internal IReadOnlyDictionary<IDeviceLink, DeviceRuntimeState> Processed { get; init; }

    /// <summary>
    /// The most recently computed state of the given device.
    /// </summary>
    public DeviceRuntimeState StateOf(IDeviceLink device) =>
        device != Device
        ? (Processed is not null && Processed.TryGetValue(device, out var state) ? state : device.State)
        : State;
}
