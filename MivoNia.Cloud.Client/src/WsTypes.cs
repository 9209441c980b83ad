using System;
using System.Collections.Generic;

namespace MivoNia.Cloud.Client;

/// The error envelope the server emits on the wire: `{ "error": "<code>"[, "reason": "<word>"]
/// [, fields] }`.
public sealed record CloudError(string Error, string Reason, string? Module = null, long? Stored = null,
    bool? Complete = null, DateOnly? Day = null);

/// One row of the pending answer: a stream stored but not completed, with its day.
public sealed record HeldStream(string Stream, DateOnly Day, string? Serial = null);

/// <summary>
/// Read as { "held": [ ... ] } under CloudJson. A reply without "held" leaves Held null, not empty.
/// </summary>
public sealed record BacklogAnswer(IReadOnlyList<HeldStream> Held);
