#nullable enable
namespace MivoNia.Runtime.Archive
{
    internal sealed record CommandArchiveItem(
        global::MivoNia.Core.Model.DeviceModel Device,
        global::MivoNia.Runtime.Devices.CommandRecord Record) : ArchiveItem(Record.Time);
}
