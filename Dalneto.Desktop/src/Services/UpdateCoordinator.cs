using System.Diagnostics;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dalneto.Core;

namespace Dalneto.Desktop.Services;

/// <summary>
/// The update path: the feed's signed manifest, a workspace prepared from reused and downloaded blocks
/// (or the full package), and the helper modes. --apply-update runs from the prepared tree once the
/// program has exited: it keeps a copy of the files it replaces, installs the new ones and starts the new
/// version; --recover-update puts the kept copy back after a failed or interrupted install.
/// </summary>
public static class UpdateCoordinator
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private static string ProgramFile => OperatingSystem.IsWindows() ? "Welvifen.exe" : "Welvifen";
    private const UnixFileMode ExecutableMode = (UnixFileMode)0x1ED; // rwxr-xr-x

    public static string CurrentVersion { get; } = ReadVersion();

    public static string Architecture => (OperatingSystem.IsWindows() ? "win" : OperatingSystem.IsMacOS() ? "osx" : "linux") + "-"
        + RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant();

    /// <summary>The brand's HTTPS manifest address; null when the brand publishes no updates.</summary>
    public static string? FeedAddress => ProductIdentity.Current.UpdateUrl;

    /// <summary>The folder whose program files the update replaces.</summary>
    internal static string InstallRoot { get; set; } = AppContext.BaseDirectory;

    /// <summary>The per-user folder of update workspaces (one per update, named by its nonce) and the block cache.</summary>
    internal static string Bucket => OperatingSystem.IsLinux() ? LinuxUpdate.Bucket
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify), ProductIdentity.StorageName, "updates");

    private sealed record Recovery(string Root, IReadOnlyList<string> Added);

    private static string ReadVersion()
    {
        var text = typeof(UpdateCoordinator).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        // The SDK appends "+commit" to the informational version; only the number part is compared.
        return Version.TryParse(text?.Split('+')[0], out var version) ? version.ToString()
            : typeof(UpdateCoordinator).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
    }

    private static HttpClient CreateClient() => new(new SocketsHttpHandler
    {
        AutomaticDecompression = System.Net.DecompressionMethods.None,
        ConnectTimeout = TimeSpan.FromSeconds(15),
    }) { Timeout = Timeout.InfiniteTimeSpan };

    public static async Task<string?> FetchManifestAsync(string address, CancellationToken ct)
    {
        var uri = new Uri(address, UriKind.Absolute);
        if (uri.Scheme != Uri.UriSchemeHttps) throw new ProfileException(L10n.Text("Адрес обновлений должен начинаться с https://."));
        using var client = CreateClient();
        using var response = await client.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, ct);
        // A feed with nothing published yet answers 404 or 204.
        if (response.StatusCode is System.Net.HttpStatusCode.NotFound or System.Net.HttpStatusCode.NoContent) return null;
        response.EnsureSuccessStatusCode();
        await using var stream = await response.Content.ReadAsStreamAsync(ct);
        var buffer = new byte[256 * 1024 + 1];
        int read = await stream.ReadAtLeastAsync(buffer, buffer.Length, throwOnEndOfStream: false, ct);
        if (read == buffer.Length) throw new ProfileException(L10n.Text("Манифест обновления повреждён. Обновление отклонено."));
        return System.Text.Encoding.UTF8.GetString(buffer, 0, read);
    }

    private static ReleaseManifest Verify(string envelope) => SignedDocuments.Release(envelope, Branding.PublicKey,
        ProductIdentity.Current.AppId, CurrentVersion, DateTimeOffset.UtcNow, signed: true, Architecture);

    private static Uri Resolve(string address) => new(new Uri(FeedAddress ?? throw new ProfileException(L10n.Text("Адрес обновлений не задан."))), address);

    /// <summary>
    /// Checks the signed manifest again and builds the new version's files in a fresh workspace: blocks
    /// already on disk are reused and only the others downloaded; when that saves too little or fails,
    /// the full package is taken instead. Every file is checked against the catalog.
    /// </summary>
    public static async Task<PreparedUpdate> PrepareAsync(string envelope, IProgress<UpdatePreparationProgress>? progress = null, CancellationToken cancellationToken = default(CancellationToken))
    {
        var ct = cancellationToken;
        var manifest = Verify(envelope);
        if (manifest.Url is null || Version.Parse(manifest.Version) <= Version.Parse(CurrentVersion))
            throw new ProfileException(L10n.Text("Эту версию нельзя установить как обновление."));
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(InstallRoot));
        var nonce = Guid.NewGuid().ToString("N");
        var workspace = Path.Combine(Bucket, nonce);
        var next = Path.Combine(workspace, "next");
        var cache = Path.Combine(Bucket, "cache");
        try
        {
            using (UpdateStorage.Lock(workspace))
            {
                UpdateStorage.State(workspace, "preparing");
                UpdateStorage.AtomicWrite(Path.Combine(workspace, "release.signed.json"), envelope);
                using var client = CreateClient();
                var catalogFile = Path.Combine(workspace, "catalog.br");
                await new UpdateTransfer(client).DownloadAsync(Resolve(manifest.Catalog!), catalogFile, manifest.CatalogBytes, manifest.CatalogSha256!, ct);
                var catalog = await UpdateChunkCatalog.ReadAsync(catalogFile, ct);
                // Room for the new files and, at worst, the full package beside them.
                UpdateStorage.RequireSpace(Bucket, checked(catalog.Files.Sum(f => f.Bytes) + manifest.Bytes));
                bool built;
                try
                {
                    built = await IncrementalUpdate.PrepareAsync(catalog, Resolve(manifest.Chunks!).AbsoluteUri, root, next, cache, client, manifest.Bytes, progress, ct);
                }
                catch (Exception error) when (!ct.IsCancellationRequested && error is not UpdateDiskSpaceException
                    && error is IOException or HttpRequestException or UpdateServiceException or ProfileException or OperationCanceledException)
                {
                    built = false;
                }
                if (!built)
                {
                    UpdateStorage.DeleteTree(next);
                    await PreparePackageAsync(manifest, catalog, next, cache, client, progress, ct);
                }
                foreach (var file in catalog.Files.Where(f => f.Executable && !OperatingSystem.IsWindows()))
                    File.SetUnixFileMode(Path.Combine(next, file.Path), ExecutableMode);
                UpdateStorage.FlushTree(next);
                using var self = Process.GetCurrentProcess();
                UpdateStorage.AtomicWrite(Path.Combine(workspace, "plan.json"), JsonSerializer.Serialize(new UpdatePlan(root, manifest.Version,
                    Environment.ProcessId, self.StartTime.ToUniversalTime().Ticks, nonce, ProductIdentity.Current.AppId), Json));
                UpdateStorage.State(workspace, "prepared");
            }
            return new PreparedUpdate(workspace, root, manifest.Version);
        }
        catch
        {
            UpdateStorage.Discard(workspace);
            throw;
        }
    }

    private static async Task PreparePackageAsync(ReleaseManifest manifest, UpdateChunkCatalog catalog, string next, string cache,
        HttpClient client, IProgress<UpdatePreparationProgress>? progress, CancellationToken ct)
    {
        progress?.Report(new(UpdatePreparationStage.FullPackage, 0, manifest.Bytes, 0));
        UpdateChunks.EnsureRegularPath(cache);
        Directory.CreateDirectory(cache);
        var package = Path.Combine(cache, manifest.Sha256 + ".zip");
        var timer = Stopwatch.StartNew();
        if (!await UpdateChunks.MatchesAsync(package, manifest.Bytes, manifest.Sha256!, ct))
            // The package is one large transfer, so each attempt gets minutes rather than the blocks' seconds.
            await new UpdateTransfer(client, TimeSpan.FromMinutes(5)).DownloadAsync(Resolve(manifest.Url!), package, manifest.Bytes, manifest.Sha256!, ct, (bytes, retry) =>
            {
                var speed = timer.Elapsed.TotalSeconds >= 1 ? bytes / timer.Elapsed.TotalSeconds : 0;
                progress?.Report(new(retry > 0 ? UpdatePreparationStage.Retrying : UpdatePreparationStage.FullPackage, bytes, manifest.Bytes, speed,
                    speed > 0 ? (int)Math.Min(int.MaxValue, Math.Ceiling((manifest.Bytes - bytes) / speed)) : null));
            });
        progress?.Report(new(UpdatePreparationStage.Extracting, manifest.Bytes, manifest.Bytes, 0));
        UpdateStorage.RequireSpace(cache, UpdateStorage.ArchiveBytes(package));
        UpdateChunks.EnsureRegularPath(next);
        ZipFile.ExtractToDirectory(package, next);
        progress?.Report(new(UpdatePreparationStage.Verifying, manifest.Bytes, manifest.Bytes, 0));
        foreach (var file in catalog.Files)
            if (!await UpdateChunks.MatchesAsync(Path.Combine(next, file.Path), file.Bytes, file.Sha256, ct))
                throw new ProfileException(L10n.Text("Контрольная сумма обновления не совпадает."));
    }

    /// <summary>Starts the prepared version as the helper that installs it once this program has exited.</summary>
    public static void LaunchHelper(PreparedUpdate update)
    {
        var workspace = CheckWorkspace(update.Workspace);
        Start(Path.Combine(workspace, "next"), workspace, "--apply-update", workspace);
    }

    /// <summary>--apply-update: installs the workspace's files into the folder its plan names.</summary>
    public static async Task ApplyFromHelperAsync(string argument)
    {
        var workspace = CheckWorkspace(argument);
        var plan = Read<UpdatePlan>(Path.Combine(workspace, "plan.json"));
        if (plan.Nonce != Path.GetFileName(workspace) || plan.AppId != ProductIdentity.Current.AppId || !Directory.Exists(plan.Root))
            throw new InvalidDataException("Update plan does not match");
        var catalog = await UpdateChunkCatalog.ReadAsync(Path.Combine(workspace, "catalog.br"), CancellationToken.None);
        using var wait = new CancellationTokenSource(TimeSpan.FromMinutes(2));
        // The program's files stay in use until it has exited.
        while (UpdateStorage.Alive(plan.OwnerPid, plan.OwnerStarted)) await Task.Delay(250, wait.Token);
        string next = Path.Combine(workspace, "next"), previous = Path.Combine(workspace, "previous"), recovery = Path.Combine(workspace, "recovery.json");
        Exception? failure = null;
        using (await UpdateStorage.WaitForLockAsync(workspace, wait.Token))
        {
            if (File.Exists(recovery) || File.Exists(Path.Combine(workspace, "completed"))) throw new InvalidDataException("Update already applied");
            UpdateStorage.State(workspace, "applying");
            var replaced = catalog.Files.Where(f => File.Exists(Path.Combine(plan.Root, f.Path))).ToList();
            UpdateStorage.RequireSpace(workspace, replaced.Sum(f => new FileInfo(Path.Combine(plan.Root, f.Path)).Length));
            // Written before the first change: from here on --recover-update can undo whatever was done.
            UpdateStorage.AtomicWrite(recovery, JsonSerializer.Serialize(new Recovery(plan.Root,
                catalog.Files.Except(replaced).Select(f => f.Path).ToList()), Json));
            try
            {
                foreach (var file in replaced) Place(Path.Combine(plan.Root, file.Path), Path.Combine(previous, file.Path));
                if (Directory.Exists(previous)) UpdateStorage.FlushTree(previous);
                foreach (var file in catalog.Files)
                {
                    var target = Path.Combine(plan.Root, file.Path);
                    Place(Path.Combine(next, file.Path), target);
                    if (!await UpdateChunks.MatchesAsync(target, file.Bytes, file.Sha256, CancellationToken.None))
                        throw new InvalidDataException("Installed update file does not match its catalog");
                }
                File.WriteAllText(Path.Combine(workspace, "completed"), plan.Version);
                // The kept copy stays as the rollback of this release until a newer one replaces it.
                File.Move(recovery, Path.Combine(workspace, "rollback.json"), true);
                UpdateStorage.State(workspace, "completed");
            }
            catch (Exception error) { failure = error; }
        }
        if (failure is null)
        {
            Start(plan.Root, plan.Root, "--updated");
            return;
        }
        // The kept copy of the old version undoes the install; if it cannot start, this helper does it.
        try { Start(previous, workspace, "--recover-update", workspace); }
        catch (Exception) { await RecoverFromHelperAsync(workspace); }
        System.Runtime.ExceptionServices.ExceptionDispatchInfo.Throw(failure);
    }

    /// <summary>--recover-update: puts back the files an interrupted or failed install replaced, and starts the old version.</summary>
    public static async Task RecoverFromHelperAsync(string argument)
    {
        var workspace = CheckWorkspace(argument);
        Recovery state;
        using var wait = new CancellationTokenSource(TimeSpan.FromMinutes(2));
        using (await UpdateStorage.WaitForLockAsync(workspace, wait.Token))
        {
            var recovery = Path.Combine(workspace, "recovery.json");
            state = Read<Recovery>(recovery);
            UpdateStorage.State(workspace, "recovering");
            var previous = Path.Combine(workspace, "previous");
            if (Directory.Exists(previous))
                foreach (var file in Directory.EnumerateFiles(previous, "*", SearchOption.AllDirectories).Where(f => !f.EndsWith(".update")))
                    Place(file, Inside(state.Root, Path.GetRelativePath(previous, file)));
            foreach (var added in state.Added)
            {
                var target = Inside(state.Root, added);
                UpdateChunks.EnsureRegularPath(target);
                File.Delete(target);
            }
            UpdateStorage.State(workspace, "recovered");
            File.Delete(Path.Combine(workspace, "completed"));
            File.Delete(recovery);
        }
        Start(state.Root, state.Root);
    }

    /// <summary>
    /// At start (Windows): true when this install has an interrupted update, which is then handed to the
    /// kept old version to undo; also true while a helper is still installing, so the program stays closed.
    /// </summary>
    public static bool ResumePendingRecovery(string baseDirectory)
    {
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(baseDirectory));
        if (!Directory.Exists(Bucket)) return false;
        foreach (var workspace in Directory.GetDirectories(Bucket).Where(path => Guid.TryParseExact(Path.GetFileName(path), "N", out _)))
        {
            var recovery = Path.Combine(workspace, "recovery.json");
            if (!File.Exists(recovery) || !SamePath(Read<Recovery>(recovery).Root, root)) continue;
            var owner = JsonNode.Parse(File.ReadAllText(Path.Combine(workspace, "owner.json")));
            if (UpdateStorage.Alive((int?)owner?["Pid"] ?? 0, (long?)owner?["Started"] ?? 0)) return true;
            Start(Path.Combine(workspace, "previous"), workspace, "--recover-update", workspace);
            return true;
        }
        return false;
    }

    public static void PruneAtStartup() => UpdateStorage.Prune(Bucket);

    private static string CheckWorkspace(string path)
    {
        var workspace = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        if (!SamePath(Path.GetDirectoryName(workspace) ?? "", Bucket) || !Guid.TryParseExact(Path.GetFileName(workspace), "N", out _)
            || !Directory.Exists(workspace))
            throw new InvalidDataException("Invalid update workspace");
        UpdateChunks.EnsureRegularPath(workspace);
        return workspace;
    }

    private static bool SamePath(string a, string b) => string.Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(a)),
        Path.TrimEndingDirectorySeparator(Path.GetFullPath(b)), OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);

    private static string Inside(string root, string relative)
    {
        var path = Path.GetFullPath(Path.Combine(root, relative));
        if (!path.StartsWith(Path.TrimEndingDirectorySeparator(root) + Path.DirectorySeparatorChar, StringComparison.Ordinal))
            throw new InvalidDataException("Update path outside the install folder");
        return path;
    }

    private static T Read<T>(string path)
    {
        UpdateChunks.EnsureRegularPath(path);
        if (new FileInfo(path).Length > 1024 * 1024) throw new InvalidDataException("Oversized update record");
        try { return JsonSerializer.Deserialize<T>(File.ReadAllText(path), Json) ?? throw new InvalidDataException("Empty update record"); }
        catch (JsonException) { throw new InvalidDataException("Invalid update record"); }
    }

    // Copies beside the target and renames over it, so a running reader never sees half a file.
    private static void Place(string source, string target)
    {
        UpdateChunks.EnsureRegularPath(source);
        UpdateChunks.EnsureRegularPath(target);
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        var temp = target + ".update";
        UpdateChunks.EnsureRegularPath(temp);
        File.Copy(source, temp, true);
        using (var stream = new FileStream(temp, FileMode.Open, FileAccess.ReadWrite)) stream.Flush(true);
        File.Move(temp, target, true);
    }

    private static void Start(string folder, string workingDirectory, params string[] arguments)
    {
        var program = Path.Combine(folder, ProgramFile);
        UpdateChunks.EnsureRegularPath(program);
        var start = new ProcessStartInfo(program) { UseShellExecute = false, WorkingDirectory = workingDirectory };
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        using var process = Process.Start(start) ?? throw new IOException("Unable to start " + program);
    }
}
