// STAND-IN, not part of the program: a small in-memory replacement for the MivoNia cloud server,
// which cannot be had here. An ASP.NET minimal API on Kestrel, bound to a free loopback port, that
// the tests start. It implements the endpoints MivoNia.Cloud.Client calls with the request and
// response shapes, error reasons and request signing that the client's own files define
// (CloudApiPaths, RegisterTypes, FileStatus, BacklogReport, WsTypes, RequestSignature, LaptopKey):
// it checks every signed request against the registered laptop key, time window and nonce, stores
// uploads by key and offset, and answers status and backlog from what it stored.
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using MivoNia.Cloud.Client;
using MivoNia.Core.Archive;

namespace MivoNia.Stubs.Cloud;

public sealed class CloudStandIn : IAsyncDisposable
{
    /// <summary>The largest chunk one append takes.</summary>
    public const int MaxChunk = 4 * 1024 * 1024;

    private static readonly HashSet<string> Unsigned =
        [CloudApiPaths.Register, CloudApiPaths.ProgramLatest, CloudApiPaths.PublicProfile];

    private readonly WebApplication app;
    private readonly object gate = new();
    private readonly Dictionary<string, Account> accounts = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, Laptop> laptops = new(StringComparer.Ordinal);
    private readonly Dictionary<(string Account, string Key), StoredFile> files = [];
    private readonly Dictionary<(string Account, string Stream, DateOnly Day), long> daily = [];
    private readonly List<(string Account, HeldStream Held)> held = [];
    private readonly List<(ProfileVersion Info, string FileName, byte[] Content)> profiles = [];

    private CloudStandIn(WebApplication app) => this.app = app;

    /// <summary>The address the server listens on (loopback, a free port).</summary>
    public Uri Address { get; private set; } = null!;

    /// <summary>Archive bytes one stream may send per day before the cloud holds it.</summary>
    public long DailyStreamLimit { get; set; } = long.MaxValue;

    /// <summary>The newest program release, or none.</summary>
    public ProgramRelease? Release { get; set; }

    /// <summary>Every accepted append: key, offset and length, in order.</summary>
    public List<(string Key, long Offset, int Length)> Appends { get; } = [];

    public static async Task<CloudStandIn> StartAsync()
    {
        WebApplicationBuilder builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        CloudStandIn cloud = new(builder.Build());
        cloud.Map();
        await cloud.app.StartAsync().ConfigureAwait(false);
        cloud.Address = new Uri(cloud.app.Urls.First());
        return cloud;
    }

    public void AddAccount(string email, string password, string role = "engineer", string? code = null)
    {
        lock (gate) accounts[email] = new Account(email, password, role, code);
    }

    public void AddProfile(ProfileVersion info, string fileName, byte[] content)
    {
        lock (gate) profiles.Add((info, fileName, content));
    }

    /// <summary>What the cloud holds under a key of an account, or null.</summary>
    public byte[]? File(string account, string key)
    {
        lock (gate) return files.TryGetValue((account, key), out StoredFile? file) ? file.Data.ToArray() : null;
    }

    /// <summary>The keys an account holds.</summary>
    public IReadOnlyList<string> Keys(string account)
    {
        lock (gate) return [.. files.Keys.Where(item => item.Account == account).Select(item => item.Key)];
    }

    public async ValueTask DisposeAsync() => await app.DisposeAsync().ConfigureAwait(false);

    private void Map()
    {
        // Buffers the body (it is hashed and may be read twice) and checks the signature of every
        // call but registration, the program release and public profiles.
        app.Use(async (context, next) =>
        {
            using MemoryStream buffer = new();
            await context.Request.Body.CopyToAsync(buffer).ConfigureAwait(false);
            byte[] body = buffer.ToArray();
            context.Items["body"] = body;
            if (!Unsigned.Contains(context.Request.Path.Value ?? string.Empty)
                && Check(context, body) is { } refusal)
            {
                await refusal.ExecuteAsync(context).ConfigureAwait(false);
                return;
            }

            await next(context).ConfigureAwait(false);
        });

        app.MapPost(CloudApiPaths.Register, (HttpContext context) =>
        {
            if (Read<RegisterRequest>(context) is not { } request)
                return Error(HttpStatusCode.BadRequest, "Запрос не читается.", "format");
            lock (gate)
            {
                if (!accounts.TryGetValue(request.Email ?? string.Empty, out Account? account) || account.Password != request.Password)
                    return Error(HttpStatusCode.Unauthorized, "Неверная почта или пароль.", "password");
                if (account.Code is not null && request.Code != account.Code)
                    return Error(HttpStatusCode.Unauthorized, "Введите код подтверждения.", "code");
                byte[] key;
                try { key = Convert.FromBase64String(request.PublicKey ?? string.Empty); }
                catch (FormatException) { return Error(HttpStatusCode.BadRequest, "Ключ ноутбука не читается.", "format"); }
                DateTime now = DateTime.UtcNow;
                Laptop laptop = new(Guid.NewGuid().ToString(), account, key, request.Computer, request.WindowsUser, now);
                laptops[laptop.Id] = laptop;
                return Results.Json(new RegisterResponse(laptop.Id, account.Email, account.Role, now), CloudJson.Options);
            }
        });

        app.MapGet(CloudApiPaths.Me, (HttpContext context) =>
        {
            Laptop laptop = Caller(context);
            lock (gate)
                return Results.Json(new LaptopInfo(laptop.Id, laptop.Account.Email, laptop.Account.Role, laptop.Computer,
                    laptop.WindowsUser, laptop.RegisteredUtc, laptop.LastUploadUtc), CloudJson.Options);
        });

        app.MapPost(CloudApiPaths.Revoke, (HttpContext context) =>
        {
            lock (gate) Caller(context).Revoked = true;
            return Results.NoContent();
        });

        app.MapPost(CloudApiPaths.FileStatus, (HttpContext context) =>
        {
            if (Read<FileStatusRequest>(context) is not { Files: not null } request)
                return Error(HttpStatusCode.BadRequest, "Запрос не читается.", "format");
            string account = Caller(context).Account.Email;
            lock (gate)
                return Results.Json(new FileStatusResponse([.. request.Files.Select(probe =>
                    files.TryGetValue((account, probe.Key), out StoredFile? file)
                        ? new FileState(probe.Key, file.Data.Count, file.Complete, Hash(file.Data.ToArray()))
                        : new FileState(probe.Key, 0, false, string.Empty))]), CloudJson.Options);
        });

        app.MapPut(CloudApiPaths.Files, Append);

        app.MapPost(CloudApiPaths.Backlog, (HttpContext context) =>
        {
            if (Read<BacklogReport>(context) is null)
                return Error(HttpStatusCode.BadRequest, "Запрос не читается.", "format");
            string account = Caller(context).Account.Email;
            lock (gate)
                return Results.Json(new BacklogAnswer([.. held.Where(item => item.Account == account).Select(item => item.Held)]),
                    CloudJson.Options);
        });

        app.MapPost(CloudApiPaths.Profiles, (HttpContext context) =>
        {
            if (Read<ProfilesRequest>(context) is not { Ides: not null } request)
                return Error(HttpStatusCode.BadRequest, "Запрос не читается.", "format");
            lock (gate)
                return Results.Json(new ProfilesResponse([.. request.Ides.Select(Latest)
                    .Where(item => item is not null).Select(item => item!.Value.Info)]), CloudJson.Options);
        });

        app.MapGet(CloudApiPaths.ProfileFile + "/{id:int}", (int id) =>
        {
            lock (gate)
                return profiles.FirstOrDefault(item => item.Info.FileId == id) is { Content: not null } found
                    ? Results.Bytes(found.Content, "application/octet-stream")
                    : Error(HttpStatusCode.NotFound, "Такого файла профиля в облаке нет.", "http");
        });

        app.MapGet(CloudApiPaths.ProgramLatest, (string? edition) =>
            Release is { } release && release.Edition == edition
                ? Results.Json(release, CloudJson.Options)
                : Results.NoContent());

        app.MapPost(CloudApiPaths.PublicProfile, (HttpContext context) =>
        {
            if (Read<PublicProfileRequest>(context) is not { Ide: not null } request)
                return Error(HttpStatusCode.BadRequest, "Запрос не читается.", "format");
            lock (gate)
            {
                if (Latest(request.Ide) is not { } found)
                    return Error(HttpStatusCode.NotFound, "Профиля этого модуля в облаке нет.", "http");
                bool unchanged = request.Have is not null && request.Have == found.Info.Fingerprint;
                return Results.Json(new PublicProfileResponse(found.Info.Ide, found.Info.Model, found.Info.Version,
                    found.Info.IssuedUtc, found.Info.Fingerprint, found.FileName,
                    unchanged ? string.Empty : Convert.ToBase64String(found.Content), unchanged), CloudJson.Options);
            }
        });
    }

    /// <summary>
    /// PUT /api/files: bytes at an offset. Only the stored end is accepted as offset; a final
    /// chunk closes the file and must match the whole-file hash. The first chunk of an archive
    /// must carry its header, whose stream and day count towards the daily limit.
    /// </summary>
    private IResult Append(HttpContext context)
    {
        IQueryCollection query = context.Request.Query;
        byte[] body = (byte[])context.Items["body"]!;
        string key = query["key"].ToString();
        if (key.Length == 0 || !Enum.TryParse(query["kind"].ToString(), true, out CloudFileKind kind)
            || !long.TryParse(query["offset"], out long offset) || query["final"].ToString() is not ("0" or "1"))
            return Error(HttpStatusCode.BadRequest, "Неверный запрос выгрузки.", "format");
        if (body.Length > MaxChunk)
            return Error(HttpStatusCode.RequestEntityTooLarge, "Часть файла больше 4 МиБ.", "limit");
        bool final = query["final"] == "1";
        string? sha256 = query.ContainsKey("sha256") ? query["sha256"].ToString() : null;
        Laptop laptop = Caller(context);
        string account = laptop.Account.Email;
        lock (gate)
        {
            if (!files.TryGetValue((account, key), out StoredFile? file))
                file = new StoredFile(kind);
            if (file.Kind != kind)
                return Error(HttpStatusCode.Conflict, "Под этим ключом в облаке файл другого вида.", "diverged");
            if (file.Complete || offset != file.Data.Count)
                return Error(HttpStatusCode.Conflict, "Облако хранит другую длину файла.", "conflict",
                    stored: file.Data.Count, complete: file.Complete);
            if (kind == CloudFileKind.Archive && offset == 0)
            {
                if (ArchiveFrames.ReadHeader(body, out ArchiveHeader? header, out _, out string? problem) != ArchiveHeaderStatus.Ok)
                    return Error(HttpStatusCode.UnprocessableEntity, problem ?? "Заголовок архива не читается.", "format");
                file.Stream = new HeldStream(header.StreamId, ArchiveFormat.UtcDay(header.Created), header.Serial);
            }

            if (file.Stream is { } stream)
            {
                (string, string, DateOnly) day = (account, stream.Stream, stream.Day);
                HeldStream? hold = held.FirstOrDefault(item => item.Account == account && item.Held.Stream == stream.Stream).Held;
                if (hold is null && daily.GetValueOrDefault(day) + body.Length > DailyStreamLimit)
                    held.Add((account, hold = stream));
                if (hold is not null && stream.Day >= hold.Day)
                    return Error(HttpStatusCode.Forbidden, "Данных за сутки больше порога облака.", "hold",
                        module: hold.Serial, day: hold.Day);
                daily[day] = daily.GetValueOrDefault(day) + body.Length;
            }

            if (final && sha256 is not null && !sha256.Equals(Hash([.. file.Data, .. body]), StringComparison.OrdinalIgnoreCase))
                return Error(HttpStatusCode.Conflict, "Файл расходится с принятым облаком.", "diverged");
            file.Data.AddRange(body);
            file.Complete = final;
            files[(account, key)] = file;
            laptop.LastUploadUtc = DateTime.UtcNow;
            Appends.Add((key, offset, body.Length));
            return Results.Json(new AppendResponse(file.Data.Count, file.Complete), CloudJson.Options);
        }
    }

    /// <summary>
    /// The refusal of a signed call, or null when the laptop is known and not revoked, the time
    /// is within <see cref="RequestSignature.MaxAge"/>, the body hash and the signature of the
    /// canonical string hold, and the nonce is new.
    /// </summary>
    private IResult? Check(HttpContext context, byte[] body)
    {
        HttpRequest request = context.Request;
        string Header(string name) => request.Headers[name].ToString();
        lock (gate)
        {
            if (!laptops.TryGetValue(Header(CloudHeaders.Laptop), out Laptop? laptop) || laptop.Revoked)
                return Error(HttpStatusCode.Unauthorized, "Облако не принимает ключ этого ноутбука.", "key");
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            long age = (long)RequestSignature.MaxAge.TotalMilliseconds;
            if (!long.TryParse(Header(CloudHeaders.Time), out long time) || time < now - age || time > now + age)
                return Error(HttpStatusCode.Unauthorized, "Часы ноутбука расходятся с облаком.", "time");
            string nonce = Header(CloudHeaders.Nonce), hash = Header(CloudHeaders.ContentHash);
            string canonical = RequestSignature.Canonical(request.Method, request.Path.Value ?? string.Empty,
                RequestSignature.ParseQuery(request.QueryString.Value ?? string.Empty), time, nonce, hash);
            if (nonce.Length == 0 || hash != RequestSignature.ContentHash(body)
                || !LaptopKey.Verify(laptop.PublicKey, canonical, Header(CloudHeaders.Signature)))
                return Error(HttpStatusCode.Unauthorized, "Подпись запроса не сходится.", "signature");
            if (!laptop.Nonces.Add(nonce))
                return Error(HttpStatusCode.Unauthorized, "Запрос повторён.", "nonce");
            context.Items["laptop"] = laptop;
            return null;
        }
    }

    private (ProfileVersion Info, string FileName, byte[] Content)? Latest(string ide)
        => profiles.Where(item => item.Info.Ide.Equals(ide, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(item => item.Info.IssuedUtc)
            .Select(item => ((ProfileVersion, string, byte[])?)item).FirstOrDefault();

    private static Laptop Caller(HttpContext context) => (Laptop)context.Items["laptop"]!;

    private static T? Read<T>(HttpContext context)
    {
        try { return JsonSerializer.Deserialize<T>((byte[])context.Items["body"]!, CloudJson.Options); }
        catch (JsonException) { return default; }
    }

    private static string Hash(byte[] data) => Convert.ToHexStringLower(SHA256.HashData(data));

    private static IResult Error(HttpStatusCode status, string error, string reason, string? module = null,
        long? stored = null, bool? complete = null, DateOnly? day = null)
        => Results.Json(new CloudError(error, reason, module, stored, complete, day), CloudJson.Options, statusCode: (int)status);

    private sealed record Account(string Email, string Password, string Role, string? Code);

    private sealed class Laptop(string id, Account account, byte[] publicKey, string computer, string windowsUser, DateTime registeredUtc)
    {
        public string Id { get; } = id;
        public Account Account { get; } = account;
        public byte[] PublicKey { get; } = publicKey;
        public string Computer { get; } = computer;
        public string WindowsUser { get; } = windowsUser;
        public DateTime RegisteredUtc { get; } = registeredUtc;
        public DateTime? LastUploadUtc { get; set; }
        public bool Revoked { get; set; }
        public HashSet<string> Nonces { get; } = new(StringComparer.Ordinal);
    }

    private sealed class StoredFile(CloudFileKind kind)
    {
        public CloudFileKind Kind { get; } = kind;
        public List<byte> Data { get; } = [];
        public bool Complete { get; set; }
        public HeldStream? Stream { get; set; }
    }
}
