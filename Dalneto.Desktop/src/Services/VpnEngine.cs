/*
 * Runs one proxy or VPN connection at a time. It checks the bundled engine binaries against a hash
 * manifest, launches a local xray core with a generated config on stdin, and for full-device mode
 * adds a TUN tunnel run either by a network service or by a sing-box process. ConnectAsync walks
 * these steps under the gate semaphore, waiting for the local listener, the tunnel API and real
 * internet probes, then starts MonitorAsync; any failure tears everything down through
 * StopSessionAsync. All per-connection processes, HTTP clients and cancellation live in one
 * Session referenced by current, which sync guards, while gate serializes connect, disconnect and
 * monitor-driven teardown. Verification, public-address and traffic queries take a snapshot of
 * current and return Unknown or null once that session is gone or replaced.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Security.Cryptography;
using System.Net;
using System.Net.NetworkInformation;
using System.Security.Principal;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Runtime.ExceptionServices;
using Dalneto.Core;

namespace Dalneto.Desktop.Services;

public sealed class VpnEngine : IVpnEngine
{
    /// <summary>
    /// Holds everything owned by one connection attempt. Fields are filled in as ConnectAsync
    /// progresses, so a failed attempt can reach StopSessionAsync with processes or clients still
    /// null despite the null! initializers.
    /// </summary>
    private sealed class Session
    {
        public readonly CancellationTokenSource Stop = new();
        /// <summary>
        /// Completed by an Exited handler or by the network service's exit while Stop is not yet
        /// cancelled. Continuations run asynchronously so the process event thread does not run the
        /// monitor's teardown inline.
        /// </summary>
        public readonly TaskCompletionSource<DiagnosticCode> CoreExited =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>
        /// A fresh value for every Session, returned in each TrafficSnapshot so snapshots from
        /// different connections can be told apart.
        /// </summary>
        public readonly Guid Identity = Guid.NewGuid();
        public ProcessGuard Job = null!;
        public Process Xray = null!, Tunnel = null!;
        public NetworkServiceClient? Service;
        public IDisposable? SystemProxy;
        public int? HttpPort;
        /// <summary>
        /// Statistics talks to the xray stats API, Proxy goes through the local SOCKS inbound, Api
        /// reaches the tunnel component, and Routed uses plain system routing, which in full-tunnel
        /// mode passes through the TUN.
        /// </summary>
        public HttpClient Statistics = null!, Proxy = null!, Api = null!, Routed = null!;
        /// <summary>
        /// In full-tunnel mode Routed is set and health probes test the whole-device route;
        /// otherwise Routed stays null and probes go through the SOCKS proxy.
        /// </summary>
        public HttpClient Health => Routed ?? Proxy;
        public Task Monitor = null!;
        /// <summary>
        /// Inbound tags whose traffic counters ReadTrafficAsync sums, filled by
        /// ConfigureStatistics.
        /// </summary>
        public string[] StatTags = [];
    }

    /// <summary>
    /// Set by the public constructor only for the default engine folder on Windows; when null,
    /// managed network mode is never detected and no tunnel is detached on stop.
    /// </summary>
    private IGuardController? networkGuard;

    /// <summary>
    /// Validation runs before the field is replaced, so an invalid policy leaves the previous one
    /// in place. ConnectAsync copies the field once per attempt, so a new policy takes effect on
    /// the next connect, while health probes read it live.
    /// </summary>
    public void Configure(NetworkPolicy value) => policy = value.Validate();

    // Probe URLs come from the user-defined policy; until one is set, keep the default probes.
    private Task<int> MeasureInternetAsync(HttpClient client, CancellationToken ct) =>
        policy.HealthCheckUrls.Count > 0 && checkInternet == CheckInternetAsync
            ? ConnectivityCheck.MeasureAsync(client, ct, policy.HealthCheckUrls.Select(u => new Uri(u)))
            : checkInternet(client, ct);

    /// <summary>
    /// Null while disconnected and in every mode except system proxy, because only that mode
    /// allocates an HTTP inbound.
    /// </summary>
    internal int? HttpProxyPort => current?.HttpPort;

    private readonly string root;
    private readonly Func<HttpClient, CancellationToken, Task<int>> checkInternet;
    private readonly TimeSpan monitorInterval;
    private readonly Func<int, bool, IDisposable> proxyLease;
    private NetworkPolicy policy = new();
    /// <summary>
    /// Held across awaits for an entire connect, disconnect or monitor teardown, so these never
    /// interleave.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    /// <summary>
    /// Short lock around reads and writes of current, used by callers that must not wait on gate,
    /// such as CancelCurrent and the read-only queries.
    /// </summary>
    private readonly object sync = new();
    private Session? current;
    /// <summary>
    /// Volatile because State is read from other threads without a lock while Set writes it.
    /// </summary>
    private volatile ConnectionState state;
    /// <summary>
    /// Nonzero once disposal has begun; Interlocked.Exchange in DisposeAsync ensures the disconnect
    /// runs only once.
    /// </summary>
    private int disposed;
    public ConnectionState State { get => state; }
    public event Action<ConnectionUpdate>? Changed;
    public int LatencyMs { get; private set; }
    public static bool IsAdministrator
    {
        get
        {
            // Off Windows this is true only on Linux when LinuxPlatform.CanUseTun allows it; any
            // other OS returns false.
            if (!OperatingSystem.IsWindows()) return OperatingSystem.IsLinux() && LinuxPlatform.CanUseTun;
            using var identity = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }
    }
    /// <summary>
    /// Full-tunnel mode without admin rights is allowed only when the network service is reachable.
    /// </summary>
    public static bool CanUseTun => NetworkServiceClient.Available;

    /// <summary>
    /// Returns the name of the first interface that is up and looks like a tunnel adapter, or null
    /// when there is none.
    /// </summary>
    public static string? FindActiveTunnel() =>
        NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up)
            .FirstOrDefault(n => IsTunnelAdapter(n.Name, n.Description))?.Name;

    public static bool IsTunnelAdapter(string name, string description)
    {
        // Matching is by substring on the lowercased name and description together, so for example
        // name "wg0" with description "WireGuard Tunnel" matches. The product's own tunnel name
        // matches only as an exact, case-insensitive name.
        var text = (name + " " + description).ToLowerInvariant();
        return text.Contains("sing-tun") || text.Contains("wintun") ||
            text.Contains("wireguard") || text.Contains("tap-windows") ||
            text.Contains("happ-tun") || text.Contains("singbox_tun") ||
            name.Equals(ProductIdentity.TunnelName, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The internal constructor runs first and sets networkGuard from its argument, which is null
    /// here; this body then replaces it, so only the public constructor with no engine root on
    /// Windows gets a ServiceGuardController.
    /// </summary>
    public VpnEngine(string? engineRoot = null) : this(engineRoot, CheckInternetAsync, TimeSpan.FromSeconds(15)) =>
        networkGuard = engineRoot == null && OperatingSystem.IsWindows() ? new ServiceGuardController() : null;
    internal VpnEngine(string? engineRoot, Func<HttpClient, CancellationToken, Task<int>> probe, TimeSpan interval,
        Func<int, bool, IDisposable>? lease = null, IGuardController? guardController = null)
    {
        // An absolute root is needed because VerifyEnginesAsync compares resolved manifest paths
        // against it as a prefix.
        root = Path.GetFullPath(engineRoot ?? Path.Combine(AppContext.BaseDirectory, "engines"));
        checkInternet = probe;
        monitorInterval = interval;
        // When no lease factory is injected, Linux uses LinuxProxyLease and every other OS uses
        // SystemProxyLease; the arguments are the HTTP port and whether LAN is bypassed.
        proxyLease = lease ?? (OperatingSystem.IsLinux()
            ? LinuxProxyLease.Acquire : SystemProxyLease.Acquire);
        networkGuard = guardController;
    }
    /// <summary>
    /// Ids of the xray and sing-box processes of the current session; a process not yet started is
    /// left out, and in service mode there is no tunnel process.
    /// </summary>
    internal int[] OwnedProcessIds
    {
        get
        {
            lock (sync)
                return new[] { current?.Xray, current?.Tunnel }.Where(p => p != null).Select(p => p!.Id).ToArray();
        }
    }

    /// <summary>
    /// State is written before the event fires, so handlers that read State see the new value.
    /// Handlers run synchronously on the caller's thread.
    /// </summary>
    private void Set(ConnectionState value, string message)
    {
        state = value;
        Changed?.Invoke(new(value, message));
    }
    public async Task ConnectAsync(ServerProfile profile, bool fullTunnel, bool bypassLan,
        CancellationToken ct = default, bool systemProxy = false)
    {
        // Checked before taking gate, so an invalid mode combination fails without waiting on
        // another operation.
        if (fullTunnel && systemProxy) throw new ArgumentException("Choose a single connection mode.");
        // Held until the attempt either succeeds or is fully torn down, so a concurrent connect or
        // disconnect waits for it.
        await gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Checked after gate is acquired, so a connect queued behind DisposeAsync's disconnect
            // fails instead of starting a new session.
            ObjectDisposedException.ThrowIf(Volatile.Read(ref disposed) != 0, this);
            // Only one session may exist; a second connect must wait for DisconnectAsync.
            if (current != null) throw new ProfileException(L10n.Text("Сначала отключите текущее соединение."));
            if (fullTunnel)
            {
                // Refuses to start while any other tunnel adapter is up. Since current is null at
                // this point, a match cannot be this engine's own live tunnel.
                var active = FindActiveTunnel();
                if (active != null) throw new ProfileException(
                    L10n.Format("Уже активен VPN-адаптер «{0}». Отключите другой VPN перед запуском Dalneto.", active));
            }
            // Full-device mode needs either administrator rights or the network service.
            if (fullTunnel && !IsAdministrator && !CanUseTun)
                throw new ProfileException(L10n.Text("Для VPN всего устройства перезапустите Dalneto с правами администратора."));
            var session = new Session();
            // Published before any work starts, so DisconnectAsync's CancelCurrent can cancel this
            // attempt through session.Stop while gate is still held here.
            lock (sync) current = session;
            // The attempt is cancelled by the caller's token, by session.Stop (disconnect), or
            // after 60 seconds overall. The timeout is not counted as a cancellation in the catch
            // below.
            using var connecting = CancellationTokenSource.CreateLinkedTokenSource(ct, session.Stop.Token);
            connecting.CancelAfter(TimeSpan.FromSeconds(60));
            var cancellation = connecting.Token;
            try
            {
                LatencyMs = 0;
                Set(ConnectionState.Connecting, L10n.Text("Проверяем компоненты…"));
                // The manifest hashes are checked before any engine binary is launched.
                await VerifyEnginesAsync(cancellation).ConfigureAwait(false);
                session.Job = new();
                Set(ConnectionState.Connecting, L10n.Text("Находим выбранный сервер…"));
                // Managed network mode means the guard reports Armed or Attached; hostnames are
                // then resolved with DnsBootstrap.ResolveAsync instead of the system resolver.
                var managedNetworkMode = networkGuard?.ReadState() is GuardState.Armed or GuardState.Attached;
                Func<string, CancellationToken, Task<IPAddress[]>> resolve =
                    static (host, ct) => DnsBootstrap.ResolveAsync(host, ct);
                // Stays null for provider JSON profiles, which carry their own outbound addresses.
                IPAddress? serverAddress = null;
                if (profile.IsXrayJson)
                {
                    // Each external asset named by the JSON must exist in engines/xray, the
                    // directory that StartAsync exposes to xray as its asset location.
                    foreach (var asset in XrayDocument.Assets(profile.XrayJson))
                    {
                        if (!File.Exists(Path.Combine(root, "xray", asset)))
                            throw new ProfileException(L10n.Format("Для конфигурации нужен файл {0} в папке engines/xray.", asset));
                    }
                }
                else
                {
                    // The system resolver path is capped at 10 seconds on top of the overall
                    // 60-second limit.
                    var addresses = managedNetworkMode
                        ? await resolve(profile.Host, cancellation).ConfigureAwait(false)
                        : await Dns.GetHostAddressesAsync(profile.Host, cancellation)
                            .WaitAsync(TimeSpan.FromSeconds(10), cancellation).ConfigureAwait(false);
                    serverAddress = addresses.OrderBy(ip => ip.AddressFamily == AddressFamily.InterNetwork ? 0 : 1)
                        .FirstOrDefault() ?? throw new ProfileException(L10n.Text("Не удалось определить адрес сервера."));
                }
                // The SOCKS inbound xray will listen on; see FreePort for how a number is picked.
                var socksPort = FreePort();
                var proxyUser = TunnelStartRequest.ProxyUser;
                // 24 random bytes give a 48-character hex password for the local SOCKS inbound,
                // shared by the HttpClient and the tunnel component.
                var proxyPassword = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
                // FreePort releases each port as soon as it reads it, so two calls can return the
                // same number; the loop redraws until the HTTP port differs from the SOCKS port.
                // With no system proxy the port stays null and the loop never runs.
                session.HttpPort = systemProxy ? FreePort() : null;
                while (session.HttpPort == socksPort) session.HttpPort = FreePort();
                // A local copy, so the whole attempt uses one policy even if Configure replaces
                // the field meanwhile.
                var policy = this.policy;
                // Provider JSON is rewritten only when the policy overrides provider settings or
                // sets DNS; link profiles pass through unchanged.
                var prepared = profile.IsXrayJson && (policy.OverrideProviderSettings || policy.HasDnsOverride)
                    ? profile with { XrayJson = policy.ApplyProviderSource(XrayDocument.Read(
                        profile.XrayJson)).ToJsonString() }
                    : profile;
                if ((managedNetworkMode || fullTunnel) && prepared.IsXrayJson)
                {
                    // Works on a copy, so XrayJson is replaced on bootstrapProfile without
                    // changing the prepared record other references still hold.
                    var bootstrapProfile = prepared with { };
                    bootstrapProfile.XrayJson = (await DnsBootstrap.PrepareProviderAsync(
                        XrayDocument.Read(prepared.XrayJson), cancellation,
                        managedNetworkMode ? resolve : static async (host, ct) => (await Dns.GetHostAddressesAsync(host, ct)
                                .WaitAsync(TimeSpan.FromSeconds(10), ct).ConfigureAwait(false)))
                        .ConfigureAwait(false)).ToJsonString();
                    prepared = bootstrapProfile;
                }
                // serverAddress is passed as text, or as null for JSON profiles.
                var config = ConfigurationBuilder.Xray(prepared, socksPort, proxyUser, proxyPassword,
                    serverAddress?.ToString(), session.HttpPort);
                // Link profiles get the full policy applied with sniffing off, then sniffing is
                // turned on separately; JSON profiles get sniffing only when the policy overrides
                // provider settings.
                if (!profile.IsXrayJson)
                    policy.ApplyXray(config, enableDomainSniffing: false);
                if (!profile.IsXrayJson || policy.OverrideProviderSettings)
                    policy.EnableDomainSniffing(config);
                // Must run before Serialize because it edits config in place, adding the stats
                // API, policy and counters.
                ConfigureStatistics(session, config, socksPort);
                var settings = ConfigurationBuilder.Serialize(config);
                Set(ConnectionState.Connecting, L10n.Text("Запускаем защищённое соединение…"));
                // The config goes to xray over stdin, so it is never written to disk.
                session.Xray = await StartAsync(session,
                    Path.Combine(root, "xray", LinuxPlatform.Executable("xray")),
                    ["run", "-c", "stdin:", "-format", "json"],
                    settings, cancellation).ConfigureAwait(false);
                // Waits up to 4 seconds for xray to accept TCP on the SOCKS port before any probe
                // uses it.
                await WaitForListenerAsync(session.Xray, socksPort, cancellation).ConfigureAwait(false);
                // Authenticates to the local SOCKS5 inbound with the per-session credentials;
                // redirects are not followed and requests time out after 12 seconds.
                session.Proxy = new HttpClient(new SocketsHttpHandler
                {
                    UseProxy = true,
                    Proxy = new WebProxy($"socks5://127.0.0.1:{socksPort}")
                    {
                        Credentials = new NetworkCredential(proxyUser, proxyPassword)
                    },
                    AllowAutoRedirect = false,
                    ConnectTimeout = TimeSpan.FromSeconds(8)
                })
                { Timeout = TimeSpan.FromSeconds(12) };
                Set(ConnectionState.Connecting, L10n.Text("Проверяем интернет через сервер…"));
                // In managed mode with a full tunnel, this early proxy probe is skipped; the same
                // probe runs after the guard's RefreshTunnel below.
                if (!(managedNetworkMode && fullTunnel))
                    await WaitForInternetAsync(session, session.Proxy, cancellation).ConfigureAwait(false);
                if (fullTunnel)
                {
                    Set(ConnectionState.Connecting, L10n.Text("Запускаем VPN всего устройства…"));
                    // The tunnel component's API gets its own port and bearer token, both separate
                    // from the SOCKS credentials.
                    var apiPort = FreePort();
                    var apiToken = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
                    var tunnelConfig = profile.IsXrayJson
                        ? ConfigurationBuilder.ProviderTunnel(socksPort, proxyUser, proxyPassword,
                            apiPort, apiToken, Path.Combine(root, "xray", LinuxPlatform.Executable("xray")),
                            XrayDocument.HasDns(prepared.XrayJson))
                        : ConfigurationBuilder.Tunnel(socksPort, proxyUser, proxyPassword,
                            [serverAddress!], apiPort, apiToken, bypassLan);
                    policy.ApplyTunnel(tunnelConfig, profile.IsXrayJson);
                    // On Linux, for provider JSON, the first route rule's process_path_regex is
                    // replaced with an exact, escaped match on the xray binary path under the
                    // engine root.
                    if (OperatingSystem.IsLinux() && profile.IsXrayJson)
                        tunnelConfig["route"]!["rules"]![0]!["process_path_regex"] =
                            new JsonArray($"^{Regex.Escape(Path.Combine(root, "xray", "xray"))}$");
                    var tunnelSettings = ConfigurationBuilder.Serialize(tunnelConfig);
                    // With the service available, the tunnel runs inside it and its exit completes
                    // CoreExited through the continuation below; otherwise sing-box is started
                    // directly, and its Exited handler in StartAsync completes CoreExited.
                    if (NetworkServiceClient.Available)
                    {
                        session.Service = await NetworkServiceClient.Start(new(socksPort, proxyPassword,
                            apiPort, apiToken, serverAddress == null ? [] : [serverAddress.ToString()],
                            profile.IsXrayJson, profile.IsXrayJson && XrayDocument.HasDns(prepared.XrayJson), bypassLan, policy),
                            cancellation).ConfigureAwait(false);
                        _ = session.Service.Exited.Task.ContinueWith(_ =>
                            session.CoreExited.TrySetResult(DiagnosticCode.TunnelProcessExited), TaskScheduler.Default);
                    }
                    else
                    {
                        session.Tunnel = await StartAsync(session,
                            Path.Combine(root, "sing-box", LinuxPlatform.Executable("sing-box")),
                            ["run", "-c", "stdin"],
                            tunnelSettings, cancellation).ConfigureAwait(false);
                    }
                    // Talks to the tunnel API directly without any proxy, with a 1-second timeout
                    // per request so WaitForTunnelAsync can keep polling.
                    session.Api = new HttpClient(new SocketsHttpHandler { UseProxy = false })
                    {
                        BaseAddress = new Uri($"http://127.0.0.1:{apiPort}"),
                        Timeout = TimeSpan.FromSeconds(1)
                    };
                    session.Api.DefaultRequestHeaders.Authorization = new("Bearer", apiToken);
                    // Polls until the API answers and the adapter reports ready, for up to 12
                    // seconds.
                    await WaitForTunnelAsync(session, cancellation).ConfigureAwait(false);
                    if (managedNetworkMode)
                    {
                        // networkGuard is non-null here because managedNetworkMode can only be
                        // true when ReadState was called on it.
                        networkGuard!.RefreshTunnel();
                        await WaitForInternetAsync(session, session.Proxy, cancellation).ConfigureAwait(false);
                    }
                    // No proxy is set, so these requests follow the system route; a successful
                    // probe shows that traffic actually passes through the TUN.
                    session.Routed = new HttpClient(new SocketsHttpHandler
                    {
                        UseProxy = false,
                        AllowAutoRedirect = false,
                        ConnectTimeout = TimeSpan.FromSeconds(8)
                    })
                    { Timeout = TimeSpan.FromSeconds(12) };
                    await WaitForInternetAsync(session, session.Routed, cancellation).ConfigureAwait(false);
                }
                // The lease runs on the thread pool. LAN bypass is requested only for link
                // profiles.
                if (systemProxy)
                    session.SystemProxy = await Task.Run(() => proxyLease(session.HttpPort!.Value,
                        bypassLan && !profile.IsXrayJson)).ConfigureAwait(false);
                // A cancellation or an engine exit that happened during the last awaits is caught
                // here, before Connected is announced.
                cancellation.ThrowIfCancellationRequested();
                if (session.CoreExited.Task.IsCompleted)
                    throw new ProfileException(L10n.Text("Сетевой компонент неожиданно остановился."));
                Set(ConnectionState.Connected, L10n.Text("Подключено"));
                // The monitor task is stored rather than awaited, so ConnectAsync returns while
                // monitoring continues.
                session.Monitor = MonitorAsync(session);
            }
            catch (Exception failure)
            {
                // Only the caller's token or a disconnect counts as a cancellation. If only the
                // 60-second CancelAfter fired, canceled is false and the
                // OperationCanceledException is reported as a timeout.
                var canceled = ct.IsCancellationRequested || session.Stop.IsCancellationRequested;
                DiagnosticJournal.Current.Record(canceled ? DiagnosticCode.ConnectionCancelled
                    : DiagnosticCode.ConnectionFailed, failure);
                // A teardown failure is recorded; the caller still gets the connect failure below.
                try { await StopSessionAsync(session).ConfigureAwait(false); }
                catch (Exception teardown) { DiagnosticJournal.Current.Record(DiagnosticCode.ConnectionFailed, teardown); }
                // Message choice: a real cancellation, then a timeout (including the 60-second
                // limit), then a ProfileException's own message, and otherwise a generic failure.
                // The original exception reaches only the diagnostic journal; the caller always
                // gets a ProfileException.
                var message = failure is OperationCanceledException && canceled ? L10n.Text("Подключение отменено.")
                    : failure is OperationCanceledException or TimeoutException ? L10n.Text("Истекло время ожидания подключения. Попробуйте другой сервер.")
                    : failure is ProfileException ? failure.Message
                    : L10n.Text("Подключиться не удалось. Проверьте сеть и попробуйте другой сервер.");
                // A cancelled attempt ends as Disconnected rather than Error.
                Set(canceled ? ConnectionState.Disconnected : ConnectionState.Error, message);
                throw new ProfileException(message);
            }
            finally { connecting.Dispose(); }
        }
        finally { gate.Release(); }
    }
    /// <summary>
    /// Cancelling under sync keeps current from being swapped mid-call; an already disposed Stop
    /// source is ignored.
    /// </summary>
    private void CancelCurrent()
    {
        lock (sync)
            try { current?.Stop.Cancel(); }
            catch (ObjectDisposedException) { }
    }
    public async Task DisconnectAsync()
    {
        // Cancels before waiting on gate, so an in-progress ConnectAsync that holds gate aborts
        // and releases it instead of running up to its 60-second limit.
        CancelCurrent();
        await gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // With no session, the method still reports Disconnected, so repeated calls are
            // harmless.
            if (current is { } session)
            {
                Set(ConnectionState.Disconnecting, L10n.Text("Отключаем VPN…"));
                try { await StopSessionAsync(session).ConfigureAwait(false); }
                // A teardown step that failed after the session was cleared still ends as
                // Disconnected; the failure reaches the caller.
                catch { Set(ConnectionState.Disconnected, L10n.Text("Соединение отключено")); throw; }
            }
            Set(ConnectionState.Disconnected, L10n.Text("Соединение отключено"));
        }
        finally { gate.Release(); }
    }
    /// <summary>
    /// Loops every monitorInterval, 15 seconds by default, probing health and watching CoreExited.
    /// Either an engine exit or three failed probes in a row throws, which lands in the outer catch
    /// for teardown; cancelling Stop ends the loop quietly.
    /// </summary>
    private async Task MonitorAsync(Session session)
    {
        var ct = session.Stop.Token;
        var failures = 0;
        try
        {
            while (!ct.IsCancellationRequested)
            {
                // Racing the delay against CoreExited lets an engine exit stop the wait at once
                // instead of after the interval.
                var delay = Task.Delay(monitorInterval, ct);
                var completed = await Task.WhenAny(session.CoreExited.Task, delay).ConfigureAwait(false);
                ct.ThrowIfCancellationRequested();
                // Awaiting the completed task surfaces its result, then IOException routes control
                // into the teardown catch.
                if (ReferenceEquals(completed, session.CoreExited.Task))
                {
                    await session.CoreExited.Task.ConfigureAwait(false);
                    throw new IOException();
                }
                try
                {
                    // A success resets the failure streak and records a recovery only if an
                    // earlier probe had failed.
                    LatencyMs = await MeasureInternetAsync(session.Health, ct).ConfigureAwait(false);
                    if (failures > 0)
                        DiagnosticJournal.Current.Record(DiagnosticCode.NetworkCheckRecovered);
                    failures = 0;
                }
                catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or ProfileException)
                {
                    // A TaskCanceledException caused by Stop is rethrown as a cancellation, so
                    // only real probe timeouts count toward the streak.
                    ct.ThrowIfCancellationRequested();
                    DiagnosticJournal.Current.Record(DiagnosticCode.NetworkCheckFailed, ex, null,
                        DiagnosticComponent.Connectivity);
                    // One dropped probe can be a busy server or a switched Wi-Fi network;
                    // three failed cycles in a row mean the tunnel does not forward.
                    if (++failures >= 3)
                    {
                        // With a 15-second interval, a dead tunnel is noticed after about 45
                        // seconds plus probe time.
                        DiagnosticJournal.Current.Record(DiagnosticCode.NetworkCheckStopped);
                        throw new IOException();
                    }
                }
            }
        }
        catch (OperationCanceledException) { }
        catch
        {
            // Any other exception, including unfiltered probe errors, leads here and takes gate so
            // teardown cannot overlap a connect or disconnect.
            await gate.WaitAsync().ConfigureAwait(false);
            try
            {
                // Skips teardown if a disconnect has already stopped this session or a different
                // session is now current.
                if (ct.IsCancellationRequested || !ReferenceEquals(current, session)) return;
                try { await StopSessionAsync(session).ConfigureAwait(false); }
                catch (Exception teardown) { DiagnosticJournal.Current.Record(DiagnosticCode.ConnectionFailed, teardown); }
                Set(ConnectionState.Error, L10n.Text("Связь потеряна. VPN остановлен. Состояние Kill Switch показано в настройках."));
            }
            finally { gate.Release(); }
        }
    }
    /// <summary>
    /// Tries a loopback TCP connect every ~120 ms (100 ms attempt plus 20 ms pause) for up to 4
    /// seconds, and fails right away if the core process exits first.
    /// </summary>
    private static async Task WaitForListenerAsync(Process core, int port, CancellationToken ct)
    {
        var deadline = Stopwatch.StartNew();
        while (deadline.Elapsed < TimeSpan.FromSeconds(4))
        {
            ct.ThrowIfCancellationRequested();
            if (core.HasExited) throw new ProfileException(L10n.Text("Сетевое ядро отклонило конфигурацию."));
            using var client = new TcpClient();
            try
            {
                // Each connect attempt is capped at 100 ms; a refused or timed-out connect is
                // retried.
                await client.ConnectAsync(IPAddress.Loopback, port, ct).AsTask()
                    .WaitAsync(TimeSpan.FromMilliseconds(100), ct).ConfigureAwait(false);
                return;
            }
            catch (Exception ex) when (ex is SocketException or TimeoutException) { }
            await Task.Delay(20, ct).ConfigureAwait(false);
        }
        throw new ProfileException(L10n.Text("Локальное соединение не запустилось вовремя."));
    }
    /// <summary>
    /// Makes up to three probes with 400 ms pauses. For example, two failures then a success
    /// returns with LatencyMs set, and the third failure throws. A successful probe breaks out
    /// before the pause.
    /// </summary>
    private async Task WaitForInternetAsync(Session session, HttpClient client, CancellationToken ct)
    {
        for (var attempt = 0; attempt < 3; attempt++)
        {
            ct.ThrowIfCancellationRequested();
            // An exited xray is reported as a rejected config rather than waiting for probes to
            // fail.
            if (session.Xray.HasExited) throw new ProfileException(L10n.Text("Сетевое ядро отклонило конфигурацию сервера."));
            try { LatencyMs = await MeasureInternetAsync(client, ct).ConfigureAwait(false); break; }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or ProfileException)
            {
                ct.ThrowIfCancellationRequested();
                if (attempt == 2) throw new ProfileException(L10n.Text("Сервер недоступен или отклонил ключ. Выберите другой сервер."));
            }
            await Task.Delay(400, ct).ConfigureAwait(false);
        }
    }
    private static async Task WaitForTunnelAsync(Session session, CancellationToken ct)
    {
        var deadline = Stopwatch.StartNew();
        while (deadline.Elapsed < TimeSpan.FromSeconds(12))
        {
            ct.ThrowIfCancellationRequested();
            // Only applies when sing-box runs as a child process; in service mode Tunnel is null.
            if (session.Tunnel?.HasExited == true)
                throw new ProfileException(L10n.Text("Не удалось запустить TUN. Проверьте права администратора и другие VPN."));
            // Connection errors and per-request timeouts of the 1-second Api client are retried
            // every 150 ms for up to 12 seconds; a 401 or 403, or a ProfileException from the
            // readiness check, ends the wait at once.
            try
            {
                using var response = await session.Api.GetAsync("/version", ct).ConfigureAwait(false);
                // Readiness comes from the service's Ready reply when the service is used;
                // otherwise from WindowsTunnelAddress.EnsureReady on Windows, or elsewhere from
                // any tunnel-like adapter being up.
                var ready = session.Service is null
                    ? (OperatingSystem.IsWindows() ? WindowsTunnelAddress.EnsureReady()
                        : FindActiveTunnel() != null)
                    : (await session.Service.Send(new(ServiceRequest.Ready), ct).ConfigureAwait(false)).Ready;
                if (response.IsSuccessStatusCode && ready) return;
                if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
                    throw new ProfileException(L10n.Text("Ошибка авторизации локального компонента VPN."));
            }
            catch (HttpRequestException) { }
            catch (TaskCanceledException) when (!ct.IsCancellationRequested) { }
            await Task.Delay(150, ct).ConfigureAwait(false);
        }
        throw new ProfileException(L10n.Text("TUN не запустился вовремя."));
    }
    public static Task<int> CheckInternetAsync(HttpClient client, CancellationToken ct)
        => ConnectivityCheck.MeasureAsync(client, ct);
    /// <summary>
    /// Launches an engine, ties it to the session's ProcessGuard, wires its exit into CoreExited,
    /// and feeds the config through stdin. If a later step fails, the process tree is killed and
    /// disposed before the exception propagates.
    /// </summary>
    private static async Task<Process> StartAsync(Session session, string binary, string[] args, string config, CancellationToken ct)
    {
        var startInfo = new ProcessStartInfo(binary)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            WorkingDirectory = Path.GetDirectoryName(binary)!
        };
        // Xray looks for external assets in its own directory, the same engines/xray folder
        // checked for provider JSON assets. On Linux the launch goes through
        // welvifen-engine-guard, two levels up from the binary. It receives this process's ID and
        // the real binary ahead of the engine's own arguments.
        startInfo.Environment["XRAY_LOCATION_ASSET"] = Path.GetDirectoryName(binary)!;
        if (OperatingSystem.IsLinux())
        {
            startInfo.FileName = Path.Combine(
                Path.GetDirectoryName(Path.GetDirectoryName(binary)!)!, "welvifen-engine-guard");
            startInfo.ArgumentList.Add(Environment.ProcessId.ToString());
            startInfo.ArgumentList.Add(binary);
        }
        foreach (var arg in args) startInfo.ArgumentList.Add(arg);
        var process = Process.Start(startInfo) ?? throw new ProfileException(L10n.Text("Не удалось запустить сетевое ядро."));
        try
        {
            // Registration with the guard happens before anything else can fail, so the catch
            // below and the later teardown both cover this process.
            session.Job.Add(process);
            process.Exited += (_, _) =>
            {
                // After Stop is cancelled, exits are expected teardown and are neither recorded
                // nor reported. The exit code may be unreadable, so it is recorded as null then.
                if (!session.Stop.IsCancellationRequested)
                {
                    int? exit = null;
                    try { exit = process.ExitCode; }
                    catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception) { }
                    DiagnosticJournal.Current.Record(DiagnosticCode.ComponentExited, null, null,
                        Path.GetFileName(binary).StartsWith("xray", StringComparison.OrdinalIgnoreCase)
                            ? DiagnosticComponent.Xray : DiagnosticComponent.SingBox,
                        exit);
                    session.CoreExited.TrySetResult(DiagnosticCode.ComponentExited);
                }
            };
            // Set after the handler is attached so an exit is not missed between the two.
            process.EnableRaisingEvents = true;
            // Redirected output is drained and discarded so full pipe buffers cannot block the
            // engine.
            _ = DrainAsync(process.StandardOutput);
            _ = DrainAsync(process.StandardError);
            // Closing stdin after the write signals end of input, which the engine needs to finish
            // reading its config.
            await process.StandardInput.WriteAsync(config.AsMemory(), ct).ConfigureAwait(false);
            process.StandardInput.Close();
            return process;
        }
        catch
        {
            try { if (!process.HasExited) process.Kill(true); }
            catch (InvalidOperationException) { }
            process.Dispose();
            throw;
        }
    }
    private static async Task ValidateConfigAsync(string binary, string config, CancellationToken ct)
    {
        var startInfo = new ProcessStartInfo(binary)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            WorkingDirectory = Path.GetDirectoryName(binary)!
        };
        startInfo.Environment["XRAY_LOCATION_ASSET"] = Path.GetDirectoryName(binary)!;
        foreach (var argument in new[] { "run", "-test", "-c", "stdin:", "-format", "json" })
            startInfo.ArgumentList.Add(argument);
        using var process = Process.Start(startInfo) ?? throw new ProfileException(L10n.Text("Не удалось проверить JSON."));
        using var job = new ProcessGuard();
        job.Add(process);
        var stdout = DrainAsync(process.StandardOutput);
        var stderr = DrainAsync(process.StandardError);
        try
        {
            await process.StandardInput.WriteAsync(config.AsMemory(), ct).ConfigureAwait(false);
            process.StandardInput.Close();
            await process.WaitForExitAsync(ct).WaitAsync(TimeSpan.FromSeconds(15), ct).ConfigureAwait(false);
            await Task.WhenAll(stdout, stderr).ConfigureAwait(false);
            if (process.ExitCode != 0)
            {
                DiagnosticJournal.Current.Record(DiagnosticCode.ConfigRejected, null, null,
                    DiagnosticComponent.Xray, process.ExitCode);
                throw new ProfileException(L10n.Text("Xray отклонил JSON. Проверьте ссылки на теги, формат параметров и наличие внешних файлов."));
            }
        }
        finally
        {
            if (!process.HasExited)
            {
                process.Kill(true);
                await process.WaitForExitAsync().ConfigureAwait(false);
            }
        }
    }
    /// <summary>
    /// Reads and discards until end of stream; a stream that fails or is disposed when the process
    /// ends just stops the loop.
    /// </summary>
    private static async Task DrainAsync(StreamReader reader)
    {
        var buffer = new char[2048];
        try { while (await reader.ReadAsync(buffer).ConfigureAwait(false) > 0) { } }
        catch (IOException) { }
        catch (ObjectDisposedException) { }
    }
    /// <summary>
    /// Checks that manifest.json exists, is at most 64 KiB and maps relative paths to SHA-256 hex
    /// strings. The OS-specific required files must be listed, and every listed file must stay
    /// under root, exist and match its hash. Any mismatch throws a ProfileException.
    /// </summary>
    private async Task VerifyEnginesAsync(CancellationToken ct)
    {
        var path = Path.Combine(root, "manifest.json");
        if (!File.Exists(path))
            throw new ProfileException(L10n.Text("Компоненты VPN не найдены. Распакуйте приложение целиком."));
        const long maximumManifestBytes = 64 * 1024;
        if (new FileInfo(path).Length > maximumManifestBytes)
            throw new ProfileException(L10n.Text("Повреждён манифест компонентов."));
        Dictionary<string, string>? manifest;
        try
        {
            var json = await File.ReadAllTextAsync(path, ct).ConfigureAwait(false);
            manifest = JsonSerializer.Deserialize<Dictionary<string, string>>(json);
        }
        catch (JsonException)
        {
            throw new ProfileException(L10n.Text("Повреждён манифест компонентов."));
        }
        // The manifest may list more files than these; every entry is hashed, not only the
        // required ones.
        var required = OperatingSystem.IsWindows()
            ? new[] { "xray/xray.exe", "sing-box/sing-box.exe", "sing-box/wintun.dll" }
            : new[] { "xray/xray", "sing-box/sing-box", "welvifen-engine-guard" };
        if (manifest == null || required.Any(file => !manifest.ContainsKey(file)))
            throw new ProfileException(L10n.Text("Неполный манифест компонентов."));
        foreach (var entry in manifest)
        {
            // 64 hex characters is the length of a hex-encoded SHA-256 digest; a null JSON value
            // fails this check as well.
            if (entry.Value == null || entry.Value.Length != 64
                || !entry.Value.All(Uri.IsHexDigit))
                throw new ProfileException(L10n.Text("Повреждён манифест компонентов."));
            var file = Path.GetFullPath(Path.Combine(root, entry.Key));
            // The separator is appended to the root before comparing, so for root C:\app\engines a
            // key of "..\engines2\x" resolves to C:\app\engines2\x and is rejected.
            if (!file.StartsWith(root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar,
                    StringComparison.OrdinalIgnoreCase))
                throw new ProfileException(L10n.Text("Повреждён манифест компонентов."));
            if (!File.Exists(file))
                throw new ProfileException(L10n.Text("Не хватает файлов VPN. Распакуйте приложение целиком."));
            await using var stream = File.OpenRead(file);
            if (!Convert.ToHexString(await SHA256.HashDataAsync(stream, ct).ConfigureAwait(false))
                .Equals(entry.Value, StringComparison.OrdinalIgnoreCase))
                throw new ProfileException(L10n.Text("Файл VPN изменён или повреждён. Загрузите чистую сборку."));
        }
    }
    /// <summary>
    /// Tears down in a fixed order and keeps going past failures: the first failure is kept and
    /// rethrown at the end with its original stack, so every later step still runs.
    /// </summary>
    private async Task StopSessionAsync(Session session)
    {
        // Cancelling first stops Exited handlers from reporting, ends the monitor, and aborts any
        // connect still in progress.
        session.Stop.Cancel();
        // The adapter id is captured while the sing-box tunnel still exists, so the release wait
        // below can identify it afterwards.
        var adapterId = OperatingSystem.IsWindows() && session.Tunnel is not null
            ? WindowsTunnelAddress.CaptureAdapterId() : null;
        Exception? failure = null;
        // The system proxy setting is released before the engines stop.
        try { session.SystemProxy?.Dispose(); }
        catch (Exception ex) { failure ??= ex; }
        if (session.Service is not null)
            try { await session.Service.DisposeAsync().ConfigureAwait(false); }
            catch (Exception ex) { failure ??= ex; }
        // The tunnel stops before xray; each process gets up to 5 seconds to exit.
        foreach (var process in new[] { session.Tunnel, session.Xray })
        {
            if (process is null) continue;
            try
            {
                if (!process.HasExited)
                {
                    // On Linux the process is sent SIGTERM through kill; elsewhere the whole
                    // process tree is killed.
                    if (OperatingSystem.IsLinux()) LinuxPlatform.Run("kill", ["-TERM", process.Id.ToString()]);
                    else process.Kill(true);
                }
                await process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(5)).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is InvalidOperationException or TimeoutException
                or System.ComponentModel.Win32Exception) { failure ??= ex; }
        }
        // Disposing the guard comes after the explicit kills, once the processes have been asked
        // to stop.
        session.Job?.Dispose();
        // Clears current only if it still points at this session, so a newer session is never
        // dropped.
        lock (sync) if (ReferenceEquals(current, session)) current = null;
        // The clients and processes are disposed only after current is cleared, so a query that
        // still sees this session is caught by the ObjectDisposedException handlers in the query
        // methods.
        session.Tunnel?.Dispose();
        session.Xray?.Dispose();
        session.Statistics?.Dispose();
        session.Proxy?.Dispose();
        session.Api?.Dispose();
        session.Routed?.Dispose();
        session.Stop.Dispose();
        try
        {
            // The guard is detached only when a sing-box process ran, not in service mode.
            if (session.Tunnel is not null) networkGuard?.DetachTunnel();
        }
        catch (Exception ex) { failure ??= ex; }
        try
        {
            // On Windows, failing to see the adapter released within 2 seconds is reported as a
            // TimeoutException.
            if (OperatingSystem.IsWindows() && !await WindowsTunnelAddress.WaitForReleaseAsync(
                    adapterId, TimeSpan.FromSeconds(2)).ConfigureAwait(false))
                failure ??= new TimeoutException();
        }
        catch (Exception ex) { failure ??= ex; }
        if (failure != null) ExceptionDispatchInfo.Capture(failure).Throw();
    }
    /// <summary>
    /// Binding to port 0 lets the OS pick a free loopback port, which is then released right away.
    /// Nothing reserves it, so callers redraw when two picks collide.
    /// </summary>
    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try { return ((IPEndPoint)listener.LocalEndpoint).Port; }
        finally { listener.Stop(); }
    }
    /// <summary>
    /// Turns on xray's stats API on its own loopback port and enables inbound traffic counters,
    /// then creates the client ReadTrafficAsync uses to query them.
    /// </summary>
    private static void ConfigureStatistics(Session session, JsonObject config, int socksPort)
    {
        // Redrawn until it differs from both the SOCKS and the HTTP port.
        var apiPort = FreePort();
        while (apiPort == socksPort || apiPort == session.HttpPort) apiPort = FreePort();
        // A provider's existing api object is reused; otherwise one is created with a unique tag.
        if (config["api"] is not JsonObject api)
            config["api"] = api = new JsonObject { ["tag"] = "dalneto-stats-" + Guid.NewGuid().ToString("N") };
        api["listen"] = "127.0.0.1:" + apiPort;
        var services = api["services"] as JsonArray ?? [];
        if (api["services"] is null) api["services"] = services;
        // StatsService is added only if missing, so a provider list that already has it gains no
        // duplicate.
        if (!services.Any(v => v?.GetValue<string>() == "StatsService")) services.Add("StatsService");
        config["stats"] ??= new JsonObject();
        config["policy"] ??= new JsonObject();
        config["policy"]!["system"] ??= new JsonObject();
        // Without these two flags xray keeps no per-inbound uplink and downlink counters.
        config["policy"]!["system"]!["statsInboundUplink"] = true;
        config["policy"]!["system"]!["statsInboundDownlink"] = true;
        // Ports are compared as text. Only the SOCKS inbound and, in system proxy mode, the HTTP
        // inbound are counted, so provider inbounds on other ports are left out.
        session.StatTags = [.. config["inbounds"]!.AsArray()
            .Where(i => i?["port"]?.ToString() == socksPort.ToString() ||
                        i?["port"]?.ToString() == session.HttpPort.ToString())
            .Select(i => i!["tag"]!.GetValue<string>())];
        // Short timeouts keep a traffic read from hanging when the core has stopped.
        session.Statistics = new HttpClient(new SocketsHttpHandler
        {
            UseProxy = false,
            AllowAutoRedirect = false,
            ConnectTimeout = TimeSpan.FromSeconds(1)
        })
        {
            BaseAddress = new Uri("http://127.0.0.1:" + apiPort),
            Timeout = TimeSpan.FromSeconds(2)
        };
    }
    /// <summary>
    /// Blocks the calling thread until the async disposal finishes.
    /// </summary>
    public void Dispose()
        => DisposeAsync().AsTask().GetAwaiter().GetResult();

    public async ValueTask DisposeAsync()
    {
        // Only the first call disconnects; later calls return at once.
        if (Interlocked.Exchange(ref disposed, 1) != 0) return;
        await DisconnectAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Runs three checks in parallel under a 12-second limit: reachability, whether the OS proxy
    /// settings still match the lease, and what browsers use for the proxy. The result counts only
    /// if the same session is still connected when they finish.
    /// </summary>
    public async Task<ConnectionVerification> VerifyConnectionAsync(CancellationToken ct = default)
    {
        Session? session;
        lock (sync) session = current;
        // Returns Unknown unless a session with a proxy client exists and State is Connected.
        if (session?.Proxy is null || State != ConnectionState.Connected) return ConnectionVerification.Unknown;
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct, session.Stop.Token);
        deadline.CancelAfter(TimeSpan.FromSeconds(12));
        // In system proxy mode reachability is tested through the HTTP inbound, the route browsers
        // use; otherwise through Health.
        var browserRoute = session.HttpPort is { } http
            ? new HttpClient(new SocketsHttpHandler
            {
                UseProxy = true,
                Proxy = new WebProxy($"http://127.0.0.1:{http}"),
                AllowAutoRedirect = false,
                ConnectTimeout = TimeSpan.FromSeconds(4)
            }) { Timeout = TimeSpan.FromSeconds(8) }
            : null;
        try
        {
            var reachable = VerifyReachabilityAsync(browserRoute ?? session.Health, deadline.Token);
            var settings = Task.Run(() =>
            {
                try
                {
                    // Yields null when there is no lease, when the lease is of another type, or
                    // when reading the settings throws.
                    return session.SystemProxy is not IDisposable owner ? null
                        : owner is SystemProxyLease windows ? windows.MatchesCurrentSettings()
                        : owner is LinuxProxyLease linux ? linux.MatchesCurrentSettings() : (bool?)null;
                }
                catch { return (bool?)null; }
            }, deadline.Token);
            var browsers = session.HttpPort is { } port
                ? Task.Run(() => BrowserProxyInspection.Read(port, deadline.Token), deadline.Token)
                : Task.FromResult(new BrowserProxyInspection.Result([], true));
            await Task.WhenAll(reachable, settings, browsers).WaitAsync(deadline.Token).ConfigureAwait(false);
            // A session replaced or disconnected during the checks makes the result Unknown.
            lock (sync) if (!ReferenceEquals(current, session) || State != ConnectionState.Connected)
                    return ConnectionVerification.Unknown;
            return new(await reachable, await settings, (await browsers).Findings, (await browsers).Complete);
        }
        catch (OperationCanceledException)
        {
            // The caller's own cancellation propagates; a timeout or a disconnect turns into
            // Unknown.
            ct.ThrowIfCancellationRequested();
            return ConnectionVerification.Unknown;
        }
        catch (ObjectDisposedException) { return ConnectionVerification.Unknown; }
        finally { browserRoute?.Dispose(); }
    }

    /// <summary>
    /// Returns false only when the probe throws ProfileException; other exceptions reach the
    /// caller.
    /// </summary>
    internal static async Task<bool> VerifyReachabilityAsync(HttpClient client, CancellationToken ct)
    {
        try
        {
            await ConnectivityCheck.MeasureAsync(client, ct).ConfigureAwait(false);
            return true;
        }
        catch (ProfileException) { return false; }
    }

    /// <summary>The public address as seen through the proxied HTTP client.</summary>
    public async Task<string?> QueryPublicAddressAsync(bool ipv6, CancellationToken ct = default)
    {
        Session? session;
        lock (sync) session = current;
        // Returns null unless a session with a proxy client exists and State is Connected.
        if (session?.Proxy is null || State != ConnectionState.Connected) return null;
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct, session.Stop.Token);
        deadline.CancelAfter(TimeSpan.FromSeconds(12));
        try
        {
            return await NetworkInspection.PublicAddressAsync(session.Proxy, ipv6, deadline.Token);
        }
        catch (OperationCanceledException)
        {
            // The caller's cancellation propagates; the 12-second limit or a disconnect yields
            // null.
            ct.ThrowIfCancellationRequested();
            return null;
        }
        catch (ObjectDisposedException) { return null; }
    }

    /// <summary>
    /// Sums the uplink and downlink counters of the session's tagged inbounds from xray's stats
    /// service. Null is returned when not connected, on any failure, including overflow of the
    /// checked sums, or when the session changed during the call.
    /// </summary>
    public async Task<TrafficSnapshot?> ReadTrafficAsync(CancellationToken ct = default)
    {
        Session? session;
        lock (sync) session = current;
        if (State != ConnectionState.Connected || session?.Statistics == null) return null;
        try
        {
            // Issues QueryStats over the local gRPC client with an empty request body.
            var request = LocalGrpc.CallAsync(session.Statistics, "/xray.app.stats.command.StatsService/QueryStats", [], ct);
            var values = LocalGrpc.ReadStats(await request.ConfigureAwait(false));
            long up = 0, down = 0;
            foreach (var tag in session.StatTags)
            {
                // Counter names follow inbound>>>tag>>>traffic>>>uplink; for a tag "in-a" the key
                // is "inbound>>>in-a>>>traffic>>>uplink". A missing counter adds 0.
                up = checked(up + values.GetValueOrDefault("inbound>>>" + tag + ">>>traffic>>>uplink"));
                down = checked(down + values.GetValueOrDefault("inbound>>>" + tag + ">>>traffic>>>downlink"));
            }
            // A session replaced during the query yields null, so counters are never attributed to
            // the wrong Identity.
            lock (sync) if (!ReferenceEquals(current, session)) return null;
            return new(session.Identity, up, down, DateTimeOffset.UtcNow);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch { return null; }
    }
}
