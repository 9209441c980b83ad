/*
 * Bundles an archive stream's identity, header and parameters, and derives display text that
 * distinguishes group streams from device streams.
 */
namespace MivoNia.Presentation.Archive;

public sealed record ArchiveStreamInfo(
    string StreamId,
    string Title,
    bool IsGroup,
    MivoNia.Core.Archive.ArchiveHeader Header,
    System.Collections.Generic.IReadOnlyList<MivoNia.Core.Archive.ArchiveParameter> Parameters)
{
    /// <summary>
    /// Group streams get a suffix after Title; others show Title unchanged.
    /// </summary>
    public string Label => IsGroup ? $"{Title} (группа)" : Title;

    public string Kind => IsGroup ? "Группа" : "Устройство";
}
