/*
 * Manages on-disk update workspaces and downloads update assets into them. UpdateStorage holds an
 * operation.lock file open with no sharing to give one holder exclusive use of a workspace. It
 * records the owning process in owner.json through atomic replace-writes and checks free space and
 * tree or archive sizes before work starts. It flushes and deletes trees, and Discard and Prune
 * read the owner record under the lock to decide which workspaces to delete or trim.
 * UpdateTransfer streams one asset into a fixed .tmp sibling, resumes it with Range requests
 * across attempts, and moves it onto the destination only after the length and SHA-256 match.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using Dalneto.Core;

namespace Dalneto.Desktop.Services;

/// <summary>Closed update-disk budget failure; upper layers render fixed text only.</summary>
public sealed class UpdateDiskSpaceException()
    : ProfileException(L10n.Text("Недостаточно свободного места для обновления. Освободите место на диске и повторите попытку."));

/// <summary>Bounded update transaction storage, locking, streaming transfer, and recovery cleanup.</summary>
public static class UpdateStorage
{
    /// <summary>Permanent filesystem slack retained after the exact transaction reservation.</summary>
    public const long ReserveBytes = 67108864L;

    /// <summary>Owner-only no-break operation lock retaining its process-lifetime handle.</summary>
    public static FileStream Lock(string workspace)
    {
        UpdateChunks.EnsureRegularPath(workspace);
        Directory.CreateDirectory(workspace);
        string file = Path.Combine(workspace, "operation.lock");
        UpdateChunks.EnsureRegularPath(file);
        // FileShare.None makes any other open of this file fail with IOException while the
        // returned stream lives, so the caller holds the lock until it disposes the stream.
        // OpenOrCreate keeps an existing lock file instead of truncating it.
        return new FileStream(file, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
    }

    /// <summary>Bounded liveness wait within the caller's normal transaction lifetime.</summary>
    public static async Task<FileStream> WaitForLockAsync(string workspace, CancellationToken ct)
    {
        // There is no attempt limit: the loop polls every 250 ms until the lock is taken or ct is
        // cancelled. Only IOException counts as contention, and any other exception from Lock
        // propagates at once.
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            try { return Lock(workspace); } catch (IOException) { await Task.Delay(250, ct); }
        }
    }

    /// <summary>Marks the exact active owner PID and immutable start-time witness.</summary>
    public static void State(string workspace, string state)
    {
        string owner = Path.Combine(workspace, "owner.json");
        int pid = Environment.ProcessId;
        // The start time is stored as UTC ticks so Alive can tell this process from a later one
        // that reuses the same PID.
        var started = Process.GetCurrentProcess().StartTime;
        AtomicWrite(owner, JsonSerializer.Serialize(new Owner(pid, started.ToUniversalTime().Ticks, state)));
    }

    /// <summary>Flushed temporary write followed by a replacing move onto the target path.</summary>
    public static void AtomicWrite(string path, string text)
    {
        UpdateChunks.EnsureRegularPath(path);
        // The temp name is a fixed sibling of the target, and FileMode.Create truncates any
        // leftover copy. Flush(true) commits the bytes to disk before the move, so readers of path
        // see either the old text or the complete new text.
        string temp = path + ".tmp";
        UpdateChunks.EnsureRegularPath(temp);
        using (var stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
        { stream.Write(System.Text.Encoding.UTF8.GetBytes(text)); stream.Flush(true); }
        File.Move(temp, path, true);
    }

    /// <summary>True only while the recorded PID and start-time witness both identify this owner.</summary>
    public static bool Alive(int pid, long started)
    {
        try
        {
            using var owner = Process.GetProcessById(pid);
            // Both the start-time ticks and the running state must match. Any lookup failure, such
            // as a PID that no longer exists, yields false instead of throwing.
            return owner.StartTime.ToUniversalTime().Ticks == started && !owner.HasExited;
        }
        catch { return false; }
    }

    /// <summary>Requires one exact transaction budget plus permanent slack before any write or forced check.</summary>
    public static void RequireSpace(string path, long bytes, Func<string, long>? available = null)
    {
        if (bytes < 0) throw new InvalidDataException("Invalid update disk budget");
        var target = new DirectoryInfo(Path.GetFullPath(path));
        while (!target.Exists) target = target.Parent ?? throw new IOException("Update volume unavailable");
        // Without an injected probe, the drive whose root is the longest matching prefix wins, so
        // a volume mounted inside another is preferred over its parent. First throws if no ready
        // drive matches.
        var free = available is null
            ? System.IO.DriveInfo.GetDrives()
                .Where(d => d.IsReady
                    && (target.FullName == d.Name.TrimEnd(Path.DirectorySeparatorChar)
                        || target.FullName.StartsWith(
                            d.Name.EndsWith(Path.DirectorySeparatorChar) ? d.Name : d.Name + Path.DirectorySeparatorChar,
                            OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal)))
                .OrderByDescending(d => d.Name.Length)
                .First().AvailableFreeSpace
            : available(target.FullName);
        // Example: bytes of 100 MiB requires 100 MiB plus the 64 MiB reserve to be free. checked
        // turns an overflowing sum into OverflowException instead of a negative requirement.
        long required = checked(bytes + ReserveBytes);
        if (free < required) throw new UpdateDiskSpaceException();
    }

    /// <summary>Allocation-bounded regular-file size of a complete retained tree.</summary>
    public static long TreeBytes(string root)
    {
        UpdateChunks.EnsureRegularPath(root);
        // A missing root counts as 0 bytes. Only file lengths are summed, and each entry is
        // checked before it is counted or descended into.
        if (!Directory.Exists(root)) return 0;
        long bytes = 0;
        foreach (string entry in Directory.EnumerateFileSystemEntries(root))
        { UpdateChunks.EnsureRegularPath(entry); bytes = checked(bytes + (Directory.Exists(entry) ? TreeBytes(entry) : new FileInfo(entry).Length)); }
        return bytes;
    }

    /// <summary>Uncompressed ZIP budget computed from central headers before any member read or extraction.</summary>
    public static long ArchiveBytes(string archive)
    {
        using var source = ZipFile.OpenRead(archive);
        long total = 0;
        // Uses the uncompressed Length from the central directory, so no member is inflated. It
        // throws as soon as the running total passes 1 GiB; for example, two 600 MiB entries fail
        // on the second.
        foreach (var entry in source.Entries) { total = checked(total + entry.Length); if (total > 1073741824L) throw new InvalidDataException("Oversized update archive"); }
        return total;
    }

    /// <summary>Durably flushes a staged tree before prior trees are removed or an atomic switch is prepared.</summary>
    public static void FlushTree(string root)
    {
        TreeBytes(root); // validates the complete existing subtree before enumerating files
        // Each file is opened and flushed with flushToDisk true. FileShare.Read lets other readers
        // keep the file open meanwhile.
        foreach (string file in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
            using (var stream = new FileStream(file, FileMode.Open, FileAccess.ReadWrite, FileShare.Read)) stream.Flush(true);
    }

    /// <summary>Removes a complete regular tree without following, replacing, or downgrading links.</summary>
    public static void DeleteTree(string path)
    {
        UpdateChunks.EnsureRegularPath(path);
        if (!Directory.Exists(path)) return;
        // The size walk runs only to check every entry first, so a bad entry anywhere throws
        // before Directory.Delete removes anything.
        TreeBytes(path);
        Directory.Delete(path, true);
    }

    /// <summary>Abandons the exact expected owner's no-break transaction only before any mutation or recovery contract.</summary>
    public static void Discard(string workspace)
    {
        // Only directories named as a 32-hex-digit GUID are accepted. This throw happens outside
        // the try, so it reaches the caller.
        if (!Guid.TryParseExact(Path.GetFileName(workspace), "N", out _)) throw new InvalidDataException("Invalid update workspace");
        if (!Directory.Exists(workspace)) return;
        string owner = Path.Combine(workspace, "owner.json");
        UpdateChunks.EnsureRegularPath(owner);
        // A missing owner record, or one over 4096 bytes, leaves the workspace untouched.
        if (!File.Exists(owner) || new FileInfo(owner).Length > 4096L) return;
        // IO, access and JSON failures are swallowed, so Discard is best effort and may leave the
        // workspace in place.
        try
        {
            using (Lock(workspace))
            {
                var witness = JsonSerializer.Deserialize<Owner>(File.ReadAllText(owner));
                // The workspace is discarded only if it belongs to this same live process and has
                // no recovery.json. Marking it abandoned means that if deletion fails, Prune
                // deletes it later once this process has exited.
                if (witness is null || witness.Pid != Environment.ProcessId || !Alive(witness.Pid, witness.Started)
                    || File.Exists(Path.Combine(workspace, "recovery.json"))) return;
                State(workspace, "abandoned");
            }
            // The lock stream is disposed before deletion because operation.lock sits inside the
            // tree being removed.
            DeleteTree(workspace);
        }
        catch (IOException) { } catch (UnauthorizedAccessException) { } catch (JsonException) { }
    }

    /// <summary>Removes aged completed or abandoned transactions while preserving unresolved state.</summary>
    public static void Prune(string bucket)
    {
        UpdateChunks.EnsureRegularPath(bucket);
        if (!Directory.Exists(bucket)) return;
        // Newest first by last write time, so the first completed workspace with a previous tree
        // reached in the loop is the one kept for rollback.
        var workspaces = Directory.GetDirectories(bucket)
            .Where(path => Guid.TryParseExact(Path.GetFileName(path), "N", out _))
            .OrderByDescending(Directory.GetLastWriteTimeUtc)
            .ToArray();
        bool retainedRollback = false;
        foreach (string workspace in workspaces)
        {
            // A failure on one workspace, including a lock held elsewhere (IOException), skips
            // that workspace and moves on to the rest.
            try
            {
                bool prepared = File.Exists(Path.Combine(workspace, "plan.json")) || File.Exists(Path.Combine(workspace, "release.signed.json"));
                // A directory with no plan, no signed release and no owner record is never
                // touched.
                if (!prepared && !File.Exists(Path.Combine(workspace, "owner.json"))) continue;
                bool delete = false;
                using (Lock(workspace))
                {
                    // Each continue inside the using releases the lock. recovery.json always
                    // preserves the workspace.
                    if (File.Exists(Path.Combine(workspace, "recovery.json"))) continue;
                    string ownerFile = Path.Combine(workspace, "owner.json");
                    Owner? owner = null;
                    if (File.Exists(ownerFile))
                    {
                        UpdateChunks.EnsureRegularPath(ownerFile);
                        if (new FileInfo(ownerFile).Length > 4096L) continue;
                        owner = JsonSerializer.Deserialize<Owner>(File.ReadAllText(ownerFile));
                    }
                    // A live owner that has not completed keeps its workspace, whatever state it
                    // recorded.
                    if (owner is not null && Alive(owner.Pid, owner.Started) && owner.State != "completed") continue;
                    bool completed = owner?.State == "completed" || File.Exists(Path.Combine(workspace, "completed"));
                    // With no owner and no completion marker, leftover previous or helper trees
                    // count as unresolved state and are kept.
                    if (owner is null && !completed && (Directory.Exists(Path.Combine(workspace, "previous")) || Directory.Exists(Path.Combine(workspace, "helper")))) continue;
                    // The first matching workspace is trimmed to its rollback tree and markers
                    // instead of being deleted, and later completed workspaces fall through to
                    // deletion. After that, any owner record, whether dead or completed, or a
                    // completion marker means deletion. A workspace with neither is deleted only
                    // if it was last written more than three days ago and still holds a plan or
                    // signed release.
                    if (completed && Directory.Exists(Path.Combine(workspace, "previous")) && !retainedRollback)
                    {
                        // Release retention: newest completed workspace keeps one rollback tree.
                        retainedRollback = true;
                        foreach (string child in Directory.GetFileSystemEntries(workspace))
                        {
                            string name = Path.GetFileName(child);
                            if (name is "previous" or "rollback.json" or "owner.json" or "completed" or "operation.lock") continue;
                            UpdateChunks.EnsureRegularPath(child);
                            if (Directory.Exists(child)) DeleteTree(child); else File.Delete(child);
                        }
                    }
                    else if (owner is not null || completed) delete = true;
                    else if (Directory.GetLastWriteTimeUtc(workspace) < DateTime.UtcNow.AddDays(-3))
                    {
                        // fixed TTL policy for accidental interruptions before a transaction starts
                        if (File.Exists(Path.Combine(workspace, "plan.json")) || File.Exists(Path.Combine(workspace, "release.signed.json"))) delete = true;
                    }
                }
                // Deletion runs after the lock is released, because the lock file is part of the
                // deleted tree.
                if (delete) DeleteTree(workspace);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            catch (JsonException) { } catch (ProfileException) { }
        }
        // The cache folder is not GUID-named, so the loop above never selects it and it is pruned
        // separately.
        string cache = Path.Combine(bucket, "cache");
        if (Directory.Exists(cache)) IncrementalUpdate.PruneCache(cache);
    }

    /// <summary>
    /// Started holds the owner process start time as UTC ticks. State holds values such as
    /// abandoned and completed.
    /// </summary>
    private sealed record Owner(int Pid, long Started, string State);
}

/// <summary>Bounded validated download with Range continuation and idle-progress timeout.</summary>
public sealed class UpdateTransfer(HttpClient client, TimeSpan? idleTimeout = null, int attempts = 4)
{
    private HttpClient http = client;
    /// <summary>
    /// tries is the total number of attempts, not the number of retries.
    /// </summary>
    private int tries = attempts;
    private readonly TimeSpan idle = idleTimeout ?? TimeSpan.FromSeconds(15);

    /// <summary>
    /// Downloads only exact advertised length and SHA-256 through the fixed temporary name. A
    /// validator-free resume deletes and restarts once; every other failure is closed.
    /// </summary>
    public async Task DownloadAsync(
        Uri uri,
        string destination,
        long size,
        string hash,
        CancellationToken ct,
        Action<long, int>? progress = null)
    {
        // The temp name stays fixed across attempts and calls, so a partial file left by an
        // earlier attempt can be resumed.
        string temp = destination + ".tmp";
        UpdateChunks.EnsureRegularPath(temp);
        for (int attempt = 0; attempt < tries; attempt++)
        {
            try
            {
                long offset = File.Exists(temp) ? new FileInfo(temp).Length : 0;
                // A temp file already at full length is verified locally and moved without any
                // request. The comparison is against lowercase hex, so hash must be lowercase. On
                // a mismatch the code asks for Range from size, which normally gets 416, so the
                // temp file is deleted.
                if (offset == size && new FileInfo(temp).Length == size)
                {
                    using var file = new FileStream(temp, FileMode.Open, FileAccess.Read, FileShare.None);
                    if (Convert.ToHexString(await SHA256.HashDataAsync(file, ct)).ToLowerInvariant() == hash)
                        { file.Dispose(); File.Move(temp, destination, true); return; }
                }
                if (offset > size) { File.Delete(temp); offset = 0; }
                using var request = new HttpRequestMessage(HttpMethod.Get, uri);
                // Sends Range bytes=offset-, an open-ended request for the rest of the file.
                if (offset > 0) request.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(offset, null);
                using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // The idle span covers the headers, then starts again with each read of the body,
                // so only a stalled transfer times out.
                linked.CancelAfter(idle);
                using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, linked.Token);
                // 416 discards the partial file, and the next attempt restarts from zero. This
                // uses up one attempt.
                if (response.StatusCode == System.Net.HttpStatusCode.RequestedRangeNotSatisfiable)
                    { if (File.Exists(temp)) File.Delete(temp); continue; }
                if (response.StatusCode != System.Net.HttpStatusCode.OK
                    && response.StatusCode != System.Net.HttpStatusCode.PartialContent)
                    throw new UpdateServiceException("Failed to download update asset");
                var encodings = response.Headers.TransferEncoding.Select(e => e.Value)
                    .Where(e => !e.Equals("chunked", StringComparison.OrdinalIgnoreCase))
                    .Concat(response.Content.Headers.ContentEncoding);
                // Only identity encoding is allowed (chunked framing is removed by HttpClient), so
                // the bytes on disk are exactly the bytes that get hashed.
                if (encodings.Any(e => !e.Equals("identity", StringComparison.OrdinalIgnoreCase)))
                    throw new UpdateServiceException("Gzip WebException");
                // Example: size 1000 with 400 bytes on disk expects 600 more.
                long expected = size - offset;
                long? advertised = response.Content.Headers.ContentLength;
                // Resuming requires 206 starting exactly at offset. A 206 from another position is
                // written from zero, so its Content-Length must then equal the full size.
                bool resumable = response.StatusCode == System.Net.HttpStatusCode.PartialContent && response.Content.Headers.ContentRange?.From == offset;
                // A 200 reply to a Range request carries the whole file, so the partial file is
                // deleted and the next attempt starts clean.
                if (offset > 0 && response.StatusCode == System.Net.HttpStatusCode.OK)
                    { if (File.Exists(temp)) File.Delete(temp); continue; }
                if (advertised != null && advertised != (resumable ? expected : size))
                    throw new InvalidDataException("Oversized update asset");
                using var input = await response.Content.ReadAsStreamAsync(linked.Token);
                var contentType = response.Content.Headers.ContentType?.MediaType ?? "";
                // Text, HTML and JSON media types are rejected, so an error page is never saved as
                // the asset.
                if (contentType.Contains("text/", StringComparison.OrdinalIgnoreCase)
                    || contentType.Contains("html", StringComparison.OrdinalIgnoreCase)
                    || contentType.Contains("json", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Mismatched update asset");
                using var output = new FileStream(
                    temp,
                    resumable ? FileMode.Append : FileMode.Create,
                    FileAccess.Write,
                    FileShare.None,
                    81920,
                    FileOptions.Asynchronous);
                if (!resumable) output.SetLength(0);
                var buffer = new byte[81920];
                // total counts bytes of the whole file, so for a resumed download it starts at
                // offset.
                long total = resumable ? offset : 0;
                int chunks = 0;
                while (true)
                {
                    linked.Token.ThrowIfCancellationRequested();
                    int n = await input.ReadAsync(buffer, linked.Token);
                    if (n == 0) break;
                    linked.CancelAfter(idle);
                    total += n;
                    // Writing stops before the file would exceed the advertised size.
                    if (total > size)
                        throw new InvalidDataException("Oversized update asset");
                    await output.WriteAsync(buffer.AsMemory(0, n), linked.Token);
                    // Reports cumulative bytes and the attempt index once every 64 reads.
                    if (progress != null && ++chunks % 64 == 0) progress(total, attempt);
                }
                await output.FlushAsync(linked.Token);
                // Disposed early so the temp file can be reopened for hashing and then moved. The
                // using would otherwise keep it open with FileShare.None.
                output.Dispose();
                // InvalidDataException does not derive from IOException, so length and digest
                // failures escape the retry filter and end the download at once.
                if (total != size) throw new InvalidDataException("Invalid update asset");
                using (var check = File.OpenRead(temp))
                {
                    if (Convert.ToHexString(await SHA256.HashDataAsync(check, linked.Token)).ToLowerInvariant() != hash)
                        throw new InvalidDataException("Invalid update asset digest");
                }
                File.Move(temp, destination, true);
                // The final count, so a caller summing per-asset progress reaches its total.
                progress?.Invoke(total, attempt);
                return;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex) when (ex is IOException or TimeoutException or InvalidOperationException or HttpRequestException or OperationCanceledException)
            {
                // A stall past the idle span is retried too. Earlier attempts loop again and keep
                // the temp file so the next request can resume.
                if (attempt == tries - 1) throw;
            }
        }
    }
}
