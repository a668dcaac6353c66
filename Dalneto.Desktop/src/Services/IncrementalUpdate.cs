/*
 * Builds the next version of an install tree from a chunk catalog, reusing blocks already present
 * under the current root and downloading only the missing ones. PrepareAsync first scans local
 * files for catalog chunks, then decides whether a partial download is worthwhile. It then fetches
 * the missing compressed blobs into a cache in parallel and assembles and verifies every target
 * file chunk by chunk. One lock-guarded set of counters is shared by the parallel downloads and
 * the assembly phase for progress. PruneCache bounds that cache and runs before each preparation.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Dalneto.Core;
namespace Dalneto.Desktop.Services;

public static class IncrementalUpdate
{
    public static async Task<bool> PrepareAsync(UpdateChunkCatalog catalog, string archiveUrl, string root, string next, string cache, HttpClient client, long fullPackageBytes, IProgress<UpdatePreparationProgress>? progress, CancellationToken ct)
    {
        UpdateChunks.EnsureRegularPath(cache);
        Directory.CreateDirectory(cache);
        PruneCache(cache);
        progress?.Report(new(UpdatePreparationStage.Checking, 0, 0, 0));
        // ToDictionary throws if the catalog lists the same chunk hash twice.
        var wanted = catalog.Chunks.ToDictionary(c => c.Sha256, StringComparer.OrdinalIgnoreCase);
        var local = new Dictionary<string, LocalBlock>(StringComparer.OrdinalIgnoreCase);
        long localBytes = 0;
        foreach (var file in catalog.Files)
        {
            ct.ThrowIfCancellationRequested();
            var path = Path.Combine(root, file.Path);
            UpdateChunks.EnsureRegularPath(path);
            if (!File.Exists(path)) continue;
            var info = new FileInfo(path);
            // Scanning is capped at 300 MiB per file and 1 GiB in total, and oversize files are
            // skipped rather than ending the loop. For example, after 900 MiB a 200 MiB file is
            // skipped, but a later 100 MiB file is still scanned.
            if (info.Length > 300L * 1024 * 1024 || localBytes + info.Length > 1024L * 1024 * 1024) continue;
            localBytes += info.Length;
            // An unreadable file is skipped, but blocks recorded before the IOException stay in
            // the local map.
            try
            {
                await using var stream = File.OpenRead(path);
                await UpdateChunks.ScanAsync(stream, (data, offset) =>
                {
                    var id = Convert.ToHexString(SHA256.HashData(data.Span));
                    // A block counts only when both its hash and its length match the catalog, and
                    // TryAdd keeps the first location found for each hash.
                    if (wanted.TryGetValue(id, out var chunkInfo) && data.Length == chunkInfo.Bytes) local.TryAdd(id, new(path, offset, data.Length));
                    return ValueTask.CompletedTask;
                }, ct);
            }
            catch (IOException) { }
        }
        var missing = catalog.Chunks.Where(c => !local.ContainsKey(c.Sha256)).ToArray();
        var total = missing.Sum(c => c.DownloadBytes);
        // Returns false before writing anything to next when the delta would cost at least 90% of
        // the full package. For example, with a 100 MB package and 92 MB missing, this returns
        // false.
        if (total >= fullPackageBytes * 0.9) return false;
        var completed = new Dictionary<string, long>();
        var timer = Stopwatch.StartNew();
        var gate = new object();
        long transferred = 0;
        double reportedAt = 0;
        // Records the latest byte count per chunk. Transferred only grows by the increase, so a
        // retry restarting below its earlier count adds nothing until it passes it. Reports are
        // throttled to one per 0.1 s, except on retries and on completion.
        void Report(UpdateChunk chunk, long bytes, int retry)
        {
            lock (gate)
            {
                transferred += Math.Max(0, bytes - completed.GetValueOrDefault(chunk.Sha256));
                completed[chunk.Sha256] = bytes;
                var readyDownloadBytes = completed.Values.Sum();
                var elapsed = timer.Elapsed.TotalSeconds;
                if (retry == 0 && readyDownloadBytes < total && elapsed - reportedAt < .1) return;
                reportedAt = elapsed;
                var speed = elapsed >= 1 ? transferred / elapsed : 0;
                // Speed is withheld for the first second. The remaining time is rounded up, so 3
                // MB left at 1 MB/s gives 3 seconds.
                progress?.Report(new(retry > 0 ? UpdatePreparationStage.Retrying : UpdatePreparationStage.Downloading, readyDownloadBytes, total, speed, speed > 0 ? (int)Math.Min(int.MaxValue, Math.Ceiling((total - readyDownloadBytes) / speed)) : null));
            }
        }
        var transfer = new UpdateTransfer(client, null, 4);
        // Up to four blobs download at once, each cached under its lower-case download hash plus
        // ".br".
        await Parallel.ForEachAsync(missing, new ParallelOptions { MaxDegreeOfParallelism = 4, CancellationToken = ct }, async (chunk, token) =>
        {
            var blob = Path.Combine(cache, chunk.DownloadSha256.ToLowerInvariant() + ".br");
            await transfer.DownloadAsync(UpdateChunks.BlobUri(archiveUrl, chunk), blob, chunk.DownloadBytes, chunk.DownloadSha256, token, (bytes, retry) => Report(chunk, bytes, retry));
        });
        progress?.Report(new(UpdatePreparationStage.Extracting, total, total, 0));
        UpdateChunks.EnsureRegularPath(next);
        Directory.CreateDirectory(next);
        foreach (var file in catalog.Files)
        {
            var target = Path.Combine(next, file.Path);
            UpdateChunks.EnsureRegularPath(target);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            // CreateNew throws if the target already exists, so next must not already hold these
            // files.
            await using (var output = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, true))
            {
                foreach (var index in file.Chunks)
                {
                    ct.ThrowIfCancellationRequested();
                    var chunk = catalog.Chunks[index];
                    byte[]? data = null;
                    if (local.TryGetValue(chunk.Sha256, out var source))
                    {
                        try
                        {
                            UpdateChunks.EnsureRegularPath(source.File);
                            await using var input = File.OpenRead(source.File);
                            // The local block is reread and rehashed because its file may have
                            // changed since the scan. A mismatch or IOException leaves data null,
                            // which falls back to the cache or a download.
                            input.Position = source.Offset;
                            var raw = new byte[source.Bytes];
                            await input.ReadExactlyAsync(raw, ct);
                            if (Convert.ToHexString(SHA256.HashData(raw)).Equals(chunk.Sha256, StringComparison.OrdinalIgnoreCase)) data = raw;
                        }
                        catch (IOException) { }
                    }
                    if (data is null)
                    {
                        lock (gate)
                        {
                            // Only chunks absent from the parallel phase enlarge total, which
                            // keeps the reported total consistent with what is actually fetched.
                            if (!completed.ContainsKey(chunk.Sha256)) total += chunk.DownloadBytes;
                        }
                        // A block fetched above is already in the cache; only a local block that changed is fetched here.
                        if (!File.Exists(Path.Combine(cache, chunk.DownloadSha256.ToLowerInvariant() + ".br")))
                        await transfer.DownloadAsync(UpdateChunks.BlobUri(archiveUrl, chunk), Path.Combine(cache, chunk.DownloadSha256.ToLowerInvariant() + ".br"), chunk.DownloadBytes, chunk.DownloadSha256, ct, (n, r) => Report(chunk, n, r));
                        data = await UpdateChunks.DecodeAsync(Path.Combine(cache, chunk.DownloadSha256.ToLowerInvariant() + ".br"), chunk, ct);
                    }
                    await output.WriteAsync(data, ct);
                }
            }
            // Each assembled file is checked for length and hash. On a mismatch the partly built
            // tree in next is left in place.
            if (!await UpdateChunks.MatchesAsync(target, file.Bytes, file.Sha256, ct)) throw new ProfileException(L10n.Text("Контрольная сумма обновления не совпадает."));
        }
        progress?.Report(new(UpdatePreparationStage.Verifying, total, total, 0));
        return true;
    }

    private sealed record LocalBlock(string File, long Offset, int Bytes);
    /// <summary>
    /// Keeps only names made of 64 lower-case hex digits with .br or .zip, optionally followed by
    /// .part, ordered newest first. The running size includes files that are deleted. Once 512 MiB
    /// is passed, that file and every older one are removed, as are files older than three days.
    /// For example, with 300 MiB and then 250 MiB, the second file and everything older go.
    /// </summary>
    public static void PruneCache(string cache)
    {
        UpdateChunks.EnsureRegularPath(cache);
        if (!Directory.Exists(cache)) return;
        var items = Directory.EnumerateFiles(cache).Where(p => Regex.IsMatch(Path.GetFileName(p), "^[a-f0-9]{64}\\.(?:br|zip)(?:\\.part)?$")).Select(p => new FileInfo(p)).OrderByDescending(f => f.LastWriteTimeUtc).ToArray();
        long size = 0;
        foreach (var item in items)
        {
            UpdateChunks.EnsureRegularPath(item.FullName);
            size += item.Length;
            if (item.LastWriteTimeUtc < DateTime.UtcNow.AddDays(-3) || size > 512L * 1024 * 1024) try { item.Delete(); } catch (IOException) { }
        }
    }
}
