using System.Diagnostics;
using Dalneto.Core;
using Dalneto.Desktop.Services;
using Dalneto.Tests.Engine;
using static Dalneto.Tests.Window.WindowSession;

namespace Dalneto.Tests.Window;

/// <summary>
/// The provider as the README's run command starts it: engines/ beside the program (the window's
/// VpnEngine looks there), the servers (proxy.py) and the subscription endpoint (subscription.py).
/// </summary>
public sealed class WindowStandIns : IDisposable
{
    public readonly string SubscriptionUrl;
    public readonly int LinkCount;
    /// <summary>The share links proxy.py wrote; subscription.py reads them again on every request.</summary>
    public readonly string Links;
    private readonly string folder = Directory.CreateTempSubdirectory("welvifen-window-provider-").FullName;
    private readonly List<Process> processes = [];

    public WindowStandIns()
    {
        var stubs = Path.Combine(ProviderFixture.Repository, "stubs");
        // With the keyfile backend, the proxy mode the tests read and change lives in a file
        // rather than the session's settings database.
        Environment.SetEnvironmentVariable("GSETTINGS_BACKEND", "keyfile");
        ProviderFixture.Run("bash", Path.Combine(stubs, "engines.sh"), Path.Combine(AppContext.BaseDirectory, "engines"));
        var links = Links = Path.Combine(folder, "links.txt");
        var proxy = Start(Path.Combine(stubs, "provider", "proxy.py"), "--links", links);
        // Process-wide, so every window's default connectivity probe goes to proxy.py; the Routes
        // test changes it and restores it.
        Environment.SetEnvironmentVariable(ConnectivityCheck.DefaultsVariable, $"https://127.0.0.1:{proxy}/generate_204");
        var subscription = Start(Path.Combine(stubs, "provider", "subscription.py"), "--links", links, "--token", "window");
        SubscriptionUrl = $"https://127.0.0.1:{subscription}/sub/window";
        // Counts only lines that contain a scheme separator, i.e. the share links; the server-list
        // and tray tests expect this many entries.
        LinkCount = File.ReadAllLines(links).Count(l => l.Contains("://"));
    }

    /// <summary>Starts a stand-in that prints its port first; it ends with the fixture.</summary>
    public int Start(params string[] arguments)
    {
        var start = new ProcessStartInfo("python3") { RedirectStandardOutput = true };
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        var process = Process.Start(start)!;
        processes.Add(process);
        var line = process.StandardOutput.ReadLine() ?? throw new InvalidOperationException(arguments[0] + " did not start");
        // The first line must be "PORT " followed by the number; for "PORT 8443" the slice leaves
        // "8443", and anything else makes Parse throw.
        return int.Parse(line["PORT ".Length..]);
    }

    public void Dispose()
    {
        // Kills each whole process tree and waits, so the ports are released and nothing is still
        // using the folder when it is deleted.
        foreach (var process in processes) { process.Kill(entireProcessTree: true); process.WaitForExit(); }
        Directory.Delete(folder, true);
    }
}

[Collection("Window")]
public sealed class WindowConnectionTests(WindowSession app, WindowStandIns provider) : IClassFixture<WindowStandIns>, IDisposable
{
    private readonly string profile = Directory.CreateTempSubdirectory("welvifen-window-").FullName;

    public void Dispose() => Directory.Delete(profile, true);

    private Task<Desktop.MainWindow> OpenWithSubscription() => WindowSession.OpenWithSubscription(profile, provider.SubscriptionUrl);

    [Fact]
    public Task SubscriptionFromTheProviderFillsTheServerList() => app.Run(async () =>
    {
        var window = await OpenWithSubscription();
        Assert.Equal(provider.LinkCount, window.ServersList!.ItemCount);
        Assert.Equal(provider.LinkCount.ToString(), window.ServerCount!.Text);
        // A clean import goes back to the connection page with the first server selected.
        Assert.True(window.ConnectionPage!.IsVisible);
        Assert.False(window.EmptyServers!.IsVisible);
        Assert.NotNull(window.ServersList.SelectedItem);
        Assert.Equal("Welvifen Demo", window.HomeProviderName!.SourceText);
        Assert.Equal("Активна", window.HomeProviderStatus!.Text);
        Assert.Equal(87.5, window.HomeTrafficBar!.Value, 1);
        // A successful import empties the input field.
        Assert.Equal("", window.SubscriptionInput!.Text);
        window.Close();
        await Until(() => !window.IsVisible);
    });

    [Fact]
    public Task PowerButtonConnectsAndDisconnectsInProxyMode() => app.Run(async () =>
    {
        var before = ProviderFixture.Gsettings("org.gnome.system.proxy mode");
        var window = await OpenWithSubscription();
        Click(window.ProxyModeButton!);
        Assert.True(window.ProxyModeButton!.Classes.Contains("selected"));

        Click(window.PowerButton!);
        await Until(() => window.TopState!.Text == "Подключено", 60);
        // Connecting in proxy mode switches GNOME's proxy mode to manual; disconnecting puts back
        // whatever it was before.
        Assert.Equal("'manual'", ProviderFixture.Gsettings("org.gnome.system.proxy mode"));
        Assert.True(window.PowerButton!.Classes.Contains("connected"));
        // Latency shows as whole milliseconds followed by the Russian unit.
        Assert.Matches(@"^\d+ мс$", window.LatencyText!.Text);

        Click(window.PowerButton);
        await Until(() => window.TopState!.Text == "Не подключено", 30);
        Assert.Equal(before, ProviderFixture.Gsettings("org.gnome.system.proxy mode"));
        // The elapsed timer resets to zero on disconnect.
        Assert.Equal("00:00:00", window.ElapsedText!.Text);
        window.Close();
        await Until(() => !window.IsVisible);
    });
}
