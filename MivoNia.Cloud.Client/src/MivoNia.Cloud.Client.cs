/*
 * Signs and sends this laptop's HTTP requests to the cloud, and turns failed answers into
 * CloudException. The static calls (registration, latest program, public profile) use the
 * HttpClient directly, unsigned. The instance calls go through SendSignedAsync, which builds a
 * fresh signed message per attempt and updates the shared clock offset from each response's Date
 * header. It resends once when a time-reason 401 arrives and the offset is non-zero. Uploads may
 * pass a ByteThrottle, which ThrottledContent consults piece by piece, so concurrent sends share
 * one byte budget; CloudStatus is a plain record of sync state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace MivoNia.Cloud.Client;

/// <summary>
/// One laptop's connection to the cloud. Keeps the device key, signs every
/// request and follows the cloud's clock when the two drift apart.
/// </summary>
public sealed class CloudConnection
{
    private HttpClient http;
    private LaptopKey key;
    private readonly TimeProvider clock;
    /// <summary>
    /// Held as ticks in a long so Interlocked can read and replace it atomically while several
    /// requests run at once; zero means no correction is applied.
    /// </summary>
    private long offsetTicks;

    public CloudConnection(HttpClient http, string laptopId, LaptopKey key, TimeProvider? time = null)
    {
        this.http = http;
        this.key = key;
        clock = time ?? TimeProvider.System;
        LaptopId = laptopId;
    }

    public string LaptopId { get; }

    /// <summary>The cloud's clock minus ours, learnt from HTTP <c>Date</c>.</summary>
    public TimeSpan ClockOffset => TimeSpan.FromTicks(Interlocked.Read(ref offsetTicks));

    /// <summary>The server address.</summary>
    public Uri? Address => http.BaseAddress;

    /// <summary>
    /// Registers the laptop with email and password. Generates the device
    /// key, registers its public half and returns both — the key stays with
    /// the caller.
    /// </summary>
    public static async Task<(RegisterResponse Response, LaptopKey Key)> RegisterAsync(
        HttpClient http, string email, string password, string code, string computer,
        string windowsUser, string appVersion, CancellationToken token = default)
    {
        // The key pair is made first because its public half travels in the request; the catch
        // disposes it on any failure, cancellation included, so only a successful call hands the
        // key to the caller.
        var key = LaptopKey.Create();
        try
        {
            var request = new RegisterRequest(
                email, password, code, key.PublicKey, computer, windowsUser, appVersion);
            using var response = await Send(() => http.PostAsJsonAsync(
                "/api/laptops/register", request, CloudJson.Options, token), token).ConfigureAwait(false);
            await ThrowIfFailedAsync(response, token).ConfigureAwait(false);
            var body = await response.Content.ReadFromJsonAsync<RegisterResponse>(CloudJson.Options, token)
                .ConfigureAwait(false);
            // A body that deserializes to null is treated as a format error rather than as a
            // success with no data.
            return body is null
                ? throw new CloudException("Облако ответило непонятно.", "format")
                : (body, key);
        }
        catch
        {
            key.Dispose();
            throw;
        }
    }

    /// <summary>
    /// The newest program release for a program edition, or
    /// <see langword="null"/> when there is none.
    /// </summary>
    public static async Task<ProgramRelease?> LatestProgramAsync(
        HttpClient http, string edition, CancellationToken token = default)
    {
        using var response = await Send(() => http.GetAsync(
            "/api/program/latest?edition=" + Uri.EscapeDataString(edition), token), token).ConfigureAwait(false);
        // A 204 returns null before any body is read; every other status goes through
        // ThrowIfFailedAsync.
        if (response.StatusCode == HttpStatusCode.NoContent)
        {
            return null;
        }

        await ThrowIfFailedAsync(response, token).ConfigureAwait(false);
        // A success whose JSON body is literally null also yields null here, unlike the other
        // calls, which throw.
        return await response.Content.ReadFromJsonAsync<ProgramRelease>(CloudJson.Options, token)
            .ConfigureAwait(false);
    }

    public static async Task<PublicProfileResponse> PublicProfileAsync(
        HttpClient http, PublicProfileRequest request, CancellationToken token = default)
    {
        using var response = await Send(() => http.PostAsJsonAsync(
            "/api/public/profile", request, CloudJson.Options, token), token).ConfigureAwait(false);
        await ThrowIfFailedAsync(response, token).ConfigureAwait(false);
        return await response.Content.ReadFromJsonAsync<PublicProfileResponse>(CloudJson.Options, token)
            .ConfigureAwait(false) ?? throw new CloudException("Облако ответило непонятно.", "format");
    }

    /// <summary>
    /// SendJsonAsync throws on a null body, so this nullable result comes back filled or not at
    /// all.
    /// </summary>
    public async Task<LaptopInfo?> MeAsync(CancellationToken token = default)
        => await SendJsonAsync<LaptopInfo>(HttpMethod.Get, "/api/laptops/me", null, token).ConfigureAwait(false);

    public async Task RevokeAsync(CancellationToken token = default)
    {
        // No query and no body: the signature still covers the hash of empty content.
        using var response = await SendSignedAsync(
            HttpMethod.Post, "/api/laptops/me/revoke", [], null, token).ConfigureAwait(false);
        await ThrowIfFailedAsync(response, token).ConfigureAwait(false);
    }

    /// <summary>
    /// Of the files this laptop holds, which ones the cloud already has.
    /// </summary>
    public Task<FileStatusResponse?> FileStatusAsync(
        IReadOnlyList<FileProbe> files, CancellationToken token = default)
        => SendJsonAsync<FileStatusResponse>(HttpMethod.Post, "/api/files/status",
            JsonSerializer.SerializeToUtf8Bytes(new FileStatusRequest(files), CloudJson.Options), token);

    /// <summary>
    /// Writes bytes at an offset. <paramref name="final"/> closes the file
    /// and supplies its whole-file hash.
    /// </summary>
    public async Task<AppendResponse> AppendAsync(
        string fileKey, CloudFileKind kind, long offset, bool final,
        string? fileSha256, byte[] chunk, ByteThrottle? throttle = null,
        CancellationToken token = default)
    {
        // Numbers are written in invariant culture and the kind as its lower-cased enum name, so
        // the signed text does not depend on the machine's culture settings.
        List<KeyValuePair<string, string>> query =
        [
            new("key", fileKey),
            new("kind", kind.ToString().ToLowerInvariant()),
            new("offset", offset.ToString(CultureInfo.InvariantCulture)),
            new("final", final ? "1" : "0"),
        ];
        // The hash is added only when given; this list, in this order, goes to Build for both the
        // URL and the canonical string.
        if (fileSha256 is not null)
        {
            query.Add(new("sha256", fileSha256));
        }

        using var response = await SendSignedAsync(
            HttpMethod.Put, "/api/files", query, chunk, token, throttle).ConfigureAwait(false);
        await ThrowIfFailedAsync(response, token).ConfigureAwait(false);
        return await response.Content.ReadFromJsonAsync<AppendResponse>(CloudJson.Options, token)
            .ConfigureAwait(false) ?? throw new CloudException("Облако ответило непонятно.", "format");
    }

    public Task<BacklogAnswer?> BacklogAsync(BacklogReport report, CancellationToken token = default)
        => SendJsonAsync<BacklogAnswer>(HttpMethod.Post, "/api/laptops/backlog",
            JsonSerializer.SerializeToUtf8Bytes(report, CloudJson.Options), token);

    /// <summary>
    /// The latest profiles for the given IDEs.
    /// </summary>
    public Task<ProfilesResponse?> LatestProfilesAsync(
        IReadOnlyList<string> ides, CancellationToken token = default)
        => SendJsonAsync<ProfilesResponse>(HttpMethod.Post, "/api/profiles/latest",
            JsonSerializer.SerializeToUtf8Bytes(new ProfilesRequest(ides), CloudJson.Options), token);

    /// <summary>
    /// The bytes are returned as they arrive; unlike SendJsonAsync, nothing is parsed as JSON.
    /// </summary>
    public async Task<byte[]?> ProfileFileAsync(int fileId, CancellationToken token = default)
    {
        using var response = await SendSignedAsync(
            HttpMethod.Get, "/api/profiles/file/" + fileId.ToString(CultureInfo.InvariantCulture), [], null, token)
            .ConfigureAwait(false);
        await ThrowIfFailedAsync(response, token).ConfigureAwait(false);
        return await response.Content.ReadAsByteArrayAsync(token).ConfigureAwait(false);
    }

    // ----- transport -----

    internal async Task<T?> SendJsonAsync<T>(
        HttpMethod method, string path, byte[]? body, CancellationToken token = default)
    {
        // No query pairs: any parameters for these calls travel in the JSON body.
        using var response = await SendSignedAsync(method, path, [], body, token).ConfigureAwait(false);
        await ThrowIfFailedAsync(response, token).ConfigureAwait(false);
        return await response.Content.ReadFromJsonAsync<T>(CloudJson.Options, token).ConfigureAwait(false)
            ?? throw new CloudException("Облако ответило непонятно.", "format");
    }

    /// <summary>
    /// Sends one signed request. A <c>time</c>-reason 401 means our clock has
    /// moved too far — sync once off the response's own <c>Date</c> and
    /// retry; a second 401 (or any other one) is handed back as is. The
    /// response must be disposed by the caller.
    /// </summary>
    private async Task<HttpResponseMessage> SendSignedAsync(
        HttpMethod method, string path, IReadOnlyList<KeyValuePair<string, string>> query,
        byte[]? body, CancellationToken token, ByteThrottle? throttle = null)
    {
        // The loop runs at most twice: attempt 0 may continue, and attempt 1 always returns
        // whatever came back.
        for (var attempt = 0; ; attempt++)
        {
            // Build runs inside the lambda so each attempt gets a new message, nonce, timestamp
            // and signature; HttpClient refuses to send the same HttpRequestMessage twice.
            var response = await Send(() => http.SendAsync(Build(method, path, query, body, throttle), token), token)
                .ConfigureAwait(false);
            // Runs on every response, success or not, so the retry's Build already uses the offset
            // learnt from this Date.
            Synchronize(response);
            if (attempt == 0 && response.StatusCode == HttpStatusCode.Unauthorized)
            {
                // Reading the body to find the reason drains the content, which is why it is
                // rebuilt below when the response is handed back.
                var consumed = await response.Content.ReadAsByteArrayAsync(token).ConfigureAwait(false);
                var contentType = response.Content.Headers.ContentType;
                // A zero offset means the Date was within a minute, so a resend would carry the
                // same clock; the 401 is then returned instead.
                if (Reason(consumed) == "time" && ClockOffset != TimeSpan.Zero)
                {
                    response.Dispose();
                    continue;
                }

                // The buffered bytes and original content type are restored, so ThrowIfFailedAsync
                // can still recognise and parse the JSON error.
                response.Content = new ByteArrayContent(consumed);
                response.Content.Headers.ContentType = contentType;
            }

            return response;
        }
    }

    private HttpRequestMessage Build(
        HttpMethod method, string path, IReadOnlyList<KeyValuePair<string, string>> query, byte[]? body,
        ByteThrottle? throttle)
    {
        // Example: path /api/files with key "a b" and final "1" becomes
        // /api/files?key=a%20b&final=1; the canonical string is built from the path and raw pairs,
        // not this address.
        var address = query.Count is 0
            ? path
            : path + "?" + string.Join('&', query.Select(pair =>
                Uri.EscapeDataString(pair.Key) + "=" + Uri.EscapeDataString(pair.Value)));
        // A null body is hashed as empty content, but no Content is attached to the message.
        var content = body ?? [];
        // The timestamp is this laptop's UTC clock plus the learnt offset, in Unix milliseconds,
        // so after a sync the signature carries the cloud's time.
        var nowMs = (clock.GetUtcNow() + ClockOffset).ToUnixTimeMilliseconds();
        var nonce = RequestSignature.NewNonce();
        var contentHash = RequestSignature.ContentHash(content);
        var canonical = RequestSignature.Canonical(method.Method, path, query, nowMs, nonce, contentHash);
        var message = new HttpRequestMessage(method, address);
        message.Headers.Add("X-LQ-Laptop", LaptopId);
        message.Headers.Add("X-LQ-Time", nowMs.ToString(CultureInfo.InvariantCulture));
        message.Headers.Add("X-LQ-Nonce", nonce);
        message.Headers.Add("X-LQ-Content-SHA256", contentHash);
        message.Headers.Add("X-LQ-Signature", key.Sign(canonical));
        if (body is not null)
        {
            // The throttle applies only when given, and only to the body; headers go out
            // unthrottled.
            message.Content = throttle is null ? new ByteArrayContent(body) : new ThrottledContent(body, throttle);
            message.Content.Headers.ContentType = new MediaTypeHeaderValue(
                method == HttpMethod.Put ? "application/octet-stream" : "application/json");
        }

        return message;
    }

    /// <summary>
    /// Moves this laptop's clock towards the cloud's, off the response's
    /// <c>Date</c> header. Small differences are left alone.
    /// </summary>
    private void Synchronize(HttpResponseMessage response)
    {
        if (response.Headers.Date is not { } cloud)
        {
            return;
        }

        // Example: a Date 90 s ahead sets the offset to +90 s; a later Date 30 s ahead resets it
        // to zero, dropping the earlier correction.
        var difference = cloud - clock.GetUtcNow();

        // Up to a minute apart is left alone; beyond that the cloud's clock
        // is followed, whichever way it moved.
        Interlocked.Exchange(
            ref offsetTicks, Math.Abs(difference.Ticks) > 600_000_000L ? difference.Ticks : 0L);
    }

    /// <summary>
    /// An empty or non-JSON body gives null, so SendSignedAsync treats it as not a time problem.
    /// </summary>
    private static string? Reason(byte[] body)
    {
        try
        {
            return body.Length is 0
                ? null
                : JsonSerializer.Deserialize<CloudError>(body, CloudJson.Options)?.Reason;
        }
        catch (JsonException)
        {
            // An unreadable body gives no reason.
            return null;
        }
    }

    /// <summary>
    /// HttpRequestException becomes a network CloudException; a cancellation the caller asked for
    /// passes through unchanged.
    /// </summary>
    private static async Task<HttpResponseMessage> Send(Func<Task<HttpResponseMessage>> send, CancellationToken token)
    {
        try
        {
            return await send().ConfigureAwait(false);
        }
        catch (HttpRequestException ex)
        {
            throw new CloudException(
                "Облако недоступно: " + NetworkReason(ex) + ".", "network", null, null, ex);
        }
        catch (TaskCanceledException ex) when (!token.IsCancellationRequested)
        {
            // From an HttpClient timeout rather than the caller.
            throw new CloudException("Облако не ответило вовремя.", "network", null, null, ex);
        }
    }

    /// <summary>
    /// Error kinds not listed fall to the generic network text.
    /// </summary>
    internal static string NetworkReason(HttpRequestException ex) => ex.HttpRequestError switch
    {
        HttpRequestError.NameResolutionError => "адрес не найден",
        HttpRequestError.ConnectionError => "нет соединения",
        HttpRequestError.SecureConnectionError => "не удалось установить защищённое соединение",
        HttpRequestError.ProxyTunnelError => "ошибка прокси-сервера",
        HttpRequestError.ResponseEnded => "соединение прервано",
        HttpRequestError.HttpProtocolError or HttpRequestError.InvalidResponse => "неверный ответ",
        _ => "ошибка сети",
    };

    /// <summary>
    /// Success returns at once; any other status always throws, carrying the cloud's error fields
    /// when it sent some.
    /// </summary>
    internal static async Task ThrowIfFailedAsync(HttpResponseMessage response, CancellationToken token)
    {
        if (response.IsSuccessStatusCode)
        {
            return;
        }

        CloudError? error = null;
        try
        {
            // Only an application/json body is parsed; any other body, or one that fails to
            // deserialize, falls back to the status-based message.
            if (response.Content.Headers.ContentType?.MediaType == "application/json")
            {
                error = await response.Content.ReadFromJsonAsync<CloudError>(CloudJson.Options, token)
                    .ConfigureAwait(false);
            }
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException)
        {
            // The message below covers an unreadable error body.
        }

        // Example: a 503 without a JSON error gets reason "server" and a message with 503; a 404
        // gets reason "http". Stored, Complete and Day are copied from the error when present.
        throw new CloudException(
            error?.Error ?? (response.StatusCode >= HttpStatusCode.InternalServerError
                ? $"Ошибка облака ({(int)response.StatusCode}) — повтор позже."
                : $"Облако ответило без объяснения ({(int)response.StatusCode}) — повтор позже."),
            error?.Reason ?? (response.StatusCode >= HttpStatusCode.InternalServerError ? "server" : "http"),
            response.StatusCode, error?.Module)
        {
            Stored = error?.Stored,
            Complete = error?.Complete,
            Day = error?.Day,
        };
    }
}

/// <summary>
/// A bandwidth cap for upload. Token bucket at most one second deep, meant to
/// be shared by several sends. The rate is re-read per wait, so changing the
/// setting takes effect at once.
/// </summary>
public sealed class ByteThrottle
{
    /// <summary>
    /// Called on every WaitAsync, so each wait can see a new rate; values below 1 count as 1.
    /// </summary>
    private readonly Func<long> bytesPerSecond;
    private readonly TimeProvider clock;
    /// <summary>
    /// Lets one waiter at a time refill and draw from the bucket, so concurrent sends queue rather
    /// than overdraw.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    /// <summary>
    /// Bytes currently allowed, kept as a double so fractional refills between short waits are not
    /// lost.
    /// </summary>
    private double available;
    /// <summary>
    /// -1 marks a bucket never used; the first wait starts with a full second's worth of bytes.
    /// </summary>
    private long last = -1;

    public ByteThrottle(Func<long> bytesPerSecond, TimeProvider? time = null)
    {
        this.bytesPerSecond = bytesPerSecond;
        clock = time ?? TimeProvider.System;
    }

    public long BytesPerSecond => Math.Max(1, bytesPerSecond());

    /// <summary>
    /// Example: 8 megabits gives 1,000,000 bytes per second; anything under 16,384 bytes per second
    /// is raised to 16,384, one ThrottledContent piece.
    /// </summary>
    public static long FromMegabits(double megabits) => (long)Math.Max(16 * 1024, megabits * 1_000_000 / 8);

    public async Task WaitAsync(int bytes, CancellationToken token)
    {
        await gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            // The rate is read once per call and held through any repeated waits inside it.
            var rate = Math.Max(1, bytesPerSecond());
            while (true)
            {
                var now = clock.GetTimestamp();

                if (last >= 0)
                {
                    // Refill is elapsed time times rate, capped at one second's worth: at 100,000
                    // B/s, 0.05 s adds 5,000 bytes.
                    available = Math.Min(rate, available + clock.GetElapsedTime(last, now).TotalSeconds * rate);
                }
                else
                {
                    available = rate;
                }

                last = now;

                if (available >= bytes)
                {
                    available -= bytes;
                    return;
                }

                // Sleeps only for the shortfall: needing 16,384 with 4,384 available at 100,000
                // B/s waits 0.12 s, never less than 5 ms. The delay runs on the same TimeProvider
                // as the timestamps.
                var wait = TimeSpan.FromSeconds((bytes - available) / rate);
                await Task.Delay(wait < TimeSpan.FromMilliseconds(5) ? TimeSpan.FromMilliseconds(5) : wait,
                    clock, token).ConfigureAwait(false);
            }
        }
        finally
        {
            gate.Release();
        }
    }
}

/// <summary>
/// A request body that trickles the bytes out instead of handing the socket
/// one piece: the upload cap, applied below <see cref="HttpContent"/>.
/// </summary>
internal sealed class ThrottledContent : HttpContent
{
    /// <summary>
    /// Each piece is throttled and written separately, so the cap is enforced in 16 KiB steps.
    /// </summary>
    private const int Piece = 16 * 1024;
    private byte[] data;
    private ByteThrottle throttle;

    public ThrottledContent(byte[] data, ByteThrottle throttle)
    {
        this.data = data;
        this.throttle = throttle;
    }

    /// <summary>
    /// The overload without a token writes with CancellationToken.None, so throttle waits there
    /// cannot be cancelled.
    /// </summary>
    protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context)
        => await SerializeToStreamAsync(stream, context, CancellationToken.None).ConfigureAwait(false);

    protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context, CancellationToken cancellationToken)
    {
        var offset = 0;
        while (offset < data.Length)
        {
            // Example: 40,000 bytes go out as 16,384, 16,384 and 7,232, each waiting for its own
            // share of the throttle.
            var count = Math.Min(Piece, data.Length - offset);
            await throttle.WaitAsync(count, cancellationToken).ConfigureAwait(false);
            await stream.WriteAsync(data.AsMemory(offset, count), cancellationToken).ConfigureAwait(false);
            // Adding Piece instead of count differs only after the last, shorter piece, where the
            // loop then ends.
            offset += Piece;
        }
    }

    /// <summary>
    /// The length is known up front, so HttpClient can send a Content-Length header.
    /// </summary>
    protected override bool TryComputeLength(out long length)
    {
        length = data.Length;
        return true;
    }
}

/// <summary>
/// Where the safety copy stands right now. Fields rather than one sentence,
/// so each window can label the state in its own words.
/// </summary>
public sealed record CloudStatus(
    CloudState State, long QueuedBytes, int QueuedFiles, DateTime? LastUploadUtc, string? Error,
    IReadOnlyList<string> RefusedModules)
{
    /// <summary>
    /// One shared instance for the no-connection state, with zero queued bytes and files and no
    /// refused modules.
    /// </summary>
    public static CloudStatus NotConnected { get; } = new(CloudState.NotConnected, 0, 0, null, null, []);

    /// <summary>
    /// How far the cloud's clock read from this laptop's.
    /// </summary>
    public TimeSpan ClockDifference { get; init; }

    /// <summary>
    /// What currently holds the sync, if anything.
    /// </summary>
    public IReadOnlyList<string> Held { get; init; } = [];
}
