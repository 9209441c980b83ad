namespace MivoNia.Runtime.Archive;

using MivoNia.Core.Model;
using MivoNia.Runtime.Devices;

/// <summary>
/// Запись архива: момент времени.
/// </summary>
internal abstract record ArchiveItem(DateTimeOffset Time);

/// <summary>
/// Запись архива: устройство и его состояние в этот момент.
/// </summary>
internal sealed record DeviceArchiveItem(DeviceModel Device, DeviceRuntimeState State, DateTimeOffset Time) : ArchiveItem(Time);
