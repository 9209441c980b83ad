#nullable enable
namespace MivoNia.Runtime.Archive
{
    internal sealed record OperatorArchiveItem(
        long EntryId,
        string Source,
        string Text,
        string Target,
        global::System.DateTimeOffset Time,
        global::System.TimeSpan? FastRecording = null,
        string? FastReason = null,
        string? Subject = null,
        global::System.Collections.Generic.IReadOnlyDictionary<string, string>? Fields = null) : ArchiveItem(Time);
}
