#nullable enable
namespace MivoNia.Runtime.Archive
{
    internal sealed record CommandArchiveItem : ArchiveItem
    {
        public global::MivoNia.Core.Model.DeviceModel Device { get; init; }
        public global::MivoNia.Runtime.Devices.CommandRecord Record { get; init; }

        public void Deconstruct(out global::MivoNia.Core.Model.DeviceModel Device, out global::MivoNia.Runtime.Devices.CommandRecord Record)
        {
            Device = this.Device;
            Record = this.Record;
        }
    }
}
