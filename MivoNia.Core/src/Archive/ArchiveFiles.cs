namespace MivoNia.Core.Archive;

// A source of archive files behind the readers: Files() gives the paths of one kind whose
// archives fall within the range, and IsWriting() tells which of them are still being written.
public abstract class ArchiveFiles
{
    public abstract IEnumerable<string> Files(string kind, DateTimeOffset from, DateTimeOffset to, string? streamId = null);

    /// <summary>
    /// By default only the suffix marks a file as writing, in any case.
    /// </summary>
    public virtual bool IsWriting(string path) => path.EndsWith(".writing", StringComparison.OrdinalIgnoreCase);

    public static ArchiveFiles Folder(string root) => new ArchiveFolder(root);
}

// The computer's own archive: a folder on disk.
public sealed class ArchiveFolder : ArchiveFiles
{
    public ArchiveFolder(string root) => Root = root;
    public string Root { get; }
    public override IEnumerable<string> Files(string kind, DateTimeOffset from, DateTimeOffset to, string? streamId = null) =>
        ArchiveTrendReader.Files(Root, kind, from, to, streamId);
}

// A source given as a list of files, such as those of an imported document; files that a
// running process still writes can be named in writing.
public sealed class ArchiveFileList : ArchiveFiles
{
    private readonly IReadOnlyList<string> paths;
    private readonly HashSet<string> writing;

    public ArchiveFileList(IEnumerable<string> paths, IEnumerable<string>? writing = null)
    {
        // The list is copied once, so later changes to the caller's sequence are not seen.
        this.paths = paths.ToArray();
        this.writing = new HashSet<string>(writing ?? [], StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The path must match one given in writing exactly, apart from case. The path is not
    /// normalised.
    /// </summary>
    public override bool IsWriting(string path) => writing.Contains(path) || base.IsWriting(path);

    // Each file's header is read to select those of the stream whose day lies in the range,
    // ordered by the time they were created.
    public override IEnumerable<string> Files(string kind, DateTimeOffset from, DateTimeOffset to, string? streamId = null)
    {
        // The range is compared by UTC day, so the day of to counts in full.
        DateOnly first = ArchiveFormat.UtcDay(from), last = ArchiveFormat.UtcDay(to);
        // Only files whose name carries the kind are opened.
        string marker = $".{kind}.";
        return paths
            .Where(path => Path.GetFileName(path).Contains(marker, StringComparison.OrdinalIgnoreCase))
            .Select(path => (path, header: ArchiveTrendReader.Header(path)))
            .Where(item => item.header is not null && item.header.Created != default
                && ArchiveFormat.UtcDay(item.header.Created) is var day && day >= first && day <= last
                && (streamId is null || item.header.StreamId.Equals(streamId, StringComparison.OrdinalIgnoreCase)))
            .OrderBy(item => item.header!.Created.UtcTicks).ThenBy(item => item.path, StringComparer.OrdinalIgnoreCase)
            .Select(item => item.path)
            .ToArray();
    }
}
