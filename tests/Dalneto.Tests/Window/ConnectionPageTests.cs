/*
 * Drives the main window on the UI thread through WindowSession to exercise the connection page.
 * It covers searching and starring the server list, single and all-server latency checks with
 * automatic selection, switching to an unreachable server, ping counting for a balancer, and
 * recovery after the engine is killed, after suspend and resume, and after a network change. Each
 * test opens a window on its own temporary profile, which Dispose deletes, and closes the window
 * before it ends. Saved state is checked by loading SecureStore from that same directory. The
 * Window collection keeps these tests from running in parallel with other tests that share the
 * session.
 */
using Avalonia.Controls;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Dalneto.Core;
using Dalneto.Desktop.Services;
using Dalneto.Tests.Engine;
using static Dalneto.Tests.Window.WindowSession;

namespace Dalneto.Tests.Window;

/// <summary>The location list, server checks and recovery of the connection page, against the provider stand-ins.</summary>
[Collection("Window")]
public sealed class ConnectionPageTests(WindowSession app, WindowStandIns provider) : IClassFixture<WindowStandIns>, IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets a fresh, empty profile
    /// directory.
    /// </summary>
    private readonly string profile = Directory.CreateTempSubdirectory("welvifen-window-").FullName;

    /// <summary>
    /// The delete is recursive so that everything the window saved into the profile during the test
    /// is removed with it.
    /// </summary>
    public void Dispose() => Directory.Delete(profile, true);

    /// <summary>
    /// Opens a window already subscribed to the fixture's provider URL, so the list starts with
    /// provider.LinkCount rows.
    /// </summary>
    private Task<Desktop.MainWindow> OpenWithSubscription() => WindowSession.OpenWithSubscription(profile, provider.SubscriptionUrl);

    /// <summary>
    /// Reads the rows as the list currently holds them, after search, favourites-only and sorting
    /// have applied, which is what the assertions check.
    /// </summary>
    private static List<ServerProfile> Rows(Desktop.MainWindow window) => window.ServersList!.Items.Cast<ServerProfile>().ToList();

    private static Button Star(Desktop.MainWindow window, string name)
    {
        // Layout runs first so that row containers exist in the visual tree. Single then throws
        // unless exactly one row's name ends with the given suffix, so the suffix must be unique.
        window.UpdateLayout();
        return window.ServersList!.GetVisualDescendants().OfType<Button>()
            .Single(b => b.Classes.Contains("favorite-star") && ((ServerProfile)b.DataContext!).Name.EndsWith(name));
    }

    private static async Task Close(Desktop.MainWindow window)
    {
        window.Close();
        // Waits until the window is hidden, so that a reopen or the next test does not overlap the
        // closing window.
        await Until(() => !window.IsVisible);
    }

    [Fact]
    public Task SearchStarsAndFavouritesOnlyFilterTheLocations() => app.Run(async () =>
    {
        var window = await OpenWithSubscription();
        window.ServerSearch!.Text = "trojan";
        // Runs the queued dispatcher work so the filter triggered by the text change is applied
        // before Rows reads the list.
        Dispatcher.UIThread.RunJobs();
        Assert.Equal("🇳🇱 Амстердам Trojan", Assert.Single(Rows(window)).Name);
        window.ServerSearch.Text = "Токио";
        Dispatcher.UIThread.RunJobs();
        Assert.Empty(Rows(window));
        // When nothing matches, the list is empty and the hint line carries the not-found message
        // instead.
        Assert.Equal("Ничего не найдено", window.ServerHint!.Text);
        window.ServerSearch.Text = "";
        Dispatcher.UIThread.RunJobs();

        // The star of a row makes that server a favourite, listed first.
        Click(Star(window, "Shadowsocks"));
        Assert.True(Rows(window)[0] is { IsFavorite: true } first && first.Name.EndsWith("Shadowsocks"));
        window.FavoritesOnly!.IsChecked = true;
        Dispatcher.UIThread.RunJobs();
        // With favourites-only on, only the single starred row remains.
        Assert.Single(Rows(window));
        // The favourite button stars the selected server (the first one after the import), which then shows too.
        var selected = new SecureStore(profile).Load().SelectedId;
        Click(window.FavoriteButton!);
        // Two favourites now show: the starred Shadowsocks row and the selected server.
        Assert.Equal(2, Rows(window).Count);
        Assert.Equal("★  В избранном", Avalonia.Automation.AutomationProperties.GetName(window.FavoriteButton!));
        // Unstarring Shadowsocks leaves the selected server as the only favourite, both in the
        // filtered list and in the saved FavoriteIds.
        Click(Star(window, "Shadowsocks"));
        Assert.Equal(selected, Assert.Single(Rows(window)).Id);
        Assert.Equal([selected], new SecureStore(profile).Load().FavoriteIds);
        window.FavoritesOnly.IsChecked = false;
        Dispatcher.UIThread.RunJobs();
        // Turning the filter off brings back every imported link.
        Assert.Equal(provider.LinkCount, Rows(window).Count);
        await Close(window);
    });

    [Fact]
    public Task ServerTestPingCheckAndAutomaticSelection() => app.Run(async () =>
    {
        var window = await OpenWithSubscription();
        Click(window.TestButton!);
        // The button cancels until the probe engine has stopped, too.
        await Until(() => window.TestButton!.Content is "Проверить сервер", 60);
        // The notice carries the measured ping in milliseconds, and the latency label repeats it
        // in the same format.
        Assert.Matches(@"^Сервер отвечает\. Пинг: \d+ мс\.$", window.Notice!.Text);
        Assert.Matches(@"^\d+ мс$", window.LatencyText!.Text);

        Click(window.CheckAllButton!);
        // While the all-server check runs, the same button shows the cancel caption.
        Assert.Equal("Отменить проверку", window.CheckAllButton!.Content);
        await Until(() => window.Notice!.Text!.StartsWith("Ответили"), 120);
        // Every server of the fixture answers, so the answered count equals the total, and each
        // row gets a latency label.
        Assert.Equal($"Ответили {provider.LinkCount} из {provider.LinkCount}. Быстрые серверы подняты выше.", window.Notice!.Text);
        Assert.All(Rows(window), row => Assert.Matches(@"^\d+ мс$", row.LatencyLabel));
        Assert.Equal("Проверить пинг", window.CheckAllButton.Content);

        // Automatic selection runs its own measurement. The summary names the chosen server, its
        // ping and the answered count, and the setting is saved as on.
        Click(window.AutoSelectButton!);
        await Until(() => window.AutoSelectionSummary!.Text!.StartsWith("Выбран"), 120);
        Assert.Matches($@"^Выбран .+ · \d+ мс\. Ответили {provider.LinkCount}/{provider.LinkCount}\.$", window.AutoSelectionSummary!.Text);
        Assert.True(new SecureStore(profile).Load().AutomaticSelection);
        Assert.True(window.AutoSelectButton!.Classes.Contains("selected"));
        Assert.True(window.ManualSelectionButton!.IsVisible);

        // Reopened, the window has no measurements: with automatic selection on, the server test measures all first.
        await Close(window);
        // A plain Open is enough here, because the profile already holds the subscription from the
        // first window.
        window = Open(profile);
        Click(window.TestButton!);
        await Until(() => window.TestButton!.Content is "Проверить сервер", 60);
        Assert.StartsWith("Сервер отвечает", window.Notice!.Text);
        // After the reopen, the summary has no answered-count suffix, unlike the format checked
        // after the explicit automatic selection.
        Assert.Matches(@"^Выбран .+ · \d+ мс$", window.AutoSelectionSummary!.Text);

        // Manual selection undoes every sign of automatic mode: the saved flag is cleared, its
        // button is hidden, the selected class is dropped and the summary is emptied.
        Click(window.ManualSelectionButton!);
        Assert.False(new SecureStore(profile).Load().AutomaticSelection);
        Assert.False(window.ManualSelectionButton.IsVisible);
        Assert.False(window.AutoSelectButton.Classes.Contains("selected"));
        Assert.Equal("", window.AutoSelectionSummary.Text);
        await Close(window);
    });

    [Fact]
    public void TheRecheckLeavesTheCurrentServerWhenItsLatestCheckFailed()
    {
        // A pure check of ServerStability.Choose, with no window involved.
        ServerProfile current = new() { Id = "current" }, other = new() { Id = "other" };
        var now = DateTimeOffset.UtcNow;
        // Within the first two minutes after connecting the current server is kept, unless its check failed.
        Assert.Equal("current", new ServerStability().Choose([new(current, 120, now), new(other, 40, now)], "current", now, now).Id);
        // Only the current server's latency changes, from 120 to null, with the same timestamps as
        // the first call, and the choice moves to the 40 ms server.
        Assert.Equal("other", new ServerStability().Choose([new(current, null, now), new(other, 40, now)], "current", now, now).Id);
    }

    [Fact]
    public Task SwitchingToADeadServerKeepsTheWorkingConnection() => app.Run(async () =>
    {
        // Takes the first vless link and points a copy of it at a port where nothing listens. Its
        // fragment name gets the prefix "Dead " (the space written as %20) so the row can be found
        // by name.
        var vless = File.ReadLines(provider.Links).First(l => l.StartsWith("vless://"));
        var dead = System.Text.RegularExpressions.Regex.Replace(vless, @"@127\.0\.0\.1:\d+", $"@127.0.0.1:{ProviderFixture.DeadPort()}").Replace("#", "#Dead%20");
        // Both lines are imported together as one subscription, so the working server and the dead
        // one sit in the same list.
        var window = await Subscribe(Open(profile), vless + "\n" + dead);
        Click(window.ProxyModeButton!);
        Click(window.PowerButton!);
        await Until(() => window.TopState!.Text == "Подключено", 60);
        // Records the system HTTP proxy port while connected, to show later that the failed switch
        // did not change it.
        var port = ProviderFixture.Gsettings("org.gnome.system.proxy.http port");

        // The probe fails before the live route is touched: no disconnect, no reconnect.
        window.ServersList!.SelectedItem = Rows(window).Single(r => r.Name.StartsWith("Dead"));
        await Until(() => window.Notice!.Text == "Переключение отменено или новый сервер не ответил. Текущее соединение сохранено.", 30);
        // The connection state, the manual proxy mode and the proxy port all stay as they were
        // before the switch, and SelectedId still points at the working server.
        Assert.Equal(("Подключено", "'manual'", port), (window.TopState!.Text, ProviderFixture.Gsettings("org.gnome.system.proxy mode"),
            ProviderFixture.Gsettings("org.gnome.system.proxy.http port")));
        Assert.Equal(Rows(window).Single(r => !r.Name.StartsWith("Dead")).Id, new SecureStore(profile).Load().SelectedId);
        // Disconnects and waits for the idle state before closing the window.
        Click(window.PowerButton!);
        await Until(() => window.TopState!.Text == "Не подключено", 30);
        await Close(window);
    });

    [Fact]
    public Task ThePingCheckCountsTheServersOfABalancerOnce() => app.Run(async () =>
    {
        // Provider JSON whose balancer picks between two outbounds to the one live server: two members, one endpoint.
        var vmess = System.Text.Json.JsonDocument.Parse(Convert.FromBase64String(File.ReadLines(provider.Links).First(l => l.StartsWith("vmess://"))[8..])).RootElement;
        // Builds one vmess outbound aimed at that endpoint. The triple-dollar raw string makes {{{
        // }}} the interpolation holes, so the single braces stay literal JSON.
        string Outbound(string tag) =>
            $$$"""{"tag": "{{{tag}}}", "protocol": "vmess", "settings": {"vnext": [{"address": "127.0.0.1", "port": {{{vmess.GetProperty("port")}}}, "users": [{"id": "{{{vmess.GetProperty("id")}}}", "alterId": 0}]}]}}""";
        // Two outbounds tagged proxy-a and proxy-b. One rule sends all tcp and udp traffic to the
        // balancer tagged auto.
        var json = $$"""{"remarks": "Авто", "outbounds": [{{Outbound("proxy-a")}}, {{Outbound("proxy-b")}}], "routing": """ +
            """{"balancers": [{"tag": "auto", "selector": ["proxy"]}], "rules": [{"network": "tcp,udp", "balancerTag": "auto"}]}}""";
        var window = await Subscribe(Open(profile), json);
        Click(window.CheckAllButton!);
        await Until(() => window.Notice!.Text!.StartsWith("Ответили"), 120);
        // Both members reach the same address and port, so the check reports one answer out of
        // one, not two.
        Assert.Equal("Ответили 1 из 1. Быстрые серверы подняты выше.", window.Notice!.Text);
        await Close(window);
    });

    [Fact]
    public Task ConnectionRecoversAfterADropASleepAndANetworkChange() => app.Run(async () =>
    {
        var window = await OpenWithSubscription();
        Click(window.ProxyModeButton!);
        Click(window.PowerButton!);
        await Until(() => window.TopState!.Text == "Подключено", 60);

        // The engine dies under the live connection: auto-recover (on by default) connects again.
        KillEngine();
        await Until(() => window.Notice!.Text == "Соединение восстановлено после обрыва связи.", 60);
        Assert.Equal("Подключено", window.TopState!.Text);
        // The system proxy mode is still manual after the recovery.
        Assert.Equal("'manual'", ProviderFixture.Gsettings("org.gnome.system.proxy mode"));

        // What PowerNotifications posts on Windows: suspend disconnects, resume connects again.
        Dispatcher.UIThread.Post(() => window.HandlePower(false));
        // HandlePower(false) stands for suspend, and the test waits for the disconnected state
        // before resuming.
        await Until(() => window.TopState!.Text == "Не подключено", 30);
        Dispatcher.UIThread.Post(() => window.HandlePower(true));
        await Until(() => window.Notice!.Text == "Соединение восстановлено после сна.", 60);
        Assert.Equal("Подключено", window.TopState.Text);

        // The monitor (a background timer) reads another physical network: the route is dropped and connected anew.
        Dispatcher.UIThread.Post(() => window.PhysicalNetworkObserved("another network"), DispatcherPriority.Background);
        await Until(() => window.Notice!.Text == "Соединение восстановлено после смены сети.", 60);
        Assert.Equal("Подключено", window.TopState.Text);

        Click(window.PowerButton!);
        await Until(() => window.TopState!.Text == "Не подключено", 30);
        await Close(window);
    });

    [Fact]
    public Task WithAutoRecoverOffALostConnectionStaysDown() => app.Run(async () =>
    {
        var window = await OpenWithSubscription();
        // Counts calls to RecoveryDelay. Replacing it with an already-finished task means any
        // recovery attempt would be counted without actually waiting.
        var delays = 0;
        window.RecoveryDelay = (_, _) => { delays++; return Task.CompletedTask; };
        // Auto-recover is switched off on the settings page before connecting.
        Click(window.SettingsNav!);
        window.AutoRecover!.IsChecked = false;
        Click(window.ConnectionNav!);
        Click(window.ProxyModeButton!);
        Click(window.PowerButton!);
        await Until(() => window.TopState!.Text == "Подключено", 60);
        KillEngine();
        // Once the engine is killed, the window shows the no-connection state instead of
        // reconnecting.
        await Until(() => window.TopState!.Text == "Нет соединения", 30);
        // A second of waiting, plus draining the dispatcher, gives any pending recovery a chance
        // to start. The count staying at zero shows that none did.
        await Task.Delay(1000);
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(0, delays);
        Assert.Equal("Связь потеряна. VPN остановлен. Состояние Kill Switch показано в настройках.", window.Notice!.Text);
        // The switched-off setting was also saved to the profile.
        Assert.False(new SecureStore(profile).Load().AutoRecover);
        await Close(window);
    });

    /// <summary>Kills the engine under the window's welvifen-engine-guard (the only guard this process runs now).</summary>
    private static void KillEngine()
    {
        // Scans the numeric /proc entries for a process whose NUL-separated cmdline has a first
        // argument ending in welvifen-engine-guard and a second argument equal to this process's
        // id. Single requires exactly one such process.
        var guard = Directory.GetDirectories("/proc").Select(Path.GetFileName).Where(p => p!.All(char.IsDigit))
            .Single(pid => File.Exists($"/proc/{pid}/cmdline") && File.ReadAllText($"/proc/{pid}/cmdline")
                .Split('\0') is [var file, var parent, ..] && file.EndsWith("welvifen-engine-guard") && parent == Environment.ProcessId.ToString());
        // The children file lists the guard's direct child pids separated by spaces. Each child
        // gets SIGKILL, while the guard process itself is left alone.
        foreach (var child in File.ReadAllText($"/proc/{guard}/task/{guard}/children").Split(' ', StringSplitOptions.RemoveEmptyEntries))
            ProviderFixture.Run("kill", "-KILL", child);
    }
}
