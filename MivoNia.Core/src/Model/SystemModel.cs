/*
 * Indexes a system's devices by id, ignoring case, and resolves device-plus-input or
 * device-plus-meter pairs through each device's type.
 */
namespace MivoNia.Core.Model;

public sealed class SystemModel(string title, IReadOnlyList<DeviceModel> devices)
{
    /// <summary>
    /// ToDictionary throws when two device ids are equal or differ only in case.
    /// </summary>
    private readonly Dictionary<string, DeviceModel> devicesById = devices.ToDictionary(
        device => device.Id,
        StringComparer.OrdinalIgnoreCase);

    public string Title { get; } = title;

    public IReadOnlyList<DeviceModel> Devices { get; } = devices;

    public DeviceModel? FindDevice(string id) => id is not null && devicesById.TryGetValue(id, out var device) ? device : null;

    public (DeviceModel Device, LoadInputModel Input)? FindInput(string deviceId, string inputId)
    {
        var device = FindDevice(deviceId);
        var input = device?.Type.FindInput(inputId);
        // Returns null unless both the device and the input are found.
        return device is null || input is null ? null : (device, input);
    }

    public (DeviceModel Device, MeterModel Meter)? FindMeter(string deviceId, string meterId)
    {
        var device = FindDevice(deviceId);
        var meter = device?.Type.FindMeter(meterId);
        // Returns null unless both the device and the meter are found.
        return device is null || meter is null ? null : (device, meter);
    }
}
