namespace MivoNia.Cloud.Client;

/// <summary>The account's upload backlog: the bytes locally recorded but not yet stored
/// in the cloud, by stream — the "what's missing" view of the generic file store.</summary>
public sealed record BacklogReport(
    long TotalBytes,
    IReadOnlyList<BacklogStream> Streams);

/// <summary>One logger stream's backlog, rendered with the same day-run ranges as the
/// plan so the two views read identically. <paramref name="BytesPerDay"/> is set only
/// when every day's shortfall agrees (the steady state after a resync).</summary>
public sealed record BacklogStream(
    string Stream,
    string Serial,
    long Bytes,
    DateOnly FromDay,
    DateOnly ToDay,
    long? BytesPerDay = null);
