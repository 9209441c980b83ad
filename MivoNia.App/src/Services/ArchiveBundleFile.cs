/*
 * Pairs a source path with an entry name and a size.
 */
namespace MivoNia.App.Services;

public sealed record ArchiveBundleFile(string Source, string Entry, long Size);
