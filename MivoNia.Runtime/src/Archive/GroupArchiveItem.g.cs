#nullable enable
namespace MivoNia.Runtime.Archive
{
    internal sealed record GroupArchiveItem(
        string GroupId,
        string GroupName,
        global::System.Collections.Generic.IReadOnlyList<string> DeviceIds,
        double?[]? Detail,
        double?[]? Trend,
        string ValuesSource,
        global::System.DateTimeOffset Time,
        bool HasData = true,
        global::MivoNia.Core.Model.PowerValues? Values = null,
        global::System.Collections.Generic.IReadOnlyList<string>? InputKeys = null,
        global::System.Collections.Generic.IReadOnlyList<string>? MeterTitles = null,
        global::System.Collections.Generic.IReadOnlyList<string>? DeviceTitles = null,
        global::System.Collections.Generic.IReadOnlyList<global::MivoNia.Core.Model.LoadKind>? Kinds = null,
        global::MivoNia.Runtime.Archive.ComparedBlock? Block = null,
        global::System.Collections.Generic.IReadOnlyList<string>? DeviceSerials = null) : ArchiveItem(Time)
    {
        public global::MivoNia.Runtime.Archive.ComparedBlock Measurement => Block ?? global::MivoNia.Runtime.Archive.ComparedBlock.Alternating;
    }
}
