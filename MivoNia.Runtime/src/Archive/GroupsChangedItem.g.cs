#nullable enable
namespace MivoNia.Runtime.Archive
{
    internal sealed record GroupsChangedItem(global::System.Collections.Generic.IReadOnlySet<string> GroupIds, global::System.DateTimeOffset Time) : ArchiveItem(Time);
}
