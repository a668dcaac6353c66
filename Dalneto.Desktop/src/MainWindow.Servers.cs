/*
 * Backs the main window's server and connection screens: the constructor takes the injected
 * services, loads the saved profile state, starts a one-second timer and runs every feature's
 * setup step in a fixed order. The saved state lives in one record, `saved`, which is replaced
 * through `with` copies and written back by TrySave. `activeProfile` and `activeMode` describe the
 * live connection, while `Selected` is what the user has picked. The `loading` and `filtering`
 * flags make the selection handlers ignore changes the code makes itself. SwitchAsync changes a
 * live connection in stages (probe, disconnect, reconnect) and tries to restore the old route if
 * the new one fails.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Microsoft.Win32;
using Dalneto.Core;
using Dalneto.Desktop.Services;

namespace Dalneto.Desktop;

public partial class MainWindow : Window
{
    internal Func<bool> HighContrastDetector { get; set; } = () => false;

    private readonly HashSet<string> contrastResources = [];
    internal Func<AutomaticReportClient> AutomaticReportFactory { get; set; } = () => new();
    /// <summary>
    /// Persisted profile state. It keeps this default empty value when loading fails with a
    /// ProfileException.
    /// </summary>
    private SavedState saved = new();
    /// <summary>
    /// Read on every timer tick to fill the elapsed-time label.
    /// </summary>
    private readonly Stopwatch connectedTime = new();
    /// <summary>
    /// Stays true until the very end of the constructor, so SearchChanged, ServerSelected and
    /// ChooseMode ignore control changes caused by setup and RefreshUi.
    /// </summary>
    private bool loading = true;
    /// <summary>
    /// Runs the network-service helper from the application folder with the shell "runas" verb,
    /// which asks Windows for elevation. It throws IOException when the helper file is absent. It
    /// returns true only when a process started, exited within 120,000 ms (two minutes) and
    /// returned exit code 0.
    /// </summary>
    internal Func<bool, bool> ElevationLauncher { get; set; } = connect =>
    {
        string helper = Path.Combine(AppContext.BaseDirectory, "network-service", "Welvifen.NetworkService.exe");
        if (!File.Exists(helper)) throw new IOException();
        var start = new ProcessStartInfo(helper) { UseShellExecute = true, Verb = "runas", Arguments = "install", WindowStyle = ProcessWindowStyle.Hidden };
        using var process = Process.Start(start);
        return process != null && process.WaitForExit(120_000) && process.ExitCode == 0;
    };
    /// <summary>
    /// Latency results keyed by profile Id. FilterServers reads them both to sort the list and to
    /// copy latency onto the shown items.
    /// </summary>
    private readonly Dictionary<string, ServerMeasurement> measurements = [];
    private readonly ServerStability stability = new();
    internal Func<TimeSpan, CancellationToken, Task> RecoveryDelay { get; set; } = Task.Delay;
    internal TimeSpan RecoveryTimeout { get; set; } = TimeSpan.FromSeconds(90);
    internal Action<bool> RegisterBrowserImport { get; set; } = enabled => BrowserImport.Register(enabled, Environment.ProcessPath);
    /// <summary>
    /// Each call builds a new client that ignores the system proxy and does not follow redirects.
    /// It allows 4 seconds to connect and 10 seconds for the whole request. The caller owns the
    /// client and must dispose it.
    /// </summary>
    internal Func<System.Net.Http.HttpClient> InspectionClient { get; set; } = () => new System.Net.Http.HttpClient(new System.Net.Http.SocketsHttpHandler { UseProxy = false, AllowAutoRedirect = false, ConnectTimeout = TimeSpan.FromSeconds(4) }) { Timeout = TimeSpan.FromSeconds(10) };
    internal Action<bool> RegisterStartup { get; set; } = StartupRegistration.Set;

    private readonly HashSet<string> paletteResources = [];
    internal Func<ControlClient> ControlFactory { get; set; } = () => new();
    internal Func<DateTimeOffset> SubscriptionClock { get; set; } = () => DateTimeOffset.UtcNow;
    internal Action<Uri> OpenSupportLink { get; set; } = uri => Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
    private readonly CancellationTokenSource trafficCancellation = new();
    private DateTimeOffset nextUpdateCheck = DateTimeOffset.MaxValue;

    internal Func<DateTimeOffset> UpdateClock { get; set; } = () => DateTimeOffset.UtcNow;
    internal Func<string?> UpdateFeedAddress { get; set; } = () => null;
    internal Func<string, CancellationToken, Task<string?>> UpdateManifestFetcher { get; set; } = UpdateCoordinator.FetchManifestAsync;
    internal Func<string> UpdateTrustKey { get; set; } = () => Branding.PublicKey;
    /// <summary>
    /// PrepareAsync is wrapped in Task.Run so preparation runs on the thread pool, not the UI
    /// thread. The token both cancels the work and stops Task.Run from starting it if it is already
    /// cancelled.
    /// </summary>
    internal Func<string, IProgress<UpdatePreparationProgress>, CancellationToken, Task<PreparedUpdate>> UpdatePreparer { get; set; } =
        (envelope, progress, ct) => Task.Run(() => UpdateCoordinator.PrepareAsync(envelope, progress: progress, cancellationToken: ct), ct);
    internal Action<PreparedUpdate> UpdateInstallerLauncher { get; set; } = UpdateCoordinator.LaunchHelper;
    /// <summary>
    /// Left null on platforms other than Linux.
    /// </summary>
    internal Func<PreparedUpdate, Task>? UpdateAsyncInstaller { get; set; } = OperatingSystem.IsLinux() ? LinuxUpdate.LaunchAsync : null;

    internal MainWindow(SecureStore storage, IVpnEngine vpn, Func<IVpnEngine> probes, Func<bool> admin,
        Func<string?> tunnel, Func<SubscriptionClient> downloads)
    {
        store = storage;
        engine = vpn;
        probeFactory = probes;
        isAdministrator = admin;
        activeTunnel = tunnel;
        subscriptionFactory = downloads;
        string? profileError = null;
        // On a ProfileException, `saved` stays empty and the message is shown in Notice in place
        // of the usual hint.
        try { saved = store.Load(); } catch (ProfileException exception) { profileError = exception.Message; }
        // The language comes from the loaded profile, so this must follow Load and come before the
        // first L10n.Text call below.
        L10n.Configure(saved.Language);
        InitializeComponent();
        InitializeBranding();
        InitializeLocalization();
        Notice.PropertyChanged += (_, change) => { if (change.Property == TextBlock.TextProperty) AlignHomeNotice(); };
        // Post runs the update on the UI thread whatever thread raised the event. `closing` is
        // checked when the update runs, not when it is posted, so updates queued before shutdown
        // are dropped.
        engine.Changed += update => Dispatcher.UIThread.Post(() => { if (!closing) UpdateConnection(update); });
        // Ticks every second at Background priority. The handler is async and awaits the traffic
        // read after the update checks.
        timer = new(TimeSpan.FromSeconds(1), DispatcherPriority.Background, async (_, _) =>
        {
            ElapsedText.Text = FormatElapsed(connectedTime.Elapsed);
            CheckScheduledApplicationUpdate();
            TryPresentUpdateOffer();
            await ReadTrafficTick();
        });
        timer.Start();
        // A profile load error takes priority over the hint. The hint itself depends on whether
        // any servers are saved.
        Notice.Text = profileError ?? (saved.Servers.Count > 0
            ? L10n.Text("Выберите страну и подключитесь.")
            : L10n.Text("Добавьте подписку, чтобы увидеть доступные страны."));
        BypassLan.IsChecked = saved.BypassLan;
        ReducedMotion.IsChecked = saved.ReducedMotion;
        Classes.Set("reduced-motion", saved.ReducedMotion);
        AdminButton.IsVisible = !isAdministrator();
        AdminButton.Content = OperatingSystem.IsLinux() ? "Настроить доступ к TUN" : L10n.Text("Настроить сетевую службу");
        SizeChanged += (_, _) => UpdateCompactHome();
        UpdateCompactHome();
        InitializeFeatures();
        InitializeApplicationUpdates();
        InitializeRouting();
        InitializeImports();
        InitializeConvenience();
        InitializeAccessibility();
        InitializeSubscriptionUpdates();
        InitializeAppearance();
        InitializeLifecycle();
        UpdateAutomaticReportsUi();
        RefreshUi();
        // Cleared only after every setup step and RefreshUi, so selection and search events raised
        // during setup have no effect.
        loading = false;
        Closing += OnClosing;
    }

    /// <summary>
    /// The first profile whose Id matches SelectedId. It is null when the list is empty or no Id
    /// matches.
    /// </summary>
    private ServerProfile? Selected => saved.Servers.FirstOrDefault(p => p.Id == saved.SelectedId);

    private void SetPage(string page)
    {
        // The header spans only one column on the connection page and two on every other page.
        Grid.SetColumnSpan(PageHeader, page == "connection" ? 1 : 2);
        PageSubtitle.IsVisible = page != "connection";
        ToolsPage.IsVisible = page == "tools"; ToolsNav.Classes.Set("active", page == "tools");
        RoutingPage.IsVisible = page == "routing"; RoutingNav.Classes.Set("active", page == "routing");
        DiagnosticsPage.IsVisible = page == "diagnostics";
        ConnectionPage.IsVisible = page == "connection"; SubscriptionPage.IsVisible = page == "subscription"; SettingsPage.IsVisible = page == "settings";
        ConnectionNav.Classes.Set("active", page == "connection");
        SubscriptionNav.Classes.Set("active", page == "subscription"); SettingsNav.Classes.Set("active", page == "settings");
        AlignHomeNotice();
        // A page name that matches no case falls back to the connection titles.
        PageTitle.Text = page switch { "tools" => L10n.Text("Инструменты"), "routing" => L10n.Text("Маршруты"), "diagnostics" => L10n.Text("Поддержка"), "subscription" => L10n.Text("Провайдеры"), "settings" => L10n.Text("Настройки"), _ => L10n.Text("Подключение") };
        PageSubtitle.Text = page switch { "tools" => L10n.Text("Статистика и проверка соединения"), "routing" => L10n.Text("Ваши приложения, сайты и профили DNS"), "diagnostics" => L10n.Text("Помощь, диагностика и технические отчёты"), "subscription" => L10n.Text("Серверы вашего провайдера"), "settings" => L10n.Text("Соединение и поведение приложения"), _ => L10n.Text("Выберите страну и режим соединения") };
    }
    private void ShowConnection(object? s, Avalonia.Interactivity.RoutedEventArgs e) => SetPage("connection");
    private void ShowSubscription(object? s, Avalonia.Interactivity.RoutedEventArgs e) => SetPage("subscription");
    private void ShowTools(object? s, Avalonia.Interactivity.RoutedEventArgs e) => SetPage("tools");
    private void ShowRouting(object? s, Avalonia.Interactivity.RoutedEventArgs e) => SetPage("routing");
    private void ShowSettings(object? s, Avalonia.Interactivity.RoutedEventArgs e) => SetPage("settings");
    /// <summary>
    /// A password character of '\0' shows the link as plain text. The null check skips the handler
    /// when the input field has not been assigned yet.
    /// </summary>
    private void RevealChanged(object? s, Avalonia.Interactivity.RoutedEventArgs e) { if (SubscriptionInput != null) SubscriptionInput.PasswordChar = RevealLink.IsChecked == true ? '\0' : '●'; }

    private void SearchChanged(object? s, TextChangedEventArgs e) { if (!loading) FilterServers(); }
    /// <summary>
    /// Builds the visible list from `saved.Servers` in steps: filter by favourites and search text,
    /// sort, then copy each profile with display fields. An empty query matches everything, because
    /// Contains("") is true. The country code must match the query exactly, while the name and
    /// description fields match any part, ignoring case. Favourites come first, then lowest
    /// latency; profiles with no measurement or a null value sort as int.MaxValue. For example, a
    /// favourite with no measurement, B at 40 ms and C at 120 ms come out in that order.
    /// MeasuredLatency is null when a profile was never measured and -1 when it was measured but
    /// has no milliseconds.
    /// </summary>
    private void FilterServers()
    {
        EnsureMeasurementScope();
        var query = ServerSearch.Text?.Trim() ?? "";
        var filtered = saved.Servers
            .Where(p => FavoritesOnly.IsChecked != true || saved.FavoriteIds.Contains(p.Id))
            .Where(p => p.DisplayName.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                        p.Name.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                        p.CountryCode.Equals(query, StringComparison.OrdinalIgnoreCase) ||
                        p.Description.Contains(query, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(p => saved.FavoriteIds.Contains(p.Id))
            .ThenBy(p => measurements.TryGetValue(p.Id, out var measurement) ? measurement.Milliseconds ?? int.MaxValue : int.MaxValue)
            .Select(p => p with { IsFavorite = saved.FavoriteIds.Contains(p.Id), MeasuredLatency = measurements.TryGetValue(p.Id, out var measurement) ? measurement.Milliseconds ?? -1 : null })
            .ToList();
        // While this flag is set, ServerSelected ignores the selection changes caused by swapping
        // ItemsSource. The finally block clears the flag even if the assignment throws.
        filtering = true;
        // The items are `with` copies, so the selected item is found by Id, not by reference.
        try { ServersList.ItemsSource = filtered; ServersList.SelectedItem = filtered.FirstOrDefault(p => p.Id == saved.SelectedId); }
        finally { filtering = false; }
        UpdateFavorite();
        EmptyServers.IsVisible = saved.Servers.Count == 0;
        // This hint means the search or favourites filter hid every server, as opposed to the
        // empty-subscription panel above it.
        ServerHint.IsVisible = filtered.Count == 0 && saved.Servers.Count > 0;
        ServerHint.Text = filtered.Count == 0 && saved.Servers.Count > 0
            ? L10n.Text("Ничего не найдено")
            : engine.State == ConnectionState.Connected
                ? L10n.Text("Нажмите на страну, чтобы сменить маршрут")
                : L10n.Text("Доступные локации вашей подписки");
        // While connected, show the countries actually being traversed; while
        // connecting or disconnected, show what the user has selected.
        ConnectionDescription.SourceText = (engine.State == ConnectionState.Connected ? activeProfile : Selected)?.DisplayName
            ?? L10n.Text("Добавьте подписку для подключения");
        UpdateConnectionFlag();
    }

    /// <summary>
    /// A click by the user turns off automatic selection. Picking the current server again only
    /// saves that change. While connected, the pick goes through SwitchAsync, which is kept in
    /// activeOperation. Otherwise only the selection is stored and the latency label is reset.
    /// </summary>
    private async void ServerSelected(object? s, SelectionChangedEventArgs e)
    {
        if (loading || filtering || busy || ServersList.SelectedItem is not ServerProfile profile) return;
        saved = saved with { AutomaticSelection = false };
        AutoSelectionSummary.Text = "";
        AutoSelectButton.Classes.Set("selected", false);
        if (profile.Id == saved.SelectedId) { TrySave(); SetBusy(busy); return; }
        if (engine.State == ConnectionState.Connected)
        {
            activeOperation = SwitchAsync(profile, saved.Mode); await activeOperation;
        }
        else
        {
            saved = saved with { SelectedId = profile.Id }; LatencyText.Text = L10n.Text("— мс"); TrySave(); ConnectionDescription.SourceText = profile.DisplayName; UpdateConnectionFlag(); UpdateFavorite(); SetBusy(busy);
        }
    }

    private void ModeUi(ConnectionMode mode)
    {
        TunModeButton.Classes.Set("selected", mode == ConnectionMode.Tun);
        ProxyModeButton.Classes.Set("selected", mode == ConnectionMode.Proxy);
        ModeHint.Text = mode == ConnectionMode.Tun
            ? L10n.Text("TUN — соединение через провайдера для всех приложений и игр. Windows может запросить разрешение.")
            : L10n.Text("Прокси — подключение приложений, использующих настройки прокси Windows. Некоторые программы обходят его.");
        if (OperatingSystem.IsLinux())
            ModeHint.Text = mode == ConnectionMode.Tun
                ? "TUN — соединение для всех приложений. Нужен доступ CAP_NET_ADMIN."
                : "Прокси — для приложений, использующих системный прокси GNOME. Для остальных используйте TUN.";
        ModeBadge.Text = mode == ConnectionMode.Tun ? "TUN" : L10n.Text("ПРОКСИ");
    }

    private async void ChooseMode(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (loading || busy || closing) return;
        // Any sender other than the proxy button counts as TUN.
        var mode = sender == ProxyModeButton ? ConnectionMode.Proxy : ConnectionMode.Tun;
        if (mode == saved.Mode) return;
        if (engine.State == ConnectionState.Connected && activeProfile is { } current)
        {
            // With reselect false, SwitchAsync reconnects the current profile in the new mode. The
            // selection passed here only decides which SelectedId is saved.
            activeOperation = SwitchAsync(Selected ?? current, mode, reselect: false); await activeOperation;
        }
        else
        {
            // When disconnected, the mode is saved right away. While connected, SwitchAsync saves
            // it only after the switch succeeds.
            saved = saved with { Mode = mode }; TrySave(); ModeUi(mode);
        }
    }

    // Ensures capture can start and, if it needs the TUN driver while the
    // elevation service is absent, shows the wizard offer. Proxy connections
    // need no privileged service.
    private bool ModeAllowed(ConnectionMode mode)
    {
        if (mode == ConnectionMode.Proxy)
        {
            // Proxy mode is refused while the kill switch holds traffic or is reconnecting.
            if (guardState is GuardState.EngineActive or GuardState.Reconnecting)
            {
                ShowMessage(L10n.Text("Kill Switch включён"), L10n.Text("Для режима прокси сначала отключите постоянную защиту в настройках."));
                return false;
            }
            return true;
        }
        string? foreign = activeTunnel();
        // The app's own adapter counts as foreign unless this app is connected in TUN mode.
        // Without this exception, switching while on TUN would block itself.
        bool ownTunnelActive = engine.State == ConnectionState.Connected && activeMode == ConnectionMode.Tun && foreign == ProductIdentity.TunnelName;
        if (foreign != null && !ownTunnelActive)
        {
            Notice.Text = L10n.Format("Уже активен VPN-адаптер «{0}». Для TUN сначала отключите другой VPN.", foreign);
            ShowMessage(L10n.Text("Другой VPN уже подключён"), L10n.Format("Обнаружен адаптер «{0}». Два VPN в режиме TUN могут мешать друг другу. Отключите другой VPN перед подключением Dalneto или выберите режим прокси.", foreign));
            return false;
        }
        if (!isAdministrator())
        {
            Notice.Text = OperatingSystem.IsLinux() ? "Настройте доступ к TUN." : L10n.Text("Настроить сетевую службу");
            ShowElevationPrompt();
            return false;
        }
        return true;
    }

    /// <summary>
    /// Requires a live connection; with no activeProfile it only resets the list and mode buttons.
    /// A new server is first tried on a separate probe engine with a 3-second limit, so a bad
    /// target fails while the old connection is still up. Only after that is the old connection
    /// stopped and the target connected.
    /// </summary>
    private async Task SwitchAsync(ServerProfile target, ConnectionMode mode, bool reselect = true, bool resolveTarget = true)
    {
        var previous = activeProfile;
        if (previous == null || !ModeAllowed(mode)) { FilterServers(); ModeUi(saved.Mode); return; }
        var previousMode = activeMode;
        var selection = target;
        var stopped = false;
        switching = true; actionCancellation = new(); SetBusy(true); ModeUi(mode); Notice.Text = L10n.Text("Проверяем новый маршрут…");
        try
        {
            // reselect false keeps the previous profile, so only the mode changes. resolveTarget
            // false uses the given profile without resolving it.
            target = reselect ? (resolveTarget ? await ResolveAsync(target, actionCancellation.Token) : target) : previous;
            // The same profile in a new mode skips the probe.
            if (previous.Id != target.Id)
            {
                await using var probe = CreateProbe();
                using var deadline = CancellationTokenSource.CreateLinkedTokenSource(actionCancellation.Token);
                deadline.CancelAfter(TimeSpan.FromSeconds(3));
                // A probe that times out or rejects the profile ends the switch here, before the
                // disconnect, as the user's own cancel does: the working connection stays up.
                await probe.ConnectAsync(target, false, false, deadline.Token, systemProxy: false);
            }
            // Catches a cancel made after the probe and before the disconnect, so the running
            // connection is not torn down needlessly.
            actionCancellation.Token.ThrowIfCancellationRequested();
            Notice.Text = L10n.Text("Переключаем соединение…");
            await engine.DisconnectAsync();
            // From here on the old connection is gone. The catch block uses this flag to decide
            // whether recovery is needed.
            stopped = true;
            activeProfile = target;
            activeMode = mode;
            await ConnectConfiguredAsync(target, mode == ConnectionMode.Tun, saved.BypassLan, actionCancellation.Token, mode == ConnectionMode.Proxy);
            // Saves the user's pick, not the resolved target, so the selection in the list stays
            // what the user chose.
            saved = saved with { SelectedId = selection.Id, Mode = mode };
            TrySave();
            Notice.Text = L10n.Format("Подключено: {0}.", target.DisplayName);
        }
        catch
        {
            activeProfile = previous;
            activeMode = previousMode;
            // Recovery is skipped when the window is closing, the session is suspended or the user
            // no longer wants a connection.
            if (stopped && !closing && !suspended && wantsConnection)
            {
                // Recover the prior connection within 30 seconds.
                using var recovery = new CancellationTokenSource(TimeSpan.FromSeconds(30));
                try
                {
                    // The recovery source is kept in the shared field only while recovery runs;
                    // the finally block clears it.
                    recoveryCancellation = recovery;
                    Notice.Text = L10n.Text("Восстанавливаем предыдущее соединение…");
                    await ConnectConfiguredAsync(previous, previousMode == ConnectionMode.Tun, saved.BypassLan, recovery.Token, previousMode == ConnectionMode.Proxy);
                    Notice.Text = L10n.Text("Новый маршрут не подключился. Предыдущее соединение восстановлено.");
                    return;
                }
                catch
                {
                    Notice.Text = L10n.Text("Не удалось подключить новый или прежний маршрут. Соединение остановлено.");
                    return;
                }
            }
            if (!closing) { Notice.Text = L10n.Text("Переключение отменено или новый сервер не ответил. Текущее соединение сохранено."); }
        }
        finally
        {
            recoveryCancellation = null;
            // Redraws the list and mode buttons from `saved.Mode`, so a failed switch shows the
            // mode that is still in use.
            actionCancellation.Dispose(); actionCancellation = null; switching = false; SetBusy(false); FilterServers(); ModeUi(saved.Mode);
            var conclusion = Notice.Text;
            // Sets the outcome message again after work already queued on the dispatcher, such as
            // connection updates raised during the switch, which could otherwise overwrite it.
            Dispatcher.UIThread.Post(() => { if (!closing) Notice.Text = conclusion; });
        }
    }

    /// <summary>
    /// Redraws the server list, mode, counters, subscription summary and headline from the current
    /// state. In the summary, byte counts are divided by 1,073,741,824 (2^30). For example,
    /// 1,610,612,736 used bytes show as 1.50. The total is added only when a used value exists.
    /// With no subscription URL, the import-keys label is shown in place of the host.
    /// </summary>
    private void RefreshUi()
    {
        FilterServers(); ModeUi(saved.Mode); ServerCount.Text = saved.Servers.Count.ToString();
        SubscriptionSummary.Text = saved.Servers.Count == 0
            ? L10n.Text("Подписка пока не добавлена.")
            : L10n.Format("{0} серверов · ", saved.Servers.Count) + (saved.SubscriptionUrl == null ? L10n.Text("Импорт ключей") : new Uri(saved.SubscriptionUrl).Host)
              + (saved.ExpiresAt is { } expires ? L10n.Format("\nДействует до: {0:dd.MM.yyyy}", expires.ToLocalTime()) : "")
              + (saved.UsedBytes is { } used ? L10n.Format("\nИспользовано: {0:F2} ГБ", used / 1_073_741_824.0)
                  + (saved.TotalBytes is { } total ? L10n.Format(" из {0:F2} ГБ", total / 1_073_741_824.0) : "") : "");
        if (engine.State is ConnectionState.Disconnected or ConnectionState.Error)
        {
            // The power button's accessible name asks to add a subscription when there are no
            // servers.
            AutomationProperties.SetName(PowerButton, saved.Servers.Count == 0 ? L10n.Text("Добавить подписку") : L10n.Text("Подключиться"));
            ConnectionHeadline.Text = L10n.Text("Не подключено");
        }
        ConnectionHeadline.Text = engine.State == ConnectionState.Connected ? L10n.Text("Подключено")
            : engine.State == ConnectionState.Connecting ? L10n.Text("Подключаемся…") : L10n.Text("Не подключено");
        SetBusy(busy);
        UpdateSubscriptionStatus();
    }
}
