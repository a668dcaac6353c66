/*
 * Tests LinuxProxyLease, which changes the GNOME proxy settings on behalf of an owner process and
 * puts them back. A watchdog restores them when the owner dies, a release keeps keys the user
 * changed meanwhile, and Recover settles a lease file left by a process that is gone. A last test
 * checks that the connectivity probe moves past a dead address and that VerifyReachabilityAsync
 * fails when no address answers. The class joins the "engine" collection, so it never overlaps
 * with the connection tests on the same settings.
 */
using System.Diagnostics;
using System.Text.Json;
using Dalneto.Core;
using Dalneto.Desktop.Services;

namespace Dalneto.Tests.Engine;

[Collection("engine")]
public sealed class ProxyLeaseTests(ProviderFixture provider)
{
    private const string Mode = "org.gnome.system.proxy mode", HttpHost = "org.gnome.system.proxy.http host";

    private static async Task Eventually(Func<bool> condition)
    {
        // Polls every 100 ms and fails the test once 10 s have passed without the condition
        // holding.
        for (var wait = Stopwatch.StartNew(); !condition(); await Task.Delay(100))
            Assert.True(wait.Elapsed < TimeSpan.FromSeconds(10), "timed out");
    }

    [Fact]
    public async Task TheWatchdogPutsTheSettingsBackWhenTheOwnerDies()
    {
        var before = ProviderFixture.Gsettings(Mode);
        using var owner = Process.Start("sleep", "30");
        // The owner is a throwaway sleep process, so killing it triggers the watchdog without
        // touching the test process.
        using var lease = LinuxProxyLease.Acquire(3128, false, owner.Id);
        Assert.True(lease.MatchesCurrentSettings());
        Assert.Equal("'manual'", ProviderFixture.Gsettings(Mode));
        owner.Kill();
        // Success needs both conditions: the mode restored and the lease file removed.
        await Eventually(() => ProviderFixture.Gsettings(Mode) == before && !File.Exists(LinuxProxyLease.LeasePath));
    }

    [Fact]
    public void ReleaseKeepsWhatTheUserChangedMeanwhile()
    {
        var before = ProviderFixture.Gsettings(Mode);
        // The owner is the test process itself, which stays alive, so only the explicit Dispose
        // releases the lease.
        var lease = LinuxProxyLease.Acquire(3128, false, Environment.ProcessId);
        ProviderFixture.Run("gsettings", "set", "org.gnome.system.proxy.http", "host", "proxy.example.net");
        Assert.False(lease.MatchesCurrentSettings());
        lease.Dispose();
        Assert.Equal("'proxy.example.net'", ProviderFixture.Gsettings(HttpHost));
        Assert.Equal(before, ProviderFixture.Gsettings(Mode));
        // Resets the host so later tests start from the default value.
        ProviderFixture.Run("gsettings", "reset", "org.gnome.system.proxy.http", "host");
    }

    [Fact]
    public void RecoverAtStartSettlesTheLeaseOfAProgramThatCrashed()
    {
        // "true" exits at once, so its PID names a process that is already gone.
        using var gone = Process.Start("true");
        gone.WaitForExit();
        ProviderFixture.Run("gsettings", "set", "org.gnome.system.proxy", "mode", "manual");
        // A hand-written lease whose saved mode is 'none' and whose applied mode is 'manual',
        // matching the mode just set.
        var lease = new LinuxProxyLease.Lease(gone.Id, 1, new() { [Mode] = "'none'" }, new() { [Mode] = "'manual'" });
        Directory.CreateDirectory(Path.GetDirectoryName(LinuxProxyLease.LeasePath)!);
        File.WriteAllText(LinuxProxyLease.LeasePath, JsonSerializer.Serialize(lease));
        LinuxProxyLease.Recover();
        Assert.Equal("'none'", ProviderFixture.Gsettings(Mode));
        Assert.False(File.Exists(LinuxProxyLease.LeasePath));
    }

    [Fact]
    public async Task TheInternetCheckMovesOnToTheNextAddressAndFailsWhenNoneAnswers()
    {
        using var client = new HttpClient();
        // Nothing listens on port 9; the default probe (the stand-in's health endpoint) answers.
        Assert.True(await ConnectivityCheck.MeasureAsync(client, default, [new Uri("https://127.0.0.1:9/generate_204")]) > 0);
        using var dead = new HttpClient(new SocketsHttpHandler { UseProxy = true, Proxy = new System.Net.WebProxy("http://127.0.0.1:9") });
        // The client's proxy is the dead port 9, so every address fails and the result is false.
        Assert.False(await VpnEngine.VerifyReachabilityAsync(dead, default));
    }
}
