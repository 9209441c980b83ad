namespace MivoNia.Core.Archive;

// One channel of a node as the header names it — not the console's own description of a node,
// only as much of it as lets a file say what the samples on disk are.
public sealed record ArchiveChannel(string Key, string Title, string Unit);

// A run of registers, given by its start and count, within the header's register block.
public sealed record ArchiveBlock(int Start, int Count);
