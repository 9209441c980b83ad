namespace MivoNia.Core.Archive;

// Recovery of a file whose writing did not reach its end: every record with a correct frame is
// kept, and whatever follows the last one is cut off.
public sealed record RecoveredArchiveFile(string Path, long DroppedBytes, bool Damaged);

public static class ArchiveRecovery
{
    // The directory is walked whole. Files of the live session, given in skip, are left alone;
    // a file that cannot be opened is left for the next start.
    public static IReadOnlyList<RecoveredArchiveFile> FinalizeIncomplete(string root, IReadOnlySet<string>? skip = null)
    {
        var files = new List<RecoveredArchiveFile>();
        if (!Directory.Exists(root)) return files;

        foreach (string writing in Directory.EnumerateFiles(root, "*.writing", SearchOption.AllDirectories))
        {
            // Paths are compared in full form, so skip must hold full paths. Matching follows
            // skip's own comparer.
            if (skip is not null && skip.Contains(Path.GetFullPath(writing))) continue;
            try { files.Add(Recover(writing)); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
        }
        return files;
    }

    public static RecoveredArchiveFile Recover(string path)
    {
        long valid;
        long length;
        try
        {
            using (var reader = ArchiveFileReader.Open(path))
            {
                // Reading to the end leaves ValidLength at the end of the last record whose frame
                // checks out.
                foreach (ArchiveRecord _ in reader.ReadRecords()) { }
                valid = reader.ValidLength;
                length = reader.FileLength;
            }
        }
        catch (InvalidDataException)
        {
            // A file whose header cannot be read is kept whole under another name, and nothing is
            // cut.
            return new RecoveredArchiveFile(Rename(path, ".damaged"), 0, true);
        }

        if (length > valid)
        {
            // FileShare.None makes the cut fail with IOException while another process holds the
            // file. FinalizeIncomplete then leaves the file for the next start.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.None);
            stream.SetLength(valid);
        }

        // A file of 1,000 bytes with 940 valid reports 60 dropped.
        return new RecoveredArchiveFile(Rename(path, ".archive"), length - valid, false);
    }

    // A file gets its final name only once it is complete: `.archive` names only the files that
    // are ready. An existing file is never overwritten; a number is added to the name instead.
    internal static string Rename(string path, string extension)
    {
        // A path without the suffix gets the extension added to its whole name.
        string value = path.EndsWith(".writing", StringComparison.OrdinalIgnoreCase)
            ? path[..^".writing".Length]
            : path;
        string name = value + extension;
        // If x.archive exists, x-2.archive is tried, then x-3.archive, and so on.
        for (int unique = 2; File.Exists(name); unique++)
            name = $"{value}-{unique}{extension}";
        File.Move(path, name);
        return name;
    }
}
