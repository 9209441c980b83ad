/*
 * Keeps this laptop's link to the cloud. The constructor reads cloud.json and, if it holds an
 * address, a laptop id and a protected key, rebuilds the connection without a new sign-in. Sign-in
 * and sign-out replace the connection field, and the uploader reads that field through a delegate,
 * so it always sees the current session or null. Start launches the uploader and a background loop
 * that, at most once a day, looks for a newer program release and newer device profiles. Found
 * profiles can be installed into the profiles folder and take effect after a restart.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Security.Cryptography;
using MivoNia.Cloud.Client;
using MivoNia.Core.Configuration;
using MivoNia.Core.Model;
using MivoNia.Core.Signing;
using MivoNia.Core.Site;
using MivoNia.Wpf;

namespace MivoNia.App.Services;

/// <summary>Облако LqCloud: вход ноутбука, выгрузка, проверки обновлений (HTTP-клиент MivoNia.Cloud.Client).</summary>
public sealed class CloudService : IAsyncDisposable, IPublicProfiles
{
    /// <summary>Адрес облака по умолчанию — для запросов без входа.</summary>
    public const string DefaultAddress = "https://service.example";
    /// <summary>
    /// The loop wakes every hour but runs the checks only when at least this much time has passed
    /// since the last run.
    /// </summary>
    static readonly TimeSpan UpdatePeriod = TimeSpan.FromDays(1);
    readonly AppPaths paths;
    readonly SiteLoadResult site;
    readonly Action<string> note;
    readonly IKeyProtector protector;
    readonly string settingsPath;
    readonly CloudUploader uploader;
    /// <summary>
    /// Cancels the background check loop; the profile checks also use its token, and it is disposed
    /// last in DisposeAsync.
    /// </summary>
    readonly CancellationTokenSource stop = new();

    /// <summary>
    /// HTTP client used by the current connection; it is swapped on sign-in and disposed in
    /// DisposeAsync.
    /// </summary>
    HttpClient? http;
    CloudConnection? connection;
    /// <summary>
    /// Set once by Start; the ??= there stops repeated Start calls from launching a second loop.
    /// </summary>
    Task? checks;
    /// <summary>Профили, для которых в облаке есть выпуск новее локального.</summary>
    public IReadOnlyList<ProfileUpdate> ProfileUpdates { get; private set; } = [];

    public CloudService(AppPaths paths, SiteLoadResult site, Action<string> note, IKeyProtector? protector = null)
    {
        this.paths = paths;
        this.site = site;
        this.note = note;
        this.protector = protector ?? new DpapiKeyProtector();
        settingsPath = Path.Combine(paths.SettingsDirectory, "cloud.json");
        // Settings must exist before the uploader is built, because its speed delegate reads
        // Settings.SpeedMbit, and before Restore, which reads the stored key.
        Settings = Load();
        // Both the connection and the speed come through lambdas, so the uploader reads their
        // current values on each use rather than copies taken here.
        uploader = new CloudUploader(
            () => connection,
            new UploadFolders(paths.DataRoot, paths.ArchiveDirectory, paths.TestsDirectory),
            Path.Combine(paths.SettingsDirectory, "cloud-upload.json"),
            () => Settings.SpeedMbit,
            time: null,
            throttleTime: null,
            log: (text, error) =>
            {
                // Messages with no exception are logged as Information; messages with an exception
                // are logged as Warning together with it.
                if (error is null) Serilog.Log.Information("{Text}", text);
                else Serilog.Log.Warning(error, "{Text}", text);
            });
        // Runs last because it may call uploader.SignedIn, which needs the uploader built.
        Restore();
    }

    /// <summary>Текущие настройки облака (файл cloud.json в папке настроек).</summary>
    public CloudSettingsFile Settings { get; }
    /// <summary>Есть ключ — программа вошла в облако.</summary>
    public bool IsSignedIn => connection is not null;
    /// <summary>Как обстоят дела с выгрузкой в облако (для плитки «Облако»).</summary>
    public CloudStatus Status => connection is null ? CloudStatus.NotConnected : uploader.Status;
    /// <summary>Новая версия программы в облаке, если есть.</summary>
    public ProgramRelease? AvailableUpdate { get; private set; }

    /// <summary>Версия этой сборки.</summary>
    public static Version CurrentVersion { get; } = ((Assembly.GetExecutingAssembly().GetName().Version) is { } raw
        ? new Version(raw.Major, raw.Minor, Math.Max(0, raw.Build))
        : new Version(0, 0, 0));

    /// <summary>Редакция этой сборки — по стенду запуска, как у проверки подписи.</summary>
    public static string Edition => ProgramInfo.IsTestEdition ? "test" : "release";

    /// <summary>
    /// Starting the uploader again on a repeat call is up to the uploader; the check loop is
    /// created only once.
    /// </summary>
    public void Start()
    {
        uploader.Start();
        // Проверки новой версии и профилей — в фоне.
        checks ??= Task.Run(ChecksAsync);
    }

    /// <summary>Разбудить очередь выгрузки.</summary>
    public void UploadNow() => uploader.Trigger();

    /// <summary>Вход: регистрирует ноутбук, сохраняет защищённый ключ и адрес облака.</summary>
    public async Task SignInAsync(string address, string email, string password, string? code, CancellationToken token = default)
    {
        // An empty or non-https address (plain http is accepted only for loopback) is rejected
        // before any network call.
        var normalized = NormalizeAddress(address)
            ?? throw new CloudException("Укажите адрес облака: https://…", "format", null, null, null);
        var client = NewClient(normalized);
        var (response, key) = await CloudConnection.RegisterAsync(client, email.Trim(), password,
            string.IsNullOrWhiteSpace(code) ? null : code.Trim(),
            Workstation.Computer, Workstation.User, AppInfo.Version, token).ConfigureAwait(false);
        // The registration key is disposed on exit; by then its private part has been protected
        // for storage and imported again for the live connection.
        using var _ = key;
        Settings.Address = normalized;
        Settings.LaptopId = response.LaptopId;
        Settings.Account = response.Account;
        Settings.Role = response.Role;
        // Stored as Base64 of the protector's output; Restore reverses this: Base64 decode,
        // Unprotect, Import.
        Settings.Key = Convert.ToBase64String(protector.Protect(key.ExportPrivate()));
        Settings.SignedInUtc = DateTime.UtcNow;
        // Save only logs write failures, so sign-in still succeeds in memory even if cloud.json
        // cannot be written.
        Save();
        // The previous client is released here, and the line below replaces the connection that
        // used it.
        http?.Dispose();
        http = client;
        // Свой экземпляр ключа: ключ из регистрации освобождается по выходе из метода.
        connection = new CloudConnection(client, response.LaptopId, LaptopKey.Import(key.ExportPrivate()));
        uploader.SignedIn(response.LaptopId);
        note($"Облако: вход выполнен — {response.Account}, ноутбук {Workstation.Computer}. Архивы и испытания выгружаются в фоне.");
        // Профили — следом, не дожидаясь проверки.
        CheckProfilesSafeAsync();
    }

    /// <summary>Выход: отзывает ключ в облаке и стирает его локально. Текст предупреждения, если отзыв не дошёл.</summary>
    public async Task<string?> SignOutAsync()
    {
        string? warning = null;
        // A network failure while revoking yields the warning text; any other CloudException
        // leaves the warning null, and in both cases the local key is still wiped.
        if (connection is { } session)
        {
            try { await session.RevokeAsync().ConfigureAwait(false); }
            catch (CloudException error) { warning = error.IsNetwork ? "Облако недоступно — ключ удалён с ноутбука; отозвать его в облаке можно в карточке учётки на сайте." : null; }
        }
        // Only the key, laptop id and sign-in time are cleared; address, account and role stay in
        // the settings.
        connection = null;
        Settings.Key = null;
        Settings.LaptopId = null;
        Settings.SignedInUtc = null;
        Save();
        ProfileUpdates = [];
        note("Облако: выход выполнен — ключ этого ноутбука удалён.");
        return warning;
    }

    public void SaveOptions(double speedMbit, bool checkUpdates)
    {
        // Example: 0 is stored as 0.1 and 250 as 100.
        Settings.SpeedMbit = Math.Clamp(speedMbit, 0.1, 100d);
        Settings.CheckUpdates = checkUpdates;
        Save();
    }

    /// <summary>Есть ли в облаке выпуск новее этой сборки (редакция — сборке: тест↔тест, release↔release).</summary>
    public async Task CheckUpdatesAsync(CancellationToken token = default)
    {
        var address = Settings.Address;
        // With checks switched off or no address, nothing is requested and AvailableUpdate keeps
        // its earlier value.
        if (!Settings.CheckUpdates || address is null) return;
        // A short-lived client with no session: this request needs no sign-in and does not touch
        // the signed-in client.
        var client = NewClient(address);
        try
        {
            var latest = await CloudConnection.LatestProgramAsync(client, Edition, token).ConfigureAwait(false);
            // Version comparison example: with this build at 1.4.0, a release "1.5" counts as
            // newer, but "1.4" does not, since its missing build part compares below 0; an
            // unparsable version clears AvailableUpdate.
            AvailableUpdate = latest is not null && Version.TryParse(latest.Version, out var version) && version > CurrentVersion ? latest : null;
        }
        finally { client?.Dispose(); }
    }

    /// <summary>Запрос публичного профиля; без входа — по адресу облака по умолчанию.</summary>
    public async Task<PublicProfileResponse> PublicProfileAsync(PublicProfileRequest request, CancellationToken token = default)
    {
        // A stored address is already normalized by sign-in; the default constant is normalized
        // here the same way.
        var address = Settings.Address ?? NormalizeAddress(DefaultAddress)
            ?? throw new CloudException("Адрес облака не задан.", "network", null, null, null);
        var client = NewClient(address);
        try { return await CloudConnection.PublicProfileAsync(client, request, token).ConfigureAwait(false); }
        finally { client?.Dispose(); }
    }

    /// <summary>Проверяет последние профили локального проекта ПЛК у облака. Без входа в облако ничего не делает.</summary>
    public async Task CheckProfilesAsync(CancellationToken token = default)
    {
        // Local copy of the connection, so a sign-out during the request cannot null it
        // mid-method.
        var session = connection;
        if (session is null) return;
        // Одно устройство может быть записано в папку дважды — текущие это последняя дата выпуска.
        var local = site.Profiles.Where(item => item.Accepted && item.Result.Profile is not null)
            .Select(item => item.Result.Profile!).GroupBy(profile => profile.Ide)
            .Select(group => group.OrderByDescending(profile => profile.IssuedOrder).First()).ToList();
        // With no accepted local profiles the cloud is not asked and ProfileUpdates keeps its
        // previous list.
        if (local.Count == 0) return;
        var answer = await session.LatestProfilesAsync(local.Select(profile => profile.IdeText).ToList(), token).ConfigureAwait(false);
        var updates = new List<ProfileUpdate>();
        foreach (var cloud in answer.Profiles)
        {
            // The cloud's ide is matched to local profiles without regard to letter case.
            var current = local.FirstOrDefault(profile => profile.IdeText.Equals(cloud.Ide, StringComparison.OrdinalIgnoreCase));
            // Skipped when the ide is not local, the cloud entry has no date, or it is not later
            // than the local one; a local MinValue means no known date, so any dated cloud release
            // passes. The cloud date is read as UTC.
            if (current is null || cloud.IssuedUtc is not { } stamp
                || current.IssuedOrder != DateTimeOffset.MinValue && new DateTimeOffset(stamp, TimeSpan.Zero) <= current.IssuedOrder) continue;
            // The same fingerprint means the same file, so it is not offered even if the cloud
            // date is later.
            if (!cloud.Fingerprint.Equals(current.Fingerprint, StringComparison.OrdinalIgnoreCase))
                updates.Add(new ProfileUpdate(cloud, cloud.Model, current.IssuedOrder == DateTimeOffset.MinValue ? null : current.IssuedOrder, current.Version));
        }
        // The whole list is replaced, so entries absent from this answer disappear.
        ProfileUpdates = updates;
    }

    /// <summary>Скачивает профиль из облака и ставит в папку профилей. Возвращает причину отказа/null.</summary>
    public async Task<string?> InstallProfileAsync(ProfileUpdate update, CancellationToken token = default)
    {
        var session = connection;
        if (session is null) return "Программа не вошла в облако.";
        // Loading below uses production signing keys and a file name built from the cloud ide.
        var content = await session.ProfileFileAsync(update.Cloud.FileId, token).ConfigureAwait(false);
        // Принять можно только профиль того же проекта ПЛК, у подлинного издателя — как при ручной замене файла в папке.
        var loaded = ProfileLoader.Load(content, TrustedSigningKeys.Production, update.Cloud.Ide + ".lqprofile");
        // Rejected in order: unreadable profile, bad or missing signature, then a profile for
        // another ide.
        if (!loaded.IsLoaded) return "Профиль из облака не принят: " + loaded.Report.ToText(3);
        if (SiteLoader.SignatureProblem(loaded.Signature, AppInfo.AllowUnsigned) is { } error) return "Профиль из облака не принят: " + error + ".";
        if (!loaded.Profile.IdeText.Equals(update.Cloud.Ide, StringComparison.OrdinalIgnoreCase)) return "Профиль из облака — другого проекта ПЛК.";
        // Files of the already loaded profiles for the same device are handed to Install together
        // with the new content.
        var previous = site.Profiles.Where(item => item.Result.Profile?.Ide == loaded.Profile.Ide).Select(item => item.File);
        ProfileFiles.Install(paths.ProfilesDirectory, loaded.Profile.Ide, loaded.Profile.Name, content, previous, DateTime.Now);
        // В список принятых профиль войдёт после перезапуска; из списка обновлений он убирается сразу.
        ProfileUpdates = ProfileUpdates.Where(item => item != update).ToList();
        // A null cloud version is shown as a dash.
        note($"Облако: поставлен профиль {loaded.Profile.DeviceType.Name} {update.Cloud.Ide} (ПО ПЛК {update.Cloud.Version ?? "—"}) — начнёт действовать после перезапуска программы.");
        return null;
    }

    /// <summary>Раз в сутки: новая версия программы и профили; первая проверка — через 20 с после запуска.</summary>
    async Task ChecksAsync()
    {
        // Hourly ticks only test whether a day has passed; the timer is disposed in finally.
        var timer = new PeriodicTimer(TimeSpan.FromHours(1));
        // MinValue makes the first pass run both checks.
        DateTime updateChecked = DateTime.MinValue;
        try
        {
            // Cancelling during this wait ends the loop through the OperationCanceledException
            // catch below.
            await Task.Delay(TimeSpan.FromSeconds(20), stop.Token).ConfigureAwait(false);
            do
            {
                if (DateTime.UtcNow - updateChecked >= UpdatePeriod)
                {
                    // Stamped before checking, so a failed check is not retried until the next
                    // day.
                    updateChecked = DateTime.UtcNow;
                    // Only CloudException is caught and logged; the profile check follows even if
                    // the version check failed.
                    try { await CheckUpdatesAsync(stop.Token).ConfigureAwait(false); } catch (CloudException error) { Serilog.Log.Information("Облако: новая версия программы не проверена — {Error}", error.Message); }
                    await CheckProfilesSafeAsync().ConfigureAwait(false);
                }
            }
            while (await timer.WaitForNextTickAsync(stop.Token).ConfigureAwait(false));
        }
        catch (OperationCanceledException) { }
        finally { timer.Dispose(); }
    }

    /// <summary>
    /// Wraps the profile check so cloud errors only reach the log; used by the loop and right after
    /// sign-in.
    /// </summary>
    async Task CheckProfilesSafeAsync()
    {
        try { await CheckProfilesAsync(stop.Token).ConfigureAwait(false); }
        catch (CloudException error) { Serilog.Log.Information("Облако: профили не проверены — {Error}", error.Message); }
    }

    void Restore()
    {
        // All three of address, laptop id and key are needed; if any is missing, the laptop starts
        // signed out.
        if (Settings.Address is not { } address || Settings.LaptopId is not { } laptopId || Settings.Key is not { } key) return;
        try
        {
            // Reverse of the storage done in SignInAsync.
            var laptop = LaptopKey.Import(protector.Unprotect(Convert.FromBase64String(key)));
            http = NewClient(address);
            connection = new CloudConnection(http, laptopId, laptop);
            uploader.SignedIn(laptopId);
        }
        catch (Exception error) when (error is CryptographicException or FormatException)
        {
            // A key the protector cannot open or bad Base64 lands here; only the key is cleared,
            // so the address and laptop id stay.
            Serilog.Log.Warning(error, "Облако: ключ ноутбука не расшифрован — нужен вход заново");
            note("Облако: ключ ноутбука не подходит к этому компьютеру или пользователю Windows — войдите в облако заново (Настройки → Облако).");
            Settings.Key = null;
            Save();
        }
    }

    /// <summary>Адрес вида https://облако/ (scheme://host[:port]/ без пути и параметров); ввели без схемы — https.</summary>
    public static string? NormalizeAddress(string? address)
    {
        var text = address?.Trim();
        if (string.IsNullOrEmpty(text)) return null;
        if (!text.Contains("://", StringComparison.Ordinal)) text = "https://" + text;
        // Rejected: unparsable input, any scheme other than https, and http unless the host is
        // loopback.
        if (!Uri.TryCreate(text, UriKind.Absolute, out var uri)
            || uri.Scheme != Uri.UriSchemeHttps && (uri.Scheme != Uri.UriSchemeHttp || !uri.IsLoopback))
            return null;
        return uri.GetLeftPart(UriPartial.Authority) + "/";
    }

    /// <summary>
    /// Страница облака с тем же scheme, host и port, что и облако, — иначе null.
    /// </summary>
    public static string? TrustedPage(string cloudAddress, string pageUrl)
    {
        // Both must be absolute; a relative page address yields null.
        if (!Uri.TryCreate(cloudAddress, UriKind.Absolute, out var cloud) || !Uri.TryCreate(pageUrl, UriKind.Absolute, out var page))
            return null;
        // Uri.Port fills in the default port, so an explicit :443 matches an https address without
        // a port.
        if (page.Scheme != cloud.Scheme || page.Port != cloud.Port
            || !string.Equals(page.Host, cloud.Host, StringComparison.OrdinalIgnoreCase))
            return null;
        // Same rule as NormalizeAddress: plain http only for a loopback host.
        if (page.Scheme != Uri.UriSchemeHttps && !page.IsLoopback) return null;
        return page.AbsoluteUri;
    }

    public string? Address => Settings.Address;

    /// <summary>
    /// Each request is limited to two minutes.
    /// </summary>
    static HttpClient NewClient(string address)
        => new() { BaseAddress = new Uri(address), Timeout = TimeSpan.FromMinutes(2) };

    CloudSettingsFile Load()
    {
        // A null read result also falls back to default settings.
        try { return JsonStore.Read<CloudSettingsFile>(settingsPath) ?? new CloudSettingsFile(); }
        catch (Exception error) when (error is InvalidDataException or IOException or UnauthorizedAccessException)
        {
            Serilog.Log.Warning(error, "Облако: настройки не прочитаны");
            return new CloudSettingsFile();
        }
    }

    void Save()
    {
        // Write failures are only logged; the in-memory settings keep their new values.
        try { JsonStore.Write(settingsPath, Settings); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        { Serilog.Log.Warning(error, "Облако: настройки не записаны"); }
    }

    public async ValueTask DisposeAsync()
    {
        // Order matters: stop the loop and wait for it, then the uploader, then the client, and
        // the token source last because the loop uses its token.
        await stop.CancelAsync().ConfigureAwait(false);
        if (checks is not null) try { await checks.ConfigureAwait(false); } catch (OperationCanceledException) { }
        await uploader.DisposeAsync().ConfigureAwait(false);
        http?.Dispose();
        stop.Dispose();
    }
}
