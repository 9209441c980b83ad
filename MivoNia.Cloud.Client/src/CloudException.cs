using System.Net;

namespace MivoNia.Cloud.Client;

/// <summary>
/// A refusal or failure of the cloud. <see cref="Reason"/> is the word the caller acts on
/// (<c>network</c>, <c>server</c>, <c>http</c>, <c>format</c>, <c>limit</c>, <c>conflict</c>,
/// <c>diverged</c>, <c>module</c>, <c>hold</c>, <c>time</c>…); the message is shown as it is.
/// </summary>
public sealed class CloudException(
    string message, string reason, HttpStatusCode? statusCode = null, string? module = null, Exception? inner = null)
    : Exception(message, inner)
{
    public string Reason { get; } = reason;

    /// <summary>The HTTP status of the answer; null when none came (network).</summary>
    public HttpStatusCode? StatusCode { get; } = statusCode;

    /// <summary>The module serial a refusal is about.</summary>
    public string? Module { get; } = module;

    /// <summary>The cloud's stored offset of the file (on <c>conflict</c>).</summary>
    public long? Stored { get; init; }

    /// <summary>Whether the cloud's copy of the file is complete (on <c>conflict</c>).</summary>
    public bool? Complete { get; init; }

    /// <summary>The day from which the stream is held (on <c>hold</c>).</summary>
    public DateOnly? Day { get; init; }

    public bool IsHold => Reason == "hold";

    public bool IsNetwork => Reason == "network";
}
