using MivoNia.Core.Archive;

namespace MivoNia.Runtime.Archive;

/// <summary>One trend recorder to create (module 23 §8): a target's stream id, a title for diagnostics, and the trend numbers.</summary>
public sealed record TrendSource(string StreamId, string Title, bool IsGroup, IReadOnlyList<TrendChannel> Channels);
