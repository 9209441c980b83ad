namespace MivoNia.Core.Archive;

// A run of registers, given by its start and count, within the header's register block.
public sealed record ArchiveBlock(int Start, int Count);
