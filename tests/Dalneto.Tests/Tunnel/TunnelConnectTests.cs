using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;
using Dalneto.Core;
using Dalneto.Desktop.Services;
using Dalneto.Tests.Engine;

namespace Dalneto.Tests.Tunnel;

/// <summary>Runs only as root: TUN mode needs CAP_NET_ADMIN (CI runs as root).</summary>
public sealed class RootFactAttribute : FactAttribute
{
    public RootFactAttribute()
    {
        if (!OperatingSystem.IsLinux() || !Environment.IsPrivilegedProcess) Skip = "TUN mode needs root on Linux.";
    }
}

/// <summary>
/// TUN mode through VpnEngine with the sing-box stand-in. Each test runs itself again inside a
/// network namespace of its own (ip netns), so the device and its routes never touch the machine's
/// network: the outer run makes the namespace, the inner run (WELVIFEN_TEST_NETNS set) connects.
/// </summary>
public sealed class TunnelConnectTests
{
    private const string Inside = "WELVIFEN_TEST_NETNS";

    [RootFact]
    public async Task ConnectsTheWholeDeviceAndTearsTheTunnelDown()
    {
        if (InOwnNamespace()) return;
        using var provider = new ProviderFixture();
        using var addresses = new StandIn("network/inspection.py");
        Environment.SetEnvironmentVariable("WELVIFEN_NETWORK_INSPECTION", $"ipv4=http://127.0.0.1:{addresses.Port}/");
        await using var engine = Engine(provider);
        Assert.Null(VpnEngine.FindActiveTunnel());

        await engine.ConnectAsync(provider.Profiles["vmess"], fullTunnel: true, bypassLan: false);
        Assert.Equal(ConnectionState.Connected, engine.State);
        Assert.Equal(ProductIdentity.TunnelName, VpnEngine.FindActiveTunnel());
        var device = NetworkInterface.GetAllNetworkInterfaces().Single(n => n.Name == ProductIdentity.TunnelName);
        Assert.Contains(device.GetIPProperties().UnicastAddresses, a => a.Address.ToString() == "172.28.247.1");
        Assert.Contains("dev " + ProductIdentity.TunnelName, Ip("route", "show", "0.0.0.0/1"));
        Assert.Equal(2, engine.OwnedProcessIds.Length);
        // Tools → network check, "through Dalneto": the address service sees the VPN server's side.
        Assert.Equal("127.0.0.1", await engine.QueryPublicAddressAsync(false));

        await engine.DisconnectAsync();
        Assert.Equal(ConnectionState.Disconnected, engine.State);
        Assert.Null(VpnEngine.FindActiveTunnel());
        Assert.DoesNotContain(ProductIdentity.TunnelName, Ip("route", "show"));
        Assert.Empty(engine.OwnedProcessIds);
    }

    [RootFact]
    public async Task ADeviceThatCannotComeUpFailsTheConnectAndStopsXray()
    {
        if (InOwnNamespace()) return;
        using var provider = new ProviderFixture();
        // The name is taken by an interface that is down, so no VPN looks active, but sing-box cannot create its device.
        Ip("link", "add", ProductIdentity.TunnelName, "type", "veth", "peer", "name", "welvifen-peer");
        await using var engine = Engine(provider);
        var failure = await Assert.ThrowsAsync<ProfileException>(() =>
            engine.ConnectAsync(provider.Profiles["vless"], fullTunnel: true, bypassLan: true));
        Assert.Equal(L10n.Text("Не удалось запустить TUN. Проверьте права администратора и другие VPN."), failure.Message);
        Assert.Equal(ConnectionState.Error, engine.State);
        Assert.Empty(engine.OwnedProcessIds);
    }

    private static VpnEngine Engine(ProviderFixture provider)
    {
        var engine = new VpnEngine(provider.Engines, VpnEngine.CheckInternetAsync, TimeSpan.FromSeconds(15));
        engine.Configure(new NetworkPolicy { HealthCheckUrls = [provider.HealthUrl] });
        return engine;
    }

    private static string Ip(params string[] arguments)
    {
        var start = new ProcessStartInfo("ip") { RedirectStandardOutput = true };
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        using var process = Process.Start(start)!;
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        Assert.True(process.ExitCode == 0, "ip " + string.Join(' ', arguments));
        return output;
    }

    /// <summary>
    /// Outside a namespace: makes one, runs the calling test in it through `dotnet test` and checks
    /// that it passed; returns true so the caller stops. Inside: returns false.
    /// </summary>
    private static bool InOwnNamespace([System.Runtime.CompilerServices.CallerMemberName] string test = "")
    {
        if (Environment.GetEnvironmentVariable(Inside) is { Length: > 0 }) return false;
        var name = "welvifen-test-" + Guid.NewGuid().ToString("N")[..8];
        Ip("netns", "add", name);
        try
        {
            Ip("netns", "exec", name, "ip", "link", "set", "lo", "up");
            var start = new ProcessStartInfo("ip") { RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (var argument in new[] { "netns", "exec", name, "dotnet", "test", typeof(TunnelConnectTests).Assembly.Location,
                         "--filter", $"FullyQualifiedName={typeof(TunnelConnectTests).FullName}.{test}" })
                start.ArgumentList.Add(argument);
            start.Environment[Inside] = name;
            using var run = Process.Start(start)!;
            var output = run.StandardOutput.ReadToEndAsync();
            var errors = run.StandardError.ReadToEndAsync();
            if (!run.WaitForExit(TimeSpan.FromMinutes(3))) run.Kill(true);
            run.WaitForExit();
            var text = output.Result + errors.Result;
            Assert.True(run.ExitCode == 0 && Regex.IsMatch(text, @"Failed:\s+0, Passed:\s+1,"), text);
        }
        finally { Ip("netns", "del", name); }
        return true;
    }
}
