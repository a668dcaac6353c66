/*
 * Runs the updater end to end against a local signed feed. UpdateFeed is created once per test
 * class: it builds an installed 1.0.0 tree and a 1.0.1 tree that differs in one block of a large
 * file and one added file, publishes the 1.0.1 tree with the stub scripts, serves it, and points
 * Branding at that feed. Each UpdateTests instance gets a fresh copy of the installed tree through
 * Fresh, which also sets the static UpdateCoordinator.InstallRoot. Tests then check releases with
 * SignedDocuments, prepare them with UpdateCoordinator, and apply or recover them. The launcher
 * script records each start so Launched can wait for it.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dalneto.Core;
using Dalneto.Desktop.Services;

namespace Dalneto.Tests.Updates;

/// <summary>
/// The stand-in feed (stubs/update-feed) serving version 1.0.1 of a small tree built from the program's
/// own output, signed with this machine's publisher key, and the installed 1.0.0 tree it updates. The
/// tree's "Welvifen" stands in for the program file and writes down how it was started.
/// </summary>
public sealed class UpdateFeed : IDisposable
{
    /// <summary>
    /// All fixture files live under this temporary folder, which is deleted in Dispose.
    /// </summary>
    public readonly string Folder = Directory.CreateTempSubdirectory("welvifen-update-").FullName;
    public string Installed => Path.Combine(Folder, "installed");
    public string Newer => Path.Combine(Folder, "newer");
    public readonly string Updater;
    public readonly ECDsa Publisher = ECDsa.Create();
    private readonly Process server;
    /// <summary>
    /// Each run of the tree's launcher script appends "version arguments" to this file.
    /// </summary>
    private string Launches => Path.Combine(Folder, "launches");
    /// <summary>
    /// Read from disk on every access, so each caller gets the published envelope unchanged.
    /// </summary>
    public string Envelope => File.ReadAllText(Path.Combine(Folder, "feed", "release.json"));
    /// <summary>
    /// Web defaults (camelCase names) are used to read and write plan.json.
    /// </summary>
    public static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);

    public UpdateFeed()
    {
        var project = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(project, "stubs", "update-feed"))) project = Path.GetDirectoryName(project)!;
        var stubs = Path.Combine(project, "stubs", "update-feed");
        Updater = Path.Combine(project, "Dalneto.Desktop", "linux", "welvifen-update");
        // keygen.sh prints the public key that goes into brand.json; the private key it leaves in
        // the state folder is imported below as Publisher.
        var publicKey = Run("bash", Path.Combine(stubs, "keygen.sh")).Trim();
        var state = Environment.GetEnvironmentVariable("WELVIFEN_STUB_STATE") ?? Path.Combine(project, "stubs", ".run");
        Publisher.ImportFromPem(File.ReadAllText(Path.Combine(state, "update-feed", "publisher.key")));
        // Three whole blocks of seeded random data; flipping the last bit changes only the third
        // block, so two blocks can be reused.
        var big = new byte[3 * UpdateChunks.BlockBytes];
        new Random(5).NextBytes(big);
        Tree(Installed, "1.0.0", big);
        big[^1] ^= 1;
        Tree(Newer, "1.0.1", big);
        File.WriteAllText(Path.Combine(Newer, "notes.txt"), "Новое в 1.0.1");
        Run("/usr/bin/python3", Path.Combine(stubs, "publish.py"), Newer, "1.0.1", Path.Combine(Folder, "feed"),
            "--app-id", "test.welvifen.app", "--architecture", UpdateCoordinator.Architecture);
        // serve.py prints its port as the second token of its first stdout line; stderr is drained
        // so the server never blocks.
        server = Process.Start(new ProcessStartInfo("/usr/bin/python3", [Path.Combine(stubs, "serve.py"), Path.Combine(Folder, "feed")])
            { RedirectStandardOutput = true, RedirectStandardError = true })!;
        server.ErrorDataReceived += (_, _) => { };
        server.BeginErrorReadLine();
        var port = server.StandardOutput.ReadLine()!.Split(' ')[1];
        var brand = Path.Combine(Folder, "brand.json");
        File.WriteAllText(brand, new JsonObject { ["name"] = "Welvifen", ["appId"] = "test.welvifen.app",
            ["updateUrl"] = $"https://127.0.0.1:{port}/release.json", ["publicKey"] = publicKey }.ToJsonString());
        // Branding reads the file named by this variable, so loading it now makes the feed address
        // and public key point at this server.
        Environment.SetEnvironmentVariable(Branding.FileVariable, brand);
        Branding.Load();
    }

    private void Tree(string root, string version, byte[] big)
    {
        Directory.CreateDirectory(Path.Combine(root, "data"));
        File.Copy(Path.Combine(AppContext.BaseDirectory, "Welvifen.dll"), Path.Combine(root, "Welvifen.dll"));
        File.WriteAllBytes(Path.Combine(root, "data", "big.bin"), big);
        File.WriteAllText(Path.Combine(root, "Welvifen"), $"#!/bin/sh\necho \"{version} $*\" >> '{Launches}'\n");
        // The launcher is a shell script that logs its version and arguments to Launches.
        File.SetUnixFileMode(Path.Combine(root, "Welvifen"), (UnixFileMode)0x1ED);
    }

    /// <summary>A fresh copy of the installed tree as the install folder, and a fresh update folder.</summary>
    public string Fresh()
    {
        // A new random folder per test keeps tests from seeing one another's install.
        var root = Path.Combine(Folder, Guid.NewGuid().ToString("N"));
        foreach (var file in Directory.GetFiles(Installed, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(root, Path.GetRelativePath(Installed, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target);
        }
        UpdateCoordinator.InstallRoot = root;
        // A separate XDG data folder per root keeps update workspaces and caches apart between
        // tests.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(root + "-data"));
        // Clears the launch log so Launched only sees starts made by the current test.
        File.Delete(Launches);
        return root;
    }

    public string Sign(Action<JsonObject> change, ECDsa? key = null)
    {
        // Decodes the published manifest, lets the caller change it, and signs the new bytes with
        // SHA-256 ECDSA in DER form, using Publisher unless another key is given.
        var manifest = JsonNode.Parse(Convert.FromBase64String((string)JsonNode.Parse(Envelope)!["manifest"]!))!.AsObject();
        change(manifest);
        var payload = Encoding.UTF8.GetBytes(manifest.ToJsonString());
        return new JsonObject { ["manifest"] = Convert.ToBase64String(payload),
            ["signature"] = Convert.ToBase64String((key ?? Publisher).SignData(payload, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence)) }.ToJsonString();
    }

    /// <summary>
    /// Changes the notes but keeps the original signature, so the signature no longer matches the
    /// manifest.
    /// </summary>
    public string Tamper()
    {
        var envelope = JsonNode.Parse(Envelope)!;
        var manifest = JsonNode.Parse(Convert.FromBase64String((string)envelope["manifest"]!))!;
        manifest["notes"] = "подменено";
        envelope["manifest"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(manifest.ToJsonString()));
        return envelope.ToJsonString();
    }

    /// <summary>The program that prepared the update has exited (its recorded start no longer matches).</summary>
    public static void OwnerExited(PreparedUpdate update)
    {
        var file = Path.Combine(update.Workspace, "plan.json");
        // Rewrites plan.json with OwnerStarted set to 0 and leaves the rest of the plan as it was.
        File.WriteAllText(file, JsonSerializer.Serialize(JsonSerializer.Deserialize<UpdatePlan>(File.ReadAllText(file), Web)! with { OwnerStarted = 0 }, Web));
    }

    public async Task Launched(string line)
    {
        // Polls up to 100 times, 100 ms apart, about 10 s in all; the first check runs without a
        // delay.
        for (int i = 0; i < 100; i++, await Task.Delay(100))
            if (File.Exists(Launches) && File.ReadAllLines(Launches).Any(l => l.Trim() == line)) return;
        Assert.Fail("not started: " + line);
    }

    /// <summary>
    /// Runs a command to completion and fails the test on a non-zero exit code.
    /// </summary>
    private static string Run(string file, params string[] arguments)
    {
        using var process = Process.Start(new ProcessStartInfo(file, arguments) { RedirectStandardOutput = true })!;
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        Assert.Equal(0, process.ExitCode);
        return output;
    }

    public void Dispose()
    {
        // Stops the feed server and restores every static and environment setting the fixture
        // changed.
        server.Kill();
        server.Dispose();
        Environment.SetEnvironmentVariable(Branding.FileVariable, null);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
        ProductIdentity.Current = new();
        UpdateCoordinator.InstallRoot = AppContext.BaseDirectory;
        Directory.Delete(Folder, true);
    }
}

public class UpdateTests(UpdateFeed feed) : IClassFixture<UpdateFeed>
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own fresh install root.
    /// </summary>
    private readonly string root = feed.Fresh();
    private static string Cache => Path.Combine(LinuxUpdate.Bucket, "cache");

    /// <summary>
    /// Verifies a release envelope against the branding public key, app id, current version, the
    /// current time and this architecture.
    /// </summary>
    private static ReleaseManifest Check(string json) => SignedDocuments.Release(json, Branding.PublicKey, ProductIdentity.Current.AppId,
        UpdateCoordinator.CurrentVersion, DateTimeOffset.UtcNow, signed: true, UpdateCoordinator.Architecture);

    /// <summary>
    /// Checks that every file under expected exists under actual with identical bytes; extra files
    /// in actual are not checked.
    /// </summary>
    private static void AssertHolds(string expected, string actual)
    {
        foreach (var file in Directory.GetFiles(expected, "*", SearchOption.AllDirectories))
            Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(Path.Combine(actual, Path.GetRelativePath(expected, file))));
    }

    [Fact]
    public async Task NewerSignedReleaseIsOfferedAndAnEqualVersionIsNot()
    {
        var manifest = Check((await UpdateCoordinator.FetchManifestAsync(UpdateCoordinator.FeedAddress!, default))!);
        Assert.True(Version.Parse(manifest.Version) > Version.Parse(UpdateCoordinator.CurrentVersion));
        Assert.True(SignedDocuments.RolloutEligible(manifest, root));
        // A release re-signed with the current version passes Check but must still be refused by
        // PrepareAsync.
        var equal = feed.Sign(m => m["version"] = UpdateCoordinator.CurrentVersion);
        Assert.Equal(UpdateCoordinator.CurrentVersion, Check(equal).Version);
        var refused = await Assert.ThrowsAsync<ProfileException>(() => UpdateCoordinator.PrepareAsync(equal));
        Assert.Equal("Эту версию нельзя установить как обновление.", refused.Message);
    }

    [Theory]
    [InlineData("tampered", "Подпись обновления недействительна. Обновление отклонено.")]
    [InlineData("other key", "Подпись обновления недействительна. Обновление отклонено.")]
    [InlineData("other app", "Обновление выпущено для другого приложения. Обновление отклонено.")]
    [InlineData("other platform", "Обновление собрано для другой платформы. Обновление отклонено.")]
    [InlineData("expired", "Срок действия манифеста обновления истёк. Обновление отклонено.")]
    [InlineData("too old", "Версию 1.0.0 нельзя обновить автоматически. Установите новую версию с сайта издателя.")]
    [InlineData("no package hash", "Манифест обновления повреждён. Обновление отклонено.")]
    public void RefusedReleasesSayWhy(string change, string message)
    {
        // Each case changes one thing: a broken signature, a foreign key, app id, architecture, an
        // expiry window already past (published 40 days ago, expired 10 days ago), a minimum
        // version above 1.0.0, or a missing package hash.
        var json = change switch
        {
            "tampered" => feed.Tamper(),
            "other key" => feed.Sign(_ => { }, ECDsa.Create(ECCurve.NamedCurves.nistP256)),
            "other app" => feed.Sign(m => m["appId"] = "com.other.app"),
            "other platform" => feed.Sign(m => m["architecture"] = "win-arm64"),
            "expired" => feed.Sign(m => { m["published"] = DateTimeOffset.UtcNow.AddDays(-40); m["expires"] = DateTimeOffset.UtcNow.AddDays(-10); }),
            "too old" => feed.Sign(m => m["minimumVersion"] = "1.0.1"),
            _ => feed.Sign(m => m.Remove("sha256")),
        };
        Assert.Equal(message, Assert.Throws<ProfileException>(() => Check(json)).Message);
    }

    [Fact]
    public void StagedRolloutOffersTheReleaseToItsShareOfInstallations()
    {
        var manifest = Check(feed.Sign(m => m["rollout"] = 30));
        // With rollout 30, about 300 of 1000 installation keys should be offered; the range 240 to
        // 360 allows ±60.
        var offered = Enumerable.Range(0, 1000).Count(i => SignedDocuments.RolloutEligible(manifest, $"/opt/welvifen|user{i}"));
        Assert.InRange(offered, 240, 360);
        // A rollout of 0 offers the release to no one.
        Assert.False(SignedDocuments.RolloutEligible(manifest with { Rollout = 0 }, "/opt/welvifen|user1"));
    }

    [Fact]
    public async Task PreparingReusesInstalledBlocksAndDownloadsOnlyTheOthers()
    {
        var update = await UpdateCoordinator.PrepareAsync(feed.Envelope);
        AssertHolds(feed.Newer, Path.Combine(update.Workspace, "next"));
        // Welvifen.dll and two of big.bin's three blocks are reused; the launcher, big.bin's last
        // block and notes.txt are downloaded.
        Assert.Equal(3, Directory.GetFiles(Cache, "*.br").Length);
        // No full package is fetched when blocks can be reused.
        Assert.Empty(Directory.GetFiles(Cache, "*.zip"));
        // The prepared launcher keeps its execute bit.
        Assert.True(File.GetUnixFileMode(Path.Combine(update.Workspace, "next", "Welvifen")).HasFlag(UnixFileMode.UserExecute));
    }

    [Fact]
    public async Task WithNothingToReuseTheFullPackageIsTaken()
    {
        // An empty install root leaves nothing to reuse, so the single full package is downloaded
        // instead of pieces.
        UpdateCoordinator.InstallRoot = Directory.CreateDirectory(root + "-empty").FullName;
        var update = await UpdateCoordinator.PrepareAsync(feed.Envelope);
        AssertHolds(feed.Newer, Path.Combine(update.Workspace, "next"));
        Assert.Single(Directory.GetFiles(Cache, "*.zip"));
        Assert.Empty(Directory.GetFiles(Cache, "*.br"));
    }

    [Fact]
    public async Task AChunkedDownloadThatOutlastsTheIdleSpanCompletesWhileBytesKeepArriving()
    {
        var asset = new byte[20 * 1024];
        new Random(7).NextBytes(asset);
        // DeadPort supplies a free local port for the HttpListener.
        var address = $"http://127.0.0.1:{Engine.ProviderFixture.DeadPort()}/";
        using var listener = new System.Net.HttpListener { Prefixes = { address } };
        listener.Start();
        var serving = Task.Run(async () =>
        {
            var context = await listener.GetContextAsync();
            context.Response.SendChunked = true;
            context.Response.ContentType = "application/octet-stream";
            // Twenty pieces 150 ms apart: the whole transfer outlasts the 1 s idle span, no gap does.
            foreach (var piece in asset.Chunk(1024))
            {
                await context.Response.OutputStream.WriteAsync(piece);
                await context.Response.OutputStream.FlushAsync();
                await Task.Delay(150);
            }
            context.Response.Close();
        });
        var destination = Path.Combine(root, "asset.bin");
        using var client = new HttpClient();
        // One attempt with a 1 s idle limit, so a retry cannot hide a timeout; the expected hash
        // is lowercase hex SHA-256.
        await new UpdateTransfer(client, TimeSpan.FromSeconds(1), attempts: 1).DownloadAsync(new Uri(address + "asset"),
            destination, asset.Length, Convert.ToHexStringLower(SHA256.HashData(asset)), default);
        Assert.Equal(asset, File.ReadAllBytes(destination));
        await serving;
    }

    [Fact]
    public async Task TheLinuxUpdaterHandsTheUpdateToTheHelperWhichInstallsIt()
    {
        // The helper script is placed in the install root as an installed package's updater would
        // be.
        File.Copy(feed.Updater, Path.Combine(root, "welvifen-update"));
        var update = await UpdateCoordinator.PrepareAsync(feed.Envelope);
        // Started as LinuxUpdate.LaunchAsync starts the installed package's updater.
        using (var updater = Process.Start(new ProcessStartInfo("/usr/bin/python3",
            ["-I", Path.Combine(root, "welvifen-update"), "--user", update.Workspace, Environment.ProcessId.ToString()]) { RedirectStandardOutput = true })!)
            Assert.Equal("READY", await updater.StandardOutput.ReadLineAsync());
        // The helper starts the new 1.0.1 launcher with --apply-update and the workspace.
        await feed.Launched($"1.0.1 --apply-update {update.Workspace}");
        UpdateFeed.OwnerExited(update);
        // Marking the owner as exited first lets the apply go ahead.
        await UpdateCoordinator.ApplyFromHelperAsync(update.Workspace);
        AssertHolds(feed.Newer, root);
        await feed.Launched("1.0.1 --updated");
        // The old tree is kept as "previous" next to a rollback.json.
        AssertHolds(feed.Installed, Path.Combine(update.Workspace, "previous"));
        Assert.True(File.Exists(Path.Combine(update.Workspace, "rollback.json")));
    }

    [Fact]
    public async Task AFailedInstallIsUndoneByTheRecoveryHelper()
    {
        var update = await UpdateCoordinator.PrepareAsync(feed.Envelope);
        // Changing a prepared file after verification makes the apply fail with
        // InvalidDataException.
        File.AppendAllText(Path.Combine(update.Workspace, "next", "notes.txt"), " (изменено после проверки)");
        UpdateFeed.OwnerExited(update);
        await Assert.ThrowsAsync<InvalidDataException>(() => UpdateCoordinator.ApplyFromHelperAsync(update.Workspace));
        // The failed apply starts the installed 1.0.0 launcher with --recover-update.
        await feed.Launched($"1.0.0 --recover-update {update.Workspace}");
        await UpdateCoordinator.RecoverFromHelperAsync(update.Workspace);
        AssertHolds(feed.Installed, root);
        // notes.txt exists only in 1.0.1, so its absence shows the new files were removed and not
        // just overwritten.
        Assert.False(File.Exists(Path.Combine(root, "notes.txt")));
        await feed.Launched("1.0.0");
    }
}
