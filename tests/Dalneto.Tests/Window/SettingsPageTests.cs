/*
 * Drives the main window on the headless Avalonia session through its own controls. It checks that
 * the Routes, Support and Settings pages save their choices into the profile's SecureStore and
 * reach the engine, the GNOME proxy settings and the XDG entries, and that they come back when the
 * window is reopened. Every test instance gets its own temporary profile folder, deleted in
 * Dispose, and shares one WindowSession with the other window tests through the "Window"
 * collection, so these tests run one after another. Windows open either through the public
 * constructor (Open) or through OpenWith, which takes a chosen engine and TUN answer.
 * WindowStandIns supplies the subscription and health endpoints, and the test checks the
 * ReportStandIn folder for a delivered report.
 */
using System.IO.Compression;
using System.Net;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Dalneto.Core;
using Dalneto.Desktop;
using Dalneto.Desktop.Services;
using Dalneto.Tests.Diagnostics;
using Dalneto.Tests.Engine;
using static Dalneto.Tests.Window.WindowSession;

namespace Dalneto.Tests.Window;

/// <summary>A real VpnEngine that keeps the policy it was configured with when asked to connect.</summary>
internal sealed class PolicyRecorder : IVpnEngine
{
    /// <summary>
    /// Every call goes to this real engine; the recorder only adds the two policy fields around it.
    /// </summary>
    private readonly VpnEngine inner = new();
    /// <summary>
    /// The last policy passed to Configure; a default NetworkPolicy until then, so a connect before
    /// any Configure records that instead of null.
    /// </summary>
    private NetworkPolicy configured = new();
    /// <summary>
    /// Null until the first ConnectAsync, then the policy configured at that moment, which the
    /// Routes test reads after connecting.
    /// </summary>
    public NetworkPolicy? Connected;
    public ConnectionState State => inner.State;
    public int LatencyMs => inner.LatencyMs;
    /// <summary>
    /// Subscriptions pass straight to the inner engine, so it raises the events, and removing a
    /// handler needs the same delegate.
    /// </summary>
    public event Action<ConnectionUpdate>? Changed { add => inner.Changed += value; remove => inner.Changed -= value; }
    /// <summary>
    /// The assignment inside the call records the policy before the inner engine receives it.
    /// </summary>
    public void Configure(NetworkPolicy policy) => inner.Configure(configured = policy);
    public Task ConnectAsync(ServerProfile profile, bool tun, bool lan, CancellationToken ct = default, bool proxy = false)
    {
        // Copied before delegating, so a later Configure changes only the pending policy and not
        // what this connect recorded.
        Connected = configured;
        return inner.ConnectAsync(profile, tun, lan, ct, proxy);
    }
    public Task DisconnectAsync() => inner.DisconnectAsync();
    public Task<string?> QueryPublicAddressAsync(bool ipv6, CancellationToken ct = default) => inner.QueryPublicAddressAsync(ipv6, ct);
    public Task<TrafficSnapshot?> ReadTrafficAsync(CancellationToken ct = default) => inner.ReadTrafficAsync(ct);
    public ValueTask DisposeAsync() => inner.DisposeAsync();
}

/// <summary>The Routes, Support and Settings pages through the window's own controls.</summary>
[Collection("Window")]
public sealed class SettingsPageTests(WindowSession app, WindowStandIns provider, ReportStandIn reports)
    : IClassFixture<WindowStandIns>, IClassFixture<ReportStandIn>, IDisposable
{
    /// <summary>
    /// A fresh temporary profile per instance; xUnit builds a new instance for each test, so saved
    /// settings never pass from one test to the next.
    /// </summary>
    private readonly string profile = Directory.CreateTempSubdirectory("welvifen-window-").FullName;

    /// <summary>
    /// Recursive delete also removes the report file and diagnostics folder the Support test writes
    /// into the profile.
    /// </summary>
    public void Dispose() => Directory.Delete(profile, true);

    /// <summary>
    /// Loads again through a new SecureStore on every read, so assertions see what the window
    /// stored, not a cached copy.
    /// </summary>
    private SavedState Saved => new SecureStore(profile).Load();

    /// <summary>The window through the constructor App's one chains to, with the engine and the TUN access answer given.</summary>
    private MainWindow OpenWith(IVpnEngine engine, bool tunAccess, Func<string?>? activeTunnel = null)
    {
        // The extra arguments supply a fresh VpnEngine factory, the fixed TUN access answer, the
        // active-tunnel finder (VpnEngine.FindActiveTunnel unless given) and a SubscriptionClient
        // factory.
        var window = new MainWindow(new SecureStore(profile), engine, () => new VpnEngine(), () => tunAccess,
            activeTunnel ?? VpnEngine.FindActiveTunnel, () => new SubscriptionClient());
        window.Show();
        // Runs the queued UI jobs so the window's opening handlers have finished before the test
        // touches any control.
        Dispatcher.UIThread.RunJobs();
        return window;
    }

    /// <summary>
    /// Reads the accent brush from the window's resources; a missing resource or a brush that is
    /// not solid makes this throw.
    /// </summary>
    private static Color Accent(MainWindow window) => ((ISolidColorBrush)window.Resources["DalnetoAccent"]!).Color;

    private static async Task CloseAsync(MainWindow window)
    {
        // Waiting for IsVisible to drop lets queued close handling run before the test reads or
        // reopens the profile.
        window.Close();
        await Until(() => !window.IsVisible);
    }

    [Fact]
    public Task RoutesPageSettingsAreSavedAndReachTheEngineOnTheNextConnect() => app.Run(async () =>
    {
        // The fixture's health endpoint, kept to restore the variable later and reused as the
        // custom health endpoint and as the request target behind the proxy.
        var health = Environment.GetEnvironmentVariable(ConnectivityCheck.DefaultsVariable)!;
        var engine = new PolicyRecorder();
        var window = await Subscribe(OpenWith(engine, true), provider.SubscriptionUrl);
        Click(window.RoutingNav!);
        // "LocalHost." is typed with capitals and a trailing dot; the policy assertion below
        // expects "localhost", so the window normalises domain names.
        foreach (var (domain, action) in new[] { ("LocalHost.", RouteAction.Block), ("example.org", RouteAction.Direct) })
        {
            window.DomainInput!.Text = domain;
            // The index is cast from RouteAction, so the combo box order must follow the enum's
            // order.
            window.DomainAction!.SelectedIndex = (int)action;
            Click(window.AddDomainButton!);
        }
        // Index 1 is the second rule, example.org, so only the localhost rule remains.
        window.DomainRules!.SelectedIndex = 1;
        Click(window.RemoveDomainButton!);
        // Replaces the file dialog, so Add takes this path directly.
        window.ApplicationPicker = () => Task.FromResult<string?>("/usr/bin/curl");
        window.ApplicationAction!.SelectedIndex = (int)RouteAction.Direct;
        Click(window.AddApplicationButton!);
        window.DnsSelector!.SelectedIndex = (int)DnsProfile.Custom;
        window.CustomDnsHost!.Text = "https://dns.example/dns-query";
        window.CustomDnsIp!.Text = "127.0.0.1";
        window.BlockAds!.IsChecked = true;
        Click(window.SaveDnsButton!);
        window.OverrideProvider!.IsChecked = true;
        // Raising Click after setting IsChecked runs the window's click handler with the box
        // already checked; the policy later expects OverrideProviderSettings to be true.
        Click(window.OverrideProvider);
        window.HealthEndpointsInput!.Text = health;
        Click(window.SaveHealthEndpointsButton!);
        // Set without a click; the reopened window must still show it checked, so the property
        // change alone is saved.
        window.ProtocolFallbackToggle!.IsChecked = true;
        // A preset keeps the rules; applying it after a change brings them back.
        window.PresetName!.Text = "Дом";
        Click(window.SavePresetButton!);
        // Index 0 is now the only rule; checking the saved domains are empty shows that the
        // preset, not leftover state, restores localhost.
        window.DomainRules.SelectedIndex = 0;
        Click(window.RemoveDomainButton);
        Assert.Empty(Saved.NetworkPolicy.Domains);
        Click(window.ApplyPresetButton!);
        // The default probes are dead, so the connect passes only through the saved health endpoint.
        Click(window.ProxyModeButton!);
        // The variable is process-wide, so the finally block restores the fixture's working
        // endpoint for the other window tests.
        Environment.SetEnvironmentVariable(ConnectivityCheck.DefaultsVariable, "https://127.0.0.1:9/generate_204");
        try
        {
            Click(window.PowerButton!);
            await Until(() => window.TopState!.Text == "Подключено", 60);
        }
        finally { Environment.SetEnvironmentVariable(ConnectivityCheck.DefaultsVariable, health); }
        // The policy that was configured when the power button connected, as PolicyRecorder
        // captured it.
        var policy = engine.Connected!;
        Assert.Equal([new DomainRoute("localhost", RouteAction.Block)], policy.Domains);
        Assert.Equal([new AppRoute("/usr/bin/curl", RouteAction.Direct)], policy.Applications);
        Assert.Equal((DnsProfile.Custom, "https://dns.example/dns-query", "127.0.0.1", true, true),
            (policy.Dns, policy.CustomDnsAddress, policy.CustomDnsIp, policy.BlockAdvertising, policy.OverrideProviderSettings));
        // Only the saved endpoint appears; the defaults from the environment variable are not
        // mixed in.
        Assert.Equal([health], policy.HealthCheckUrls);
        // The blocked domain is refused through the system proxy the window set; the rest passes.
        var port = ProviderFixture.Gsettings("org.gnome.system.proxy.http port");
        using var browser = new HttpClient(new SocketsHttpHandler { Proxy = new WebProxy($"http://127.0.0.1:{port}") });
        await Assert.ThrowsAnyAsync<HttpRequestException>(() => browser.GetAsync(health.Replace("127.0.0.1", "localhost")));
        Assert.Equal(HttpStatusCode.NoContent, (await browser.GetAsync(health)).StatusCode);
        Click(window.PowerButton);
        await Until(() => window.TopState!.Text == "Не подключено", 30);
        await CloseAsync(window);

        // Reopened through the public constructor, so everything checked below was read back from
        // the profile.
        window = Open(profile);
        // Only the rule the preset restored is listed, shown as domain, a middle dot and the
        // action.
        Assert.Equal(["localhost · блокировать"], window.DomainRules!.Items.Select(i => i!.ToString()));
        Assert.True(window.BlockAds!.IsChecked == true && window.ProtocolFallbackToggle!.IsChecked == true);
        // The only preset saved above is removed, leaving the saved list empty.
        Click(window.DeletePresetButton!);
        Assert.Empty(Saved.Presets);
        await CloseAsync(window);
    });

    [Fact]
    public Task SupportPageSavesAndClearsTheReportAndTakesConsentForDailyReports() => app.Run(async () =>
    {
        // The ReportStandIn address; the saved consent is later expected to name exactly this
        // endpoint.
        var endpoint = $"https://127.0.0.1:{reports.Port}/reports";
        // ProductIdentity.Current is process-wide, so the finally block puts back a default
        // identity.
        ProductIdentity.Current = new ProductIdentity { ReportUrl = endpoint };
        // The journal lives inside the profile and is removed with it; one ConnectionFailed entry
        // gives the preview and the report something to show.
        DiagnosticJournal.Initialize(Path.Combine(profile, "diagnostics"), DiagnosticLaunch.Normal);
        DiagnosticJournal.Current.Record(DiagnosticCode.ConnectionFailed, new TimeoutException());
        try
        {
            var window = Open(profile);
            Click(window.ApplicationSupportButton!);
            Assert.Contains("ConnectionFailed", window.DiagnosticsPreview!.Text);
            // No code pairs a device with support: only where a report goes shows.
            Assert.False(window.ReportEndpointInput!.IsVisible || window.ReportCode!.IsVisible || window.LinkSupportButton!.IsVisible || window.UnlinkSupportButton!.IsVisible);
            Assert.True(window.ReportDestination!.IsVisible);
            // The window's ReportSaver stands in for the platform's save dialog, as its contract says.
            var file = Path.Combine(profile, "report.zip");
            // Writes the bytes to a known file and reports success only for a .zip name, so the
            // success message also proves the suggested name ends in .zip.
            window.ReportSaver = async (name, bytes) => { await File.WriteAllBytesAsync(file, bytes); return name.EndsWith(".zip"); };
            Click(window.SaveDiagnosticsButton!);
            // The button is disabled while saving; waiting until it is enabled again means the
            // save has finished.
            await Until(() => window.SaveDiagnosticsButton.IsEnabled);
            Assert.Equal("Отчёт сохранён. Прикрепите ZIP-файл к обращению в поддержку.", window.DiagnosticsStatus!.Text);
            // Opening the file as ZIP proves the bytes form a readable archive with at least one
            // entry.
            using (var zip = ZipFile.OpenRead(file)) Assert.NotEmpty(zip.Entries);
            Click(window.ClearDiagnosticsButton!);
            Assert.Equal("История технических событий очищена.", window.DiagnosticsStatus.Text);
            Assert.DoesNotContain("ConnectionFailed", window.DiagnosticsPreview.Text);

            // Consent is given to the brand's endpoint; the next tick sends the report there.
            window.AutomaticReportsToggle!.IsChecked = true;
            // Checking the toggle stores consent at once, bound to the report URL of the current
            // identity.
            Assert.Equal(endpoint, Saved.AutomaticReportConsent?.Endpoint);
            await window.SendAutomaticReportTick();
            Assert.Single(Directory.GetFiles(reports.Folder));
            Assert.NotNull(Saved.ReportDeliveredAt);
            await CloseAsync(window);

            window = Open(profile);
            // Consent survives reopening; unchecking withdraws it and removes it from the saved
            // state.
            Assert.True(window.AutomaticReportsToggle!.IsChecked);
            window.AutomaticReportsToggle.IsChecked = false;
            Assert.Null(Saved.AutomaticReportConsent);
            await CloseAsync(window);
        }
        finally { ProductIdentity.Current = new(); }
    });

    [Fact]
    public Task AppearanceChangesTheWindowAndSurvivesReopening() => app.Run(async () =>
    {
        var window = Open(profile);
        Click(window.SettingsNav!);
        // The quick system-theme button requests ThemeVariant.Default, which follows the
        // platform's theme.
        Click(window.QuickSystemTheme!);
        Assert.Equal(ThemeVariant.Default, window.RequestedThemeVariant);
        // Choosing Light in the settings list changes the actual theme and marks the matching
        // quick button, so both controls stay in step.
        window.ThemeSelector!.SelectedIndex = (int)AppTheme.Light;
        Assert.Equal(ThemeVariant.Light, window.ActualThemeVariant);
        Assert.Contains("selected", window.QuickLightTheme!.Classes);

        // The palette from the settings list, then from the quick popup, in its light colours.
        window.PaletteSelector!.SelectedIndex = (int)AppPalette.Amber;
        // The amber accent as the light theme defines it; a change to the palette table breaks
        // this value.
        Assert.Equal(Color.Parse("#925000"), Accent(window));
        Click(window.QuickPaletteButton!);
        // Lays out the popup surface so its palette buttons exist in the visual tree before they
        // are searched.
        window.QuickPaletteSurface!.UpdateLayout();
        // The button is found by its Tag, which holds the AppPalette value; picking one must also
        // close the popup.
        Click(window.QuickPaletteOptions!.GetVisualDescendants().OfType<Button>().Single(b => b.Tag is AppPalette.Emerald));
        Assert.False(window.QuickPalettePopup!.IsOpen);
        Assert.Equal(Color.Parse("#006D4D"), Accent(window));

        // High contrast replaces the palette accent with its own colour, and reduced motion turns
        // off the indeterminate progress animation.
        window.HighContrastToggle!.IsChecked = true;
        window.ReducedMotion!.IsChecked = true;
        Assert.Equal(Color.Parse("#FFFF66"), Accent(window));
        Assert.True(window.Classes.Contains("high-contrast") && window.Classes.Contains("reduced-motion"));
        Assert.False(window.ConnectionProgress!.IsIndeterminate);
        // Language index 1 is saved as "ru"; the notice says the labels change only after a
        // restart.
        window.LanguageSelector!.SelectedIndex = 1;
        Assert.Equal("Язык сохранён. Все надписи сменятся после перезапуска приложения.", window.Notice!.Text);
        await CloseAsync(window);

        window = Open(profile);
        // Everything from the first session reloads: light theme, emerald palette, both classes
        // and the language.
        Assert.Equal((ThemeVariant.Light, (int)AppTheme.Light), (window.ActualThemeVariant, window.ThemeSelector!.SelectedIndex));
        Assert.Equal((int)AppPalette.Emerald, window.PaletteSelector!.SelectedIndex);
        Assert.True(window.Classes.Contains("high-contrast") && window.Classes.Contains("reduced-motion"));
        Assert.Equal((1, "ru"), (window.LanguageSelector!.SelectedIndex, Saved.Language));
        // Without high contrast no contrast brush is left over the palette's.
        window.HighContrastToggle!.IsChecked = false;
        Assert.Equal(Color.Parse("#006D4D"), Accent(window));
        Assert.False(window.Resources.ContainsKey("DalnetoOverlay"));
        await CloseAsync(window);
    });

    [Fact]
    public Task AutoConnectOnLaunchAndTheTrayMenuDriveTheWindow() => app.Run(async () =>
    {
        // The proxy mode before the test, which must be back once the window quits.
        var before = ProviderFixture.Gsettings("org.gnome.system.proxy mode");
        var window = await OpenWithSubscription(profile, provider.SubscriptionUrl);
        Click(window.ProxyModeButton!);
        Click(window.SettingsNav!);
        // Both preferences are set through their toggles; the saved state is read only after the
        // window has closed.
        window.AutoConnectOnLaunch!.IsChecked = true;
        window.CloseToTray!.IsChecked = true;
        // Without a tray host App never enables the tray, so closing really closes.
        await CloseAsync(window);
        Assert.True(Saved.AutoConnectOnLaunch && Saved.CloseToTray);

        // Auto-connect on launch connects the reopened window by itself, without a power-button
        // click.
        window = Open(profile);
        await Until(() => window.TopState!.Text == "Подключено", 60);
        // Enabled by hand because the headless app has no tray host; with CloseToTray saved,
        // closing now only hides the window, which is why the connection stays up after
        // CloseAsync.
        window.EnableTray();
        var servers = window.TrayServers();
        // One tray entry per share link, exactly one marked selected, and it must be the saved
        // server.
        Assert.Equal(provider.LinkCount, servers.Length);
        Assert.Equal(Saved.SelectedId, servers.Single(s => s.Selected).ID);
        await CloseAsync(window);
        Assert.Equal("Подключено", window.TopState!.Text);
        // App refills the tray's server menu on this event, each item enabled as CanUseTrayServers then says.
        var enabled = new List<bool>();
        // Records CanUseTrayServers at each TrayServersChanged, so the list shows whether the menu
        // was enabled after every change.
        window.TrayServersChanged += () => enabled.Add(window.CanUseTrayServers);
        window.ShowFromTray();
        Assert.True(window.IsVisible);
        // Showing the window again is no new launch: auto-connect does not press the power button again.
        await Task.Delay(500);
        Dispatcher.UIThread.RunJobs();
        Assert.Equal("Подключено", window.TopState!.Text);
        window.ToggleFromTray();
        // Disconnecting from the tray makes the server menu usable again, and the last event must
        // have reported it enabled.
        await Until(() => window.TopState!.Text == "Не подключено" && window.CanUseTrayServers, 30);
        Assert.True(enabled.Last());
        // An open modal disables server switching from the tray; cancelling it enables switching
        // again.
        window.OpenAddForTest();
        Assert.False(enabled.Last());
        Click(window.ModalCancel!);
        Assert.True(enabled.Last());
        var other = servers.First(s => !s.Selected);
        enabled.Clear();
        // Selecting another server from the tray saves it at once and raises at least one change
        // event.
        window.SelectFromTray(other.ID);
        Assert.Equal(other.ID, Saved.SelectedId);
        Assert.NotEmpty(enabled);
        window.ToggleFromTray();
        await Until(() => window.TopState!.Text == "Подключено", 60);
        Assert.Equal(other.Name, window.TrayServers().Single(s => s.Selected).Name);
        // Quitting from the tray ends both the connection and the window, and GNOME's proxy mode
        // must return to its earlier value.
        window.QuitFromTray();
        await Until(() => !window.IsVisible);
        await Until(() => ProviderFixture.Gsettings("org.gnome.system.proxy mode") == before);
    });

    [Fact]
    public Task AnotherVpnIsReportedWhenTheWindowFirstOpensNotOnItsReturnFromTheTray() => app.Run(async () =>
    {
        // In TUN mode the adapter found is the program's own once it has connected.
        var window = OpenWith(new VpnEngine(), true, () => ProductIdentity.TunnelName);
        Assert.Equal("Обнаружен другой VPN", window.ModalTitle!.Text);
        Click(window.ModalAcknowledge!);
        window.EnableTray();
        // With the tray enabled and close-to-tray on, CloseAsync only hides the window, so
        // ShowFromTray below returns the same instance.
        window.CloseToTray!.IsChecked = true;
        await CloseAsync(window);
        window.ShowFromTray();
        Dispatcher.UIThread.RunJobs();
        // Returning from the tray does not check again, so no modal is shown.
        Assert.False(window.ModalOverlay!.IsVisible);
        window.QuitFromTray();
        await Until(() => !window.IsVisible);
    });

    [Fact]
    public Task BrowserImportAndStartAtLoginWriteAndRemoveTheXdgEntries() => app.Run(async () =>
    {
        // Points the XDG data and config homes into the profile so the entries are written there
        // and deleted with it; the finally block removes both variables.
        var (data, config) = (Path.Combine(profile, "data"), Path.Combine(profile, "config"));
        var handler = Path.Combine(data, "applications", "welvifen-import.desktop");
        var autostart = Path.Combine(config, "autostart", "welvifen.desktop");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
        try
        {
            // --remove-startup with no autostart folder yet: nothing to remove is success.
            using (var remove = Subscriptions.BrowserImportTests.Launch(profile, "--remove-startup"))
            {
                // Runs the program as a separate process through the BrowserImportTests launcher
                // and expects exit code 0.
                remove.WaitForExit();
                Assert.Equal(0, remove.ExitCode);
            }
            var window = Open(profile);
            Click(window.SettingsNav!);
            // Each toggle writes its entry at once: a URL-scheme handler that passes the link with
            // --import, and an autostart entry started with --startup.
            window.BrowserImportToggle!.IsChecked = true;
            window.StartWithWindows!.IsChecked = true;
            Assert.Contains($"Exec=\"{Environment.ProcessPath}\" --import %u\nMimeType=x-scheme-handler/welvifen;", File.ReadAllText(handler));
            Assert.Contains($"Exec=\"{Environment.ProcessPath}\" --startup", File.ReadAllText(autostart));
            Assert.True(Saved.BrowserImport && Saved.StartWithWindows);
            await CloseAsync(window);

            // The next start puts back entries that went missing while the preferences stay on.
            File.Delete(handler);
            File.Delete(autostart);
            window = Open(profile);
            // Opening the window alone rewrote both files, because the saved preferences were
            // still on.
            Assert.True(File.Exists(handler) && File.Exists(autostart));
            window.BrowserImportToggle!.IsChecked = false;
            window.StartWithWindows!.IsChecked = false;
            // Switching off deletes both files and clears both saved preferences.
            Assert.False(File.Exists(handler) || File.Exists(autostart) || Saved.BrowserImport || Saved.StartWithWindows);
            await CloseAsync(window);
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
        }
    });

    [Fact]
    public Task TunWithoutAccessOffersTheLinuxInstructionsInsteadOfConnecting() => app.Run(async () =>
    {
        // The window App opens asks this process: root or CAP_NET_ADMIN hides the offer.
        var window = Open(profile);
        // Visibility is the inverse of LinuxPlatform.CanUseTun, whatever access this machine
        // grants the test process.
        Assert.Equal(!LinuxPlatform.CanUseTun, window.AdminButton!.IsVisible);
        await CloseAsync(window);

        // Here TUN access is answered no, so the offer always shows, with its setup label.
        window = await Subscribe(OpenWith(new VpnEngine(), tunAccess: false), provider.SubscriptionUrl);
        Assert.Equal((true, "Настроить доступ к TUN"), (window.AdminButton!.IsVisible, window.AdminButton.Content));
        Click(window.TunModeButton!);
        // Pressing power in TUN mode opens the instructions modal without a restart button, and
        // the state stays disconnected.
        Click(window.PowerButton!);
        Assert.True(window.ModalOverlay!.IsVisible && !window.ModalRestartButton!.IsVisible);
        Assert.Equal(("Доступ к TUN", "Настройте доступ к TUN.", "Не подключено"), (window.ModalTitle!.Text, window.Notice!.Text, window.TopState!.Text));
        Click(window.ModalAcknowledge!);
        Assert.False(window.ModalOverlay.IsVisible);
        // The settings button shows the same instructions; nothing is restarted on Linux.
        Click(window.SettingsNav!);
        Click(window.AdminButton);
        Assert.True(window.ModalOverlay.IsVisible);
        Click(window.ModalAcknowledge);
        await CloseAsync(window);
    });
}
