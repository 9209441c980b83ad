/*
 * Reads archived state items for one stream by resolving a root folder into archive files and
 * passing a look-back window along, and decides whether two headers share one record layout.
 */
namespace MivoNia.Core.Archive;

public static partial class ArchiveStateReader
{
    public static readonly TimeSpan LookBack = TimeSpan.FromSeconds(200);
    private static readonly TimeSpan Margin = TimeSpan.FromSeconds(10);

    public static IEnumerable<ArchiveStateItem> Read(string root, string streamId, DateTimeOffset from, DateTimeOffset to, TimeSpan lookBack, CancellationToken cancellationToken = default) => Read(ArchiveFiles.Folder(root), streamId, from, to, lookBack, cancellationToken);

    /// <summary>
    /// True only when a previous header exists and kind, register count and channel keys all match,
    /// with keys compared ordinally and in order.
    /// </summary>
    private static bool SameLayout(ArchiveHeader previous, ArchiveHeader current) =>
        previous != null && previous.Kind == current.Kind && previous.RegisterCount == current.RegisterCount &&
        previous.Channels.Select(channel => channel.Key).SequenceEqual(current.Channels.Select(channel => channel.Key), StringComparer.Ordinal);

}
