/*
 * Uploads local files to a cloud service in the background by appending each file in chunks, and
 * keeps per-file progress in a JSON state file at statePath. Start launches one loop that runs a
 * pass and then waits up to Period, or less if Trigger wakes it. DisposeAsync cancels that loop
 * and saves state once it has stopped. Within the shown code, ReconcileAsync learns from the
 * server what a newly seen file already holds, UploadAsync decides per entry whether to send now,
 * and SendAsync or UploadHealthAsync push the bytes through one shared ByteThrottle. Server
 * replies become aliases, holds, backoff or day-long refusals, and Summarize turns the state into
 * the published CloudStatus.
 */
using System.Security.Cryptography;
using MivoNia.Core;
using MivoNia.Core.Archive;
using MivoNia.Core.Site;

namespace MivoNia.Cloud.Client;

/// <summary>
/// Фоновая выгрузка файлов в облако MivoNia.
/// </summary>
public sealed partial class CloudUploader : IAsyncDisposable
{
    /// <summary>
    /// ChunkBytes caps the size of one appended chunk. MinChunkBytes is the FileStream buffer size
    /// and equals the lower bound that ChunkFor applies.
    /// </summary>
    public const int ChunkBytes = 4 * 1024 * 1024;
    public const int MinChunkBytes = 64 * 1024;

    public static readonly TimeSpan Period = TimeSpan.FromMinutes(1);
    public static readonly TimeSpan HealthPeriod = TimeSpan.FromMinutes(10);
    /// <summary>
    /// Used for both module refusals and format or limit rejections: such an entry is not sent
    /// again until 24 hours after RefusedUtc or RejectedUtc.
    /// </summary>
    public static readonly TimeSpan RefusedRetry = TimeSpan.FromHours(24);
    public static readonly TimeSpan HoldRetry = TimeSpan.FromMinutes(10);
    public static readonly TimeSpan BacklogPeriod = TimeSpan.FromMinutes(5);
    public static readonly TimeSpan RateWindow = TimeSpan.FromMinutes(10);
    private static readonly TimeSpan SaveEvery = TimeSpan.FromSeconds(30);

    /// <summary>
    /// NewAlias hands out suffixes #2 through #4, so a diverging file can restart under a new key
    /// at most three times.
    /// </summary>
    public const int MaxAliases = 3;
    private readonly SemaphoreSlim running = new(1, 1);
    /// <summary>
    /// Starts at zero with a maximum of one, so any number of Trigger calls between passes collapse
    /// into one early wake-up.
    /// </summary>
    private readonly SemaphoreSlim wake = new(0, 1);
    /// <summary>
    /// Also serves as the lock object for signedIn and for the lazy load of state in SignedIn.
    /// </summary>
    private readonly CancellationTokenSource stop = new();
    private CloudStatus status = CloudStatus.NotConnected;
    private readonly Dictionary<string, BacklogMeta> metas = new(StringComparer.Ordinal);
    private readonly Func<CloudConnection?> connection;
    private readonly UploadFolders folders;
    private readonly string statePath;
    private readonly TimeProvider clock;
    private readonly ByteThrottle throttle;
    private readonly Action<string, Exception?>? log;
    private UploadStateFile? state;
    private Task? loop;
    private DateTime lastSave;
    private DateTime lastOpenSweep;
    private DateTime lastBacklog;
    private long lastBacklogTotal;
    /// <summary>
    /// Per open archive key, this holds the time and length at the start of the current measuring
    /// window. rates holds the growth derived from it, in bytes per day.
    /// </summary>
    private readonly Dictionary<string, (DateTime At, long Length)> growth = new(StringComparer.Ordinal);
    private readonly Dictionary<string, long> rates = new(StringComparer.Ordinal);
    private bool heldThisPass;
    private string? signedIn;

    public CloudUploader(Func<CloudConnection?> connection, UploadFolders folders, string statePath,
        Func<double> speedMegabits, TimeProvider? time = null, TimeProvider? throttleTime = null,
        Action<string, Exception?>? log = null)
    {
        this.connection = connection;
        this.folders = folders;
        this.statePath = statePath;
        this.log = log;
        this.clock = time ?? TimeProvider.System;
        // The speed setting is clamped to 0.1–1000 megabits before conversion, so a zero or
        // negative setting still yields a small positive rate.
        throttle = new ByteThrottle(
            () => ByteThrottle.FromMegabits(Math.Clamp(speedMegabits(), 0.1, 1000)),
            throttleTime);
    }

    public void Start()
    {
        // A second call does nothing while a loop task exists.
        if (loop is null)
        {
            loop = Task.Run(LoopAsync);
        }
    }

    public void Trigger()
    {
        try
        {
            // Checking CurrentCount avoids releasing past the maximum of one. The catch covers two
            // callers who both saw zero.
            if (wake.CurrentCount == 0)
            {
                wake.Release();
            }
        }
        catch (SemaphoreFullException)
        {
        }
    }

    public CloudStatus Status => Volatile.Read(ref status);

    private DateTime Now => clock.GetUtcNow().UtcDateTime;

    public void SignedIn(string laptopId)
    {
        lock (stop)
        {
            // The state is loaded here if needed, so the last upload time stored on disk shows in
            // the status before the first pass runs.
            state ??= Load();
            // Only NotConnected moves to Queued. An Error, Held or Uploaded status is left for the
            // next pass to replace.
            if (Status.State == CloudState.NotConnected)
            {
                Volatile.Write(ref status, CloudStatus.NotConnected with
                {
                    State = CloudState.Queued,
                    LastUploadUtc = state.LastUploadUtc,
                });
            }

            signedIn = laptopId;
        }

        Trigger();
    }

    /// <summary>
    /// Takes the pending account and clears it under the lock, so each sign-in is applied once.
    /// When the laptop id changes, module refusals on all entries are cleared so they are tried at
    /// once under the new id. Rejected flags are kept. The state is saved immediately.
    /// </summary>
    private void ApplySignedIn(UploadStateFile current)
    {
        string? account;
        lock (stop)
        {
            account = signedIn;
            signedIn = null;
        }

        if (account is null || current.LaptopId == account)
        {
            return;
        }

        current.LaptopId = account;
        foreach (UploadEntry entry in current.Files.Values)
        {
            entry.Refused = null;
            entry.RefusedModule = null;
            entry.RefusedUtc = null;
        }

        Save(true);
    }

    /// <summary>
    /// Cancellation during a pass ends the loop. Any other exception is logged and shown as Error,
    /// and the loop waits as usual and tries again. WaitAsync times out after Period, so a pass
    /// starts at least once a minute even without Trigger.
    /// </summary>
    private async Task LoopAsync()
    {
        while (!stop.IsCancellationRequested)
        {
            try
            {
                await RunOnceAsync(stop.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (stop.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                log?.Invoke("Облако: проход выгрузки не выполнен", ex);
                SetStatus(CloudState.Error, ex.Message);
            }

            try
            {
                await wake.WaitAsync(Period, stop.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    private async Task ReconcileAsync(CloudConnection cloud, UploadStateFile current,
        IReadOnlyList<UploadCandidate> candidates, CancellationToken token)
    {
        // Only non-health candidates with no local record are asked about, 200 per FileStatusAsync
        // request.
        List<UploadCandidate> unknown = candidates.Where(item =>
            item.Kind != CloudFileKind.Health && !current.Files.ContainsKey(item.Key)).ToList();
        foreach (UploadCandidate[] batch in unknown.Chunk(200))
        {
            FileStatusResponse response = await cloud.FileStatusAsync(batch.Select(Probe).ToList(), token).ConfigureAwait(false);
            foreach (UploadCandidate candidate in batch)
            {
                // An entry is created even when the server knows nothing of the file, so the file
                // is not probed again on later passes.
                UploadEntry entry = new();
                current.Files[candidate.Key] = entry;
                FileState? server = response.Files.FirstOrDefault(item => item.Key == candidate.Key);
                if (server is null || server.Stored <= 0)
                {
                    continue;
                }

                // The local prefix of the server's stored length is hashed and compared. For
                // example, if the server holds 3 MB of a 5 MB file and the hashes match, the entry
                // resumes at 3 MB with Complete false. If the server holds more than the local
                // file, or the hash differs, the file restarts from zero under a new alias.
                if (server.Stored <= candidate.Length
                    && server.Sha256 is not null
                    && PrefixHash(candidate.Path, server.Stored) == server.Sha256)
                {
                    entry.Uploaded = server.Stored;
                    // The copy counts as complete only when it covers the current length.
                    entry.Complete = server.Complete && server.Stored == candidate.Length;
                }
                else
                {
                    NewAlias(entry, candidate.Key);
                }
            }
        }

        Save(true);
    }

    private async Task UploadAsync(CloudConnection cloud, UploadStateFile current,
        UploadCandidate candidate, CancellationToken token)
    {
        if (!current.Files.TryGetValue(candidate.Key, out UploadEntry? entry))
        {
            entry = current.Files[candidate.Key] = new UploadEntry();
        }

        // Checks run in order: complete or held, then rejected, then backoff, then module refusal.
        // Any of them skips the file for this pass.
        if (entry.Complete || IsHeld(current, candidate))
        {
            return;
        }

        if (entry.Rejected)
        {
            // A rejection is lifted only after RefusedRetry has passed since RejectedUtc. NewAlias
            // sets Rejected without RejectedUtc, so those entries stay rejected.
            if (entry.RejectedUtc is { } rejected && Now - rejected >= RefusedRetry)
            {
                entry.Rejected = false;
                entry.RejectedUtc = null;
                entry.Refused = null;
            }
            else
            {
                return;
            }
        }

        if (entry.RetryUtc is { } retry && Now < retry)
        {
            return;
        }
        if (entry.RefusedUtc is { } refused && Now - refused < RefusedRetry)
        {
            return;
        }

        // Refusal fields are cleared before sending, so a module that now accepts the file no
        // longer shows as refused.
        entry.Refused = null;
        entry.RefusedModule = null;
        entry.RefusedUtc = null;
        try
        {
            await SendAsync(cloud, current, candidate, entry, token).ConfigureAwait(false);
            entry.Failures = 0;
            entry.RetryUtc = null;
        }
        catch (CloudException ex) when (ex.IsHold)
        {
            // With metadata, the whole stream is held from the day given by the server, or from
            // the file's own day. Without it, only this file waits HoldRetry.
            BacklogMeta? held = Meta(candidate);
            if (held is not null)
            {
                Hold(current, new HeldStream(held.Stream, ex.Day ?? held.Day, ex.Module ?? held.Serial));
            }
            else
            {
                entry.RetryUtc = Now + HoldRetry;
            }

            heldThisPass = true;
        }
        catch (CloudException ex) when (ex.Reason is "server" or "http")
        {
            entry.Failures++;
            // Backoff doubles from 10 minutes: 1 failure gives 10, 2 give 20, 3 give 40, and from
            // 7 onward it is capped at 360 minutes.
            entry.RetryUtc = Now + Backoff(entry.Failures);
            log?.Invoke($"Облако: файл {candidate.Key} — {ex.Message} Следующая попытка — через {Backoff(entry.Failures).TotalMinutes:0} мин.", null);
        }
        catch (CloudException ex) when (ex.Reason == "conflict")
        {
            // If the server holds an incomplete prefix no longer than the local file, sending
            // resumes from there. If it holds all bytes of a closed file, the file is done. Any
            // other conflict restarts the file under a new alias.
            if (ex.Stored is { } accepted && accepted <= candidate.Length && ex.Complete != true)
            {
                entry.Uploaded = accepted;
            }
            else if (ex.Complete == true && !candidate.Open && ex.Stored == candidate.Length)
            {
                entry.Complete = true;
            }
            else
            {
                NewAlias(entry, candidate.Key);
            }
        }
        catch (CloudException ex) when (ex.Reason == "diverged")
        {
            NewAlias(entry, candidate.Key);
        }
        catch (CloudException ex) when (ex.Reason == "module")
        {
            entry.Refused = ex.Message;
            entry.RefusedModule = ex.Module;
            entry.RefusedUtc = Now;
        }
        catch (CloudException ex) when (ex.Reason is "format" or "limit")
        {
            entry.Rejected = true;
            entry.RejectedUtc = Now;
            entry.Refused = ex.Message;
            log?.Invoke($"Облако не принимает файл {candidate.Key}: {ex.Message} Повтор — через сутки.", null);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Read errors leave the entry unchanged and add no backoff, so the file is tried again
            // on the next pass.
            log?.Invoke($"Облако: файл {candidate.Key} не прочитан", ex);
        }

        Save(entry.Complete);
    }

    private async Task SendAsync(CloudConnection cloud, UploadStateFile current,
        UploadCandidate candidate, UploadEntry entry, CancellationToken token)
    {
        // The read share includes ReadWrite and Delete, so the file can still be written or
        // removed by whoever is producing it while it is uploaded.
        await using FileStream stream = new(candidate.Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, MinChunkBytes, FileOptions.Asynchronous);
        long length = stream.Length;
        // Once a file has diverged, all appends go to its alias key.
        string key = entry.Alias ?? candidate.Key;
        bool archive = candidate.Kind == CloudFileKind.Archive;
        // The chunk size comes from ChunkFor: at 50,000 bytes per second it is 3,000,000 bytes,
        // and at 1,000 bytes per second it is clamped up to 65,536.
        int size = ChunkFor(throttle.BytesPerSecond);
        string? fileHash = null;
        while (true)
        {
            long start = entry.Uploaded;
            long end;
            if (archive)
            {
                // The header end is computed only on the first chunk. A resume point is taken to
                // be a boundary already accepted.
                long headerEnd = start == 0 ? HeaderEnd(stream, length) : start;
                // An unreadable header on an open file means waiting for more data. On a closed
                // file it is a format rejection.
                if (start == 0 && headerEnd < 0)
                {
                    if (candidate.Open)
                    {
                        break;
                    }
                    throw new CloudException("Файл архива с повреждённым заголовком.", "format");
                }

                // The end is taken from ArchiveFrames.WholeEnd, limited to start + size and the
                // file length. If that gives no progress while the throttled size is below
                // ChunkBytes, it is retried with the full ChunkBytes limit, so a unit larger than
                // a slow-rate chunk can still be sent.
                end = ArchiveFrames.WholeEnd(stream, headerEnd, Math.Min(length, Math.Max(headerEnd, start + size)));
                if (end == headerEnd && size < ChunkBytes)
                    end = ArchiveFrames.WholeEnd(stream, headerEnd, Math.Min(length, Math.Max(headerEnd, start + ChunkBytes)));
                if (end == headerEnd && candidate.Open)
                {
                    break;
                }

                // No progress on a closed file before its end is treated as a damaged record and
                // rejected.
                if (end == headerEnd && end < length)
                {
                    throw new CloudException("В файле архива повреждённая запись.", "format");
                }
            }
            else
            {
                end = Math.Min(length, start + size);
            }

            // Only a closed file whose chunk reaches the end is final. An open file is never
            // reported as finished. A closed file already fully stored still sends one empty final
            // chunk carrying the hash.
            bool final = !candidate.Open && end >= length;
            if (end <= start && !final)
            {
                break;
            }

            byte[] chunk = new byte[end - start];
            stream.Position = start;
            await stream.ReadExactlyAsync(chunk, token).ConfigureAwait(false);
            if (final)
            {
                // The whole-file hash is computed once per call and sent only with the final
                // chunk. The position is set again before every read, so this pass over the stream
                // does not disturb chunking.
                fileHash ??= await HashAsync(stream, token).ConfigureAwait(false);
            }

            AppendResponse response = await cloud.AppendAsync(key, candidate.Kind, start, final,
                final ? fileHash : null, chunk, throttle, token).ConfigureAwait(false);
            // The server's Stored value becomes the next start, so the server decides where
            // sending resumes.
            entry.Uploaded = response.Stored;
            entry.Complete = response.Complete;
            current.LastUploadUtc = Now;
            // Called without candidates, Summarize subtracts only the bytes just accepted from the
            // queued total.
            Summarize(current, null, CloudState.Queued, null, response.Stored - start);
            Save(false);
            if (response.Complete || final)
            {
                break;
            }

            // Stops an open file once the server holds everything that existed when the stream was
            // opened.
            if (response.Stored >= length)
            {
                break;
            }
        }
    }

    private async Task UploadHealthAsync(CloudConnection cloud, UploadStateFile current,
        UploadCandidate candidate, CancellationToken token)
    {
        // Health files are tracked by the name of their parent folder and sent whole from memory.
        string folder = Path.GetFileName(Path.GetDirectoryName(candidate.Path)) ?? string.Empty;
        byte[] bytes;
        try { bytes = await File.ReadAllBytesAsync(candidate.Path, token).ConfigureAwait(false); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return; }

        string hash = Convert.ToHexStringLower(SHA256.HashData(bytes));
        current.Health.TryGetValue(folder, out HealthEntry? sent);
        // Nothing is sent when the content hash matches the last send, or when the last send was
        // less than HealthPeriod ago.
        if (sent?.Sha256 == hash || sent is not null && Now - sent.SentUtc < HealthPeriod)
        {
            return;
        }

        // Each send uses a fresh key with a timestamp suffix, so every version is stored
        // separately on the server.
        string key = $"{candidate.Key}@{Now:yyyyMMdd-HHmmss}";
        try
        {
            int start = 0;
            // The start == 0 condition lets an empty file go out as one empty final chunk.
            while (start < bytes.Length || start == 0)
            {
                int size = Math.Min(ChunkFor(throttle.BytesPerSecond), bytes.Length - start);
                bool final = start + size >= bytes.Length;
                AppendResponse response = await cloud.AppendAsync(key, CloudFileKind.Health, start, final,
                    final ? hash : null, bytes[start..(start + size)], throttle, token).ConfigureAwait(false);
                start = (int)response.Stored;
                if (response.Complete || final)
                {
                    break;
                }
            }

            current.LastUploadUtc = Now;
        }
        catch (CloudException ex) when (ex.Reason is "module" or "format" or "limit" or "conflict")
        {
            log?.Invoke($"Облако не приняло «Мощность ступеней» {folder}: {ex.Message}", null);
            current.Health[folder] = new HealthEntry { Sha256 = sent?.Sha256 ?? string.Empty, SentUtc = Now };
            Save(true);
            return;
        }

        current.Health[folder] = new HealthEntry { Sha256 = hash, SentUtc = Now };
        Save(true);
    }

    /// <summary>
    /// Drops records of files that are no longer candidates, so a file that comes back is probed
    /// again by ReconcileAsync.
    /// </summary>
    private static void Prune(UploadStateFile current, IReadOnlyList<UploadCandidate> candidates)
    {
        HashSet<string> keys = candidates.Select(item => item.Key).ToHashSet(StringComparer.Ordinal);
        foreach (string key in current.Files.Keys.Where(key => !keys.Contains(key)).ToList())
        {
            current.Files.Remove(key);
        }
    }

    /// <summary>
    /// Without candidates, the previous queued bytes are reduced by sent and the file count is
    /// kept. With candidates, both are recounted. Entries that are complete, rejected or carry any
    /// RefusedUtc are skipped. A file with no record counts in full. For example, a 10 MB file with
    /// 4 MB uploaded adds 6 MB and one file.
    /// </summary>
    private void Summarize(UploadStateFile current, IReadOnlyList<UploadCandidate>? candidates,
        CloudState? forced, string? error, long sent = 0)
    {
        DateTime now = Now;
        List<string> modules = current.Files.Values.Where(entry => entry.RefusedUtc is { } refused
                && now - refused < RefusedRetry && entry.RefusedModule is not null)
            .Select(entry => entry.RefusedModule!)
            .Distinct(StringComparer.Ordinal)
            .OrderBy(serial => serial, StringComparer.Ordinal)
            .ToList();
        long queuedBytes = Math.Max(0, Status.QueuedBytes - Math.Max(0, sent));
        int files = Status.QueuedFiles;
        if (candidates is not null)
        {
            queuedBytes = 0;
            files = 0;
            foreach (UploadCandidate candidate in candidates.Where(item => item.Kind != CloudFileKind.Health))
            {
                if (current.Files.TryGetValue(candidate.Key, out UploadEntry? entry)
                    && (entry.Complete || entry.Rejected || entry.RefusedUtc is not null))
                {
                    continue;
                }

                long left = candidate.Length - (entry?.Uploaded ?? 0);
                if (left > 0)
                {
                    queuedBytes += left;
                    files++;
                }
            }
        }

        int rejected = current.Files.Values.Count(entry => entry.Rejected);
        int stuck = current.Files.Values.Count(entry => entry is not null && !entry.Complete && entry.Failures > 0);
        // The rejected or stuck message is produced only when no state, error or refused module
        // was supplied. Rejection takes priority over stuck files.
        if (forced is null && error is null && modules.Count == 0)
        {
            if (rejected > 0 || stuck > 0)
            {
                error = rejected > 0
                    ? $"Облако не приняло файлов: {rejected} (формат или размер) — повтор раз в сутки; возможно, облако старше программы."
                    : $"Облако ответило ошибкой по файлам: {stuck} — повтор позже, остальные выгружаются.";
                forced = CloudState.Error;
            }
        }

        // Holds without a module serial share one label, so several such streams appear once.
        List<string> held = current.Held.Select(item => item.Serial is null
            ? "данные группы" : "модуль №" + item.Serial).Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToList();
        // Precedence: forced state, then refused modules, then held streams, then queued files,
        // then Uploaded.
        CloudState state = forced ?? (modules.Count > 0 ? CloudState.Refused : held.Count > 0 ? CloudState.Held
            : files > 0 ? CloudState.Queued : CloudState.Uploaded);
        Volatile.Write(ref status, new CloudStatus(state, queuedBytes, files, current.LastUploadUtc, error, modules)
        {
            ClockDifference = ClockDifference,
            Held = held,
        });
    }

    /// <summary>
    /// Only archive candidates whose metadata has Detail set can be held. A file is held when its
    /// stream has a hold and its day is the held day or later.
    /// </summary>
    private bool IsHeld(UploadStateFile current, UploadCandidate candidate)
    {
        if (current.Held.Count == 0 || candidate.Kind != CloudFileKind.Archive)
        {
            return false;
        }

        BacklogMeta? meta = Meta(candidate);
        return meta?.Detail == true && current.Held.Any(item => item.Stream == meta.Stream && meta.Day >= item.Day);
    }

    /// <summary>
    /// Keeps one hold per stream with the earliest day. For example, with day 5 held, a hold for
    /// day 3 replaces it, while a hold for day 7 is ignored.
    /// </summary>
    private static void Hold(UploadStateFile current, HeldStream held)
    {
        int index = current.Held.FindIndex(item => item.Stream == held.Stream);
        if (index < 0)
        {
            current.Held.Add(held);
        }
        else if (held.Day < current.Held[index].Day)
        {
            current.Held[index] = held;
        }
    }

    private void TrackGrowth(IReadOnlyList<UploadCandidate> candidates, DateTime now)
    {
        // Tracking is dropped for keys that are no longer open archives. A first sighting only
        // records the baseline.
        List<UploadCandidate> open = [.. candidates.Where(item => item is
            { Open: true, Kind: CloudFileKind.Archive })];
        foreach (string key in growth.Keys.Where(key => open.All(item => item.Key != key)).ToList())
        {
            growth.Remove(key);
            rates.Remove(key);
        }

        foreach (UploadCandidate candidate in open)
        {
            if (!growth.TryGetValue(candidate.Key, out (DateTime At, long Length) start))
            {
                growth[candidate.Key] = (now, candidate.Length);
                continue;
            }

            TimeSpan elapsed = now - start.At;
            if (elapsed < RateWindow)
            {
                continue;
            }

            // After at least RateWindow, growth is scaled to a day. For example, 1,000,000 bytes
            // over 20 minutes gives 72,000,000 per day. Shrinking files give zero. The baseline is
            // reset after an hour, so the rate follows recent growth.
            rates[candidate.Key] = (long)Math.Max(0, (candidate.Length - start.Length) / elapsed.TotalDays);
            if (elapsed >= TimeSpan.FromHours(1))
            {
                growth[candidate.Key] = (now, candidate.Length);
            }
        }
    }

    /// <summary>
    /// Keeps queued counts, modules, holds and the last upload time from the current status, and
    /// replaces only the state, the error and the clock difference.
    /// </summary>
    private void SetStatus(CloudState state, string? error)
    {
        CloudStatus current = Status;
        Volatile.Write(ref status, current with
        {
            State = state,
            Error = error,
            ClockDifference = ClockDifference,
        });
    }

    private TimeSpan ClockDifference => connection()?.ClockOffset ?? TimeSpan.Zero;

    /// <summary>
    /// The first alias is key#2. An existing alias #n becomes #n+1, parsed after the last '#' so a
    /// '#' inside the key does not interfere. Past #4 the entry is rejected without RejectedUtc, so
    /// the day-long retry in UploadAsync never lifts it.
    /// </summary>
    private void NewAlias(UploadEntry entry, string key)
    {
        int order = 2;
        if (entry.Alias is { } existing)
        {
            int mark = existing.LastIndexOf('#');
            if (mark > 0 && int.TryParse(existing[(mark + 1)..], out int parsed))
            {
                order = parsed + 1;
            }
        }

        if (order > MaxAliases + 1)
        {
            entry.Rejected = true;
            entry.Refused = $"Файл снова расходится с принятым облаком — после {MaxAliases} повторов выгрузка остановлена.";
            log?.Invoke($"Облако: файл {key} расходится с принятым облаком в {MaxAliases + 1}-й раз — выгрузка файла остановлена", null);
            return;
        }

        entry.Alias = $"{key}#{order}";
        entry.Uploaded = 0;
        entry.Complete = false;
    }

    public static TimeSpan Backoff(int failures)
    {
        double minutes = 10 * Math.Pow(2, Math.Clamp(failures - 1, 0, 10));
        return TimeSpan.FromMinutes(Math.Min(360, minutes));
    }

    /// <summary>
    /// Aims at about one minute of transfer per chunk, clamped to between 64 KiB and ChunkBytes.
    /// </summary>
    public static int ChunkFor(long bytesPerSecond)
    {
        return (int)Math.Clamp(bytesPerSecond * 60, 64 * 1024, ChunkBytes);
    }

    /// <summary>
    /// Archives report an identity from their header when it can be read, and trial files report a
    /// SHA-256 of their whole content. Other kinds, and any file that fails to read, report only
    /// key, kind and length.
    /// </summary>
    private static FileProbe Probe(UploadCandidate candidate)
    {
        try
        {
            switch (candidate.Kind)
            {
                case CloudFileKind.Archive:
                    {
                        using FileStream archive = new(candidate.Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                        bool read = ReadHeader(archive, archive.Length, out ArchiveHeader? header) >= 0;
                        return new FileProbe(candidate.Key, candidate.Kind, candidate.Length,
                            read ? ArchiveIdentity.Of(header, candidate.Key) : null, null);
                    }
                case CloudFileKind.Trial:
                    {
                        using FileStream trial = new(candidate.Path, FileMode.Open, FileAccess.Read,
                            FileShare.ReadWrite | FileShare.Delete);
                        return new FileProbe(candidate.Key, candidate.Kind, candidate.Length, null, Convert.ToHexStringLower(SHA256.HashData(trial)));
                    }
                default:
                    return new FileProbe(candidate.Key, candidate.Kind, candidate.Length, null, null);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new FileProbe(candidate.Key, candidate.Kind, candidate.Length, null, null);
        }
    }

    private static long HeaderEnd(Stream stream, long length)
    {
        return ReadHeader(stream, length, out _);
    }

    /// <summary>
    /// Reads the first 64 KiB, or the whole file if shorter. When the parser reports that the
    /// header ends beyond that window, it rereads up to that end. For example, a header ending at
    /// 100,000 bytes triggers a second read of 100,000 bytes. It returns -1 when the header is
    /// invalid, ends at zero, ends past the file, or ends within the current window without being
    /// complete.
    /// </summary>
    private static long ReadHeader(Stream stream, long length, out ArchiveHeader? header)
    {
        header = null;
        int count = (int)Math.Min(length, 64 * 1024);
        while (true)
        {
            byte[] window = new byte[count];
            stream.Position = 0;
            stream.ReadExactly(window);
            ArchiveHeaderStatus status = ArchiveFrames.ReadHeader(window, out ArchiveHeader? value, out int headerEnd, out _);
            if (status == ArchiveHeaderStatus.Ok)
            {
                header = value;
                return headerEnd;
            }

            if (status == ArchiveHeaderStatus.Invalid || headerEnd == 0 || headerEnd > length || headerEnd <= count)
            {
                return -1;
            }

            count = headerEnd;
        }
    }

    private static async Task<string> HashAsync(Stream stream, CancellationToken token)
    {
        stream.Position = 0;
        byte[] hash = await SHA256.HashDataAsync(stream, token).ConfigureAwait(false);
        return Convert.ToHexStringLower(hash);
    }

    /// <summary>
    /// Hashes the first length bytes. If the file is shorter, it stops early and the hash covers
    /// fewer bytes.
    /// </summary>
    private static string? PrefixHash(string path, long length)
    {
        using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        using IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        byte[] buffer = new byte[256 * 1024];
        long left = length;
        while (left > 0)
        {
            int read = stream.Read(buffer, 0, (int)Math.Min(buffer.Length, left));
            if (read == 0)
            {
                break;
            }

            hash.AppendData(buffer, 0, read);
            left -= read;
        }
        return Convert.ToHexStringLower(hash.GetHashAndReset());
    }

    private UploadStateFile Load()
    {
        try
        {
            // A missing, damaged or unreadable state file gives an empty state. ReconcileAsync
            // then rebuilds progress from the server.
            return JsonStore.Read<UploadStateFile>(statePath) ?? new UploadStateFile();
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException)
        {
            log?.Invoke("Облако: учёт выгрузки не прочитан — облако подскажет, что уже принято", ex);
            return new UploadStateFile();
        }
    }

    /// <summary>
    /// The loop is awaited before the final save, so that save happens after the pass has stopped
    /// changing state. The token source is disposed last.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await stop.CancelAsync().ConfigureAwait(false);
        if (loop is not null)
        {
            try
            {
                await loop.ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }
        }

        Save(true);
        stop.Dispose();
    }

    /// <summary>
    /// Stream and Day key the holds. Serial labels a held module, and Detail decides whether IsHeld
    /// applies to the file.
    /// </summary>
    private sealed record BacklogMeta(string Stream, string? Serial, DateOnly Day, bool Detail);
}
