using System.Net;
using MivoNia.Core.Archive;
using MivoNia.Core.Site;

namespace MivoNia.Cloud.Client;

/// <summary>
/// One pass of the upload loop, the state file and the archive stream metadata.
/// </summary>
public sealed partial class CloudUploader
{
    /// <summary>
    /// One pass: scan, learn what the cloud already holds, send health files and files, report
    /// the backlog every <see cref="BacklogPeriod"/>, then summarize and save. Passes never
    /// overlap.
    /// </summary>
    private async Task RunOnceAsync(CancellationToken token)
    {
        await running.WaitAsync(token).ConfigureAwait(false);
        try
        {
            CloudConnection? cloud = connection();
            if (cloud is null)
            {
                Volatile.Write(ref status, CloudStatus.NotConnected);
                return;
            }

            UploadStateFile current;
            lock (stop)
            {
                current = state ??= Load();
            }

            ApplySignedIn(current);
            heldThisPass = false;
            IReadOnlyList<UploadCandidate> candidates = UploadScanner.Scan(folders);
            TrackGrowth(candidates, Now);
            CloudState? forced = null;
            string? error = null;
            try
            {
                await ReconcileAsync(cloud, current, candidates, token).ConfigureAwait(false);
                foreach (UploadCandidate candidate in candidates)
                {
                    token.ThrowIfCancellationRequested();
                    await (candidate.Kind == CloudFileKind.Health
                        ? UploadHealthAsync(cloud, current, candidate, token)
                        : UploadAsync(cloud, current, candidate, token)).ConfigureAwait(false);
                }

                Prune(current, candidates);
                foreach (string key in metas.Keys.Where(key => !current.Files.ContainsKey(key)).ToList())
                {
                    metas.Remove(key);
                }

                // A hold met in this pass is reported at once, so the cloud answers with every
                // stream it holds.
                if (heldThisPass || Now - lastBacklog >= BacklogPeriod)
                {
                    await SendBacklogAsync(cloud, current, candidates, token).ConfigureAwait(false);
                }
            }
            catch (CloudException ex) when (ex.IsNetwork || ex.StatusCode == HttpStatusCode.Unauthorized)
            {
                // Without a network the files wait on disk; a key the cloud no longer accepts
                // needs a new sign-in.
                forced = ex.IsNetwork ? CloudState.Offline : CloudState.SignInAgain;
                error = ex.Message;
            }

            Summarize(current, candidates, forced, error);
            Save(true);
        }
        finally
        {
            running.Release();
        }
    }

    /// <summary>
    /// Tells the cloud how many archive bytes wait here, by stream, and takes its list of held
    /// streams. An empty backlog is not repeated.
    /// </summary>
    private async Task SendBacklogAsync(CloudConnection cloud, UploadStateFile current,
        IReadOnlyList<UploadCandidate> candidates, CancellationToken token)
    {
        List<(BacklogMeta Meta, long Left)> queued = [];
        foreach (UploadCandidate candidate in candidates.Where(item => item.Kind == CloudFileKind.Archive))
        {
            current.Files.TryGetValue(candidate.Key, out UploadEntry? entry);
            long left = candidate.Length - (entry?.Uploaded ?? 0);
            if (entry is { Complete: true } or { Rejected: true } || left <= 0 || Meta(candidate) is not { } meta)
            {
                continue;
            }

            queued.Add((meta, left));
        }

        List<BacklogStream> streams = [.. queued.GroupBy(item => item.Meta.Stream, StringComparer.Ordinal).Select(stream =>
        {
            long[] days = [.. stream.GroupBy(item => item.Meta.Day).Select(day => day.Sum(item => item.Left))];
            return new BacklogStream(stream.Key, stream.First().Meta.Serial ?? string.Empty, days.Sum(),
                stream.Min(item => item.Meta.Day), stream.Max(item => item.Meta.Day),
                days.Distinct().Count() == 1 ? days[0] : null);
        })];
        long total = streams.Sum(item => item.Bytes);
        lastBacklog = Now;
        if (total == 0 && lastBacklogTotal == 0 && current.Held.Count == 0 && !heldThisPass)
        {
            return;
        }

        BacklogAnswer? answer = await cloud.BacklogAsync(new BacklogReport(total, streams), token).ConfigureAwait(false);
        lastBacklogTotal = total;
        // The answer lists every stream the cloud holds, so a released stream is sent again. An
        // answer without the list leaves the holds as they are.
        if (answer?.Held is { } held)
        {
            current.Held.Clear();
            foreach (HeldStream item in held)
            {
                Hold(current, item);
            }
        }
    }

    /// <summary>
    /// Writes the state file, at most once per <see cref="SaveEvery"/> unless forced.
    /// </summary>
    private void Save(bool force)
    {
        UploadStateFile? current = state;
        if (current is null || !force && Now - lastSave < SaveEvery)
        {
            return;
        }

        try
        {
            JsonStore.Write(statePath, current);
            lastSave = Now;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            log?.Invoke("Облако: учёт выгрузки не записан", ex);
        }
    }

    /// <summary>
    /// The stream, module serial and day of an archive file, from its header, and whether it is
    /// a detail file, from its name. Null for other files and unreadable headers.
    /// </summary>
    private BacklogMeta? Meta(UploadCandidate candidate)
    {
        if (candidate.Kind != CloudFileKind.Archive)
        {
            return null;
        }

        if (metas.TryGetValue(candidate.Key, out BacklogMeta? known))
        {
            return known;
        }

        try
        {
            using FileStream archive = new(candidate.Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            if (ReadHeader(archive, archive.Length, out ArchiveHeader? header) < 0 || header is null)
            {
                return null;
            }

            bool detail = Path.GetFileName(candidate.Key).Contains(".detail.", StringComparison.OrdinalIgnoreCase);
            return metas[candidate.Key] = new BacklogMeta(header.StreamId, header.Serial, ArchiveFormat.UtcDay(header.Created), detail);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
