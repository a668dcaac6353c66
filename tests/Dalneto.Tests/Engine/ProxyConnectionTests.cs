/*
 * Drives VpnEngine end to end against the shared provider fixture. It covers connecting through
 * each link kind, a blocking domain rule, probing a second server beside a live connection, an
 * engine that dies, a connect cancelled at its last step, a tampered engine file, a refused key,
 * and the guard program. Each test builds its engine through the Engine helper. The assertions
 * check State, the GNOME proxy keys read through ProviderFixture.Gsettings, the traffic counters
 * and OwnedProcessIds. Several tests read the proxy mode before connecting and expect that value
 * back once the engine has disconnected or failed.
 */
using System.Diagnostics;
using System.Net;
using Dalneto.Core;
using Dalneto.Desktop.Services;

namespace Dalneto.Tests.Engine;

[Collection("engine")]
public sealed class ProxyConnectionTests(ProviderFixture provider)
{
    /// <summary>
    /// A "schema key" string in the form ProviderFixture.Gsettings takes.
    /// </summary>
    private const string Mode = "org.gnome.system.proxy mode";

    private VpnEngine Engine(string? engines = null, TimeSpan? interval = null, NetworkPolicy? policy = null, Func<int, bool, IDisposable>? lease = null)
    {
        // Defaults are the fixture's engines folder, the real internet check and a 15 second
        // interval. The lease factory stays null unless a test supplies one.
        var engine = new VpnEngine(engines ?? provider.Engines, VpnEngine.CheckInternetAsync, interval ?? TimeSpan.FromSeconds(15), lease);
        // Configure runs before the engine is returned, so every engine has a policy before
        // ConnectAsync. The default policy has one health-check URL, the fixture's endpoint.
        engine.Configure(policy ?? new NetworkPolicy { HealthCheckUrls = [provider.HealthUrl] });
        return engine;
    }

    private static HttpClient Browser(int port) =>
        new(new SocketsHttpHandler { UseProxy = true, Proxy = new WebProxy($"http://127.0.0.1:{port}") }) { Timeout = TimeSpan.FromSeconds(8) };

    [Theory]
    [InlineData("vless")]
    [InlineData("vmess")]
    [InlineData("trojan")]
    [InlineData("shadowsocks")]
    public async Task ConnectsInProxyModeThroughEachLinkKindAndRestoresTheSystemProxy(string kind)
    {
        // Captured before connecting so the last assertions can show that disconnecting puts the
        // mode back.
        var before = ProviderFixture.Gsettings(Mode);
        await using var engine = Engine();
        await engine.ConnectAsync(provider.Profiles[kind], fullTunnel: false, bypassLan: true, systemProxy: true);
        Assert.Equal(ConnectionState.Connected, engine.State);
        Assert.True(engine.LatencyMs > 0);
        var port = engine.HttpProxyPort!.Value;
        Assert.Equal("'manual'", ProviderFixture.Gsettings(Mode));
        Assert.Equal(port.ToString(), ProviderFixture.Gsettings("org.gnome.system.proxy.https port"));
        Assert.Contains("'192.168.0.0/16'", ProviderFixture.Gsettings("org.gnome.system.proxy ignore-hosts"));

        // Traffic through the system proxy shows in the engine's counters.
        var first = await engine.ReadTrafficAsync();
        // The client is disposed before the second reading, so the request has completed when the
        // counters are compared.
        using (var browser = Browser(port))
            Assert.Equal(HttpStatusCode.NoContent, (await browser.GetAsync(provider.HealthUrl)).StatusCode);
        var second = await engine.ReadTrafficAsync();
        Assert.NotNull(first);
        // Both directions must grow, and the unchanged Session shows both readings come from the
        // same connection.
        Assert.True(second!.Downloaded > first.Downloaded && second.Uploaded > first.Uploaded);
        Assert.Equal(first.Session, second.Session);

        await engine.DisconnectAsync();
        Assert.Equal(ConnectionState.Disconnected, engine.State);
        Assert.Equal(before, ProviderFixture.Gsettings(Mode));
        // Once disconnected, the engine reports no traffic at all rather than zeros.
        Assert.Null(await engine.ReadTrafficAsync());
    }

    [Fact]
    public async Task RoutesPageRulesReachTheEngineOnConnect()
    {
        var policy = new NetworkPolicy
        {
            HealthCheckUrls = [provider.HealthUrl],
            Domains = [new("LocalHost.", RouteAction.Block)]
        }.Validate();
        await using var engine = Engine(policy: policy);
        await engine.ConnectAsync(provider.Profiles["trojan"], false, false, systemProxy: true);
        using var browser = Browser(engine.HttpProxyPort!.Value);
        var blocked = provider.HealthUrl.Replace("127.0.0.1", "localhost");
        await Assert.ThrowsAnyAsync<HttpRequestException>(() => browser.GetAsync(blocked));
        Assert.Equal(HttpStatusCode.NoContent, (await browser.GetAsync(provider.HealthUrl)).StatusCode);
    }

    [Fact]
    public async Task SwitchingServerProbesBesideTheLiveConnectionAndRecoversTheOldRoute()
    {
        var before = ProviderFixture.Gsettings(Mode);
        await using var engine = Engine();
        await engine.ConnectAsync(provider.Profiles["vless"], false, false, systemProxy: true);
        // The probe runs on its own engine while the live connection and its lease stay up.
        await using (var probe = Engine())
        {
            // The probe passes systemProxy false, so it never touches the desktop settings held by
            // the live engine.
            await probe.ConnectAsync(provider.Profiles["trojan"], false, false, systemProxy: false);
            Assert.Equal(ConnectionState.Connected, probe.State);
        }
        Assert.Equal(ConnectionState.Connected, engine.State);
        // After the probe is disposed, the live engine still owns the http port key.
        Assert.Equal(engine.HttpProxyPort.ToString(), ProviderFixture.Gsettings("org.gnome.system.proxy.http port"));

        await engine.DisconnectAsync();
        var broken = provider.Profiles["trojan"] with { Credential = "wrong" };
        // A failed connect leaves the engine in Error and the proxy mode as it was before any
        // connection.
        await Assert.ThrowsAsync<ProfileException>(() => engine.ConnectAsync(broken, false, false, systemProxy: true));
        Assert.Equal(ConnectionState.Error, engine.State);
        Assert.Equal(before, ProviderFixture.Gsettings(Mode));
        // The same engine connects again after an Error state, with no new instance needed.
        await engine.ConnectAsync(provider.Profiles["vless"], false, false, systemProxy: true);
        Assert.Equal(ConnectionState.Connected, engine.State);
        Assert.Equal(engine.HttpProxyPort.ToString(), ProviderFixture.Gsettings("org.gnome.system.proxy.http port"));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task AStoppedEngineEndsTheSessionWithError(bool failingTeardown)
    {
        // The interval drops from 15 s to 200 ms, and every lease this engine asks for is a
        // FailingLease. With failingTeardown true the connection sets the system proxy; both cases
        // must still end in Error.
        await using var engine = Engine(interval: TimeSpan.FromMilliseconds(200), lease: (_, _) => new FailingLease());
        await engine.ConnectAsync(provider.Profiles["vmess"], false, false, systemProxy: failingTeardown);
        // RunContinuationsAsynchronously keeps the awaiting test code from running inline inside
        // the engine's Changed handler.
        var failed = new TaskCompletionSource<ConnectionUpdate>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The handler is attached after the connect, so only later updates are seen. TrySetResult
        // ignores any Error updates after the first.
        engine.Changed += update => { if (update.State == ConnectionState.Error) failed.TrySetResult(update); };
        // The engine under welvifen-engine-guard dies; the guard exits with it.
        var guard = engine.OwnedProcessIds.Single();
        // /proc/<pid>/task/<pid>/children lists, separated by spaces, the child PIDs of the
        // guard's main thread. Each one is killed with SIGKILL.
        foreach (var child in File.ReadAllText($"/proc/{guard}/task/{guard}/children").Split(' ', StringSplitOptions.RemoveEmptyEntries))
            ProviderFixture.Run("kill", "-KILL", child);
        await failed.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(ConnectionState.Error, engine.State);
        // After the failure the engine reports no processes left.
        Assert.Empty(engine.OwnedProcessIds);
    }

    /// <summary>A system proxy that cannot be put back: a teardown step that fails.</summary>
    private sealed class FailingLease : IDisposable
    {
        /// <summary>
        /// Dispose always throws, so any teardown that releases this lease meets an IOException.
        /// </summary>
        public void Dispose() => throw new IOException("the proxy settings could not be restored");
    }

    [Fact]
    public async Task AConnectCancelledAtItsLastStepEndsAsCancelledWhenTheTeardownFails()
    {
        using var cancel = new CancellationTokenSource();
        // The factory cancels the token when the engine asks for a lease and then returns a lease
        // that fails on release. The expected result is the cancellation message and Disconnected,
        // not the IOException or Error.
        await using var engine = Engine(lease: (_, _) => { cancel.Cancel(); return new FailingLease(); });
        var cancelled = await Assert.ThrowsAsync<ProfileException>(() =>
            engine.ConnectAsync(provider.Profiles["vless"], false, false, cancel.Token, systemProxy: true));
        Assert.Equal("Подключение отменено.", cancelled.Message);
        Assert.Equal(ConnectionState.Disconnected, engine.State);
        Assert.Empty(engine.OwnedProcessIds);
    }

    [Fact]
    public async Task ATamperedEngineIsRefusedBeforeAnythingStarts()
    {
        var copy = Path.Combine(provider.Folder, "tampered");
        // The copy sits in the fixture's folder, so Dispose removes it. cp -a keeps file modes, so
        // the only difference is the appended line.
        ProviderFixture.Run("cp", "-a", provider.Engines, copy);
        File.AppendAllText(Path.Combine(copy, "xray", "xray"), "# changed\n");
        await using var engine = Engine(copy);
        var error = await Assert.ThrowsAsync<ProfileException>(() => engine.ConnectAsync(provider.Profiles["vless"], false, false));
        // The refusal must come before anything starts, so the state is Error and no processes are
        // owned.
        Assert.Equal("Файл VPN изменён или повреждён. Загрузите чистую сборку.", error.Message);
        Assert.Equal(ConnectionState.Error, engine.State);
        Assert.Empty(engine.OwnedProcessIds);
    }

    [Fact]
    public async Task AServerThatRefusesTheKeyFailsTheConnect()
    {
        await using var engine = Engine();
        // A random GUID as credential; the server refuses it.
        var wrongKey = provider.Profiles["vless"] with { Credential = Guid.NewGuid().ToString() };
        var error = await Assert.ThrowsAsync<ProfileException>(() => engine.ConnectAsync(wrongKey, false, false));
        Assert.Equal("Сервер недоступен или отклонил ключ. Выберите другой сервер.", error.Message);
        Assert.Equal(ConnectionState.Error, engine.State);
    }

    [Fact]
    public async Task TheGuardEndsTheEngineWhenTheWatchedProgramIsGone()
    {
        using var program = Process.Start("sleep", "30");
        // The guard is given the PID of a sleep 30 process to watch and a /bin/sleep 60 command to
        // run.
        var guard = Process.Start(Path.Combine(provider.Engines, "welvifen-engine-guard"), [program.Id.ToString(), "/bin/sleep", "60"]);
        // After 300 ms the guard must still be running while the watched program lives.
        await Task.Delay(300);
        Assert.False(guard.HasExited);
        program.Kill();
        await guard.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(5));
        // 128 plus signal 15 (SIGTERM), the usual exit status of a process ended by that signal.
        Assert.Equal(128 + 15, guard.ExitCode);
    }
}
