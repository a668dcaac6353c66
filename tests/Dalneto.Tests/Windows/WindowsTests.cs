/*
 * Checks Windows-side pieces that need no running service. These are ServicePipe's size-prefixed
 * message framing, the checks a tunnel start request must pass before it yields an engine
 * configuration, and how service refusals and tunnel phases map to user messages and guard states.
 * The class also covers ownership checks on the startup task XML, and SystemProxyLease saving and
 * restoring proxy settings through an in-memory IProxySettings. Everything runs on memory streams,
 * temporary files and fake settings, so the class runs on any OS; only the kill-switch test
 * branches on Windows.
 */
using System.Xml.Linq;
using Dalneto.Core;
using Dalneto.Desktop.Services;

namespace Dalneto.Tests.Windows;

public class WindowsTests
{
    /// <summary>
    /// A hex string, so in each test only the argument it overrides makes a request invalid.
    /// </summary>
    private static readonly string Secret = new('a', 48);

    /// <summary>
    /// A valid request by default, each test overriding one argument: SOCKS port 20000, API port
    /// 20001, one literal IP server and a policy with one direct-route domain.
    /// </summary>
    private static TunnelStartRequest Tunnel(int socks = 20000, string? password = null, IReadOnlyList<string>? servers = null)
        => new(socks, password ?? Secret, 20001, Secret, servers ?? ["203.0.113.7"], false, false, true,
            new NetworkPolicy { Domains = [new DomainRoute("example.org", RouteAction.Direct)] });

    [Fact]
    public async Task TunnelStartCrossesThePipeAsTheServiceReadsIt()
    {
        using var stream = new MemoryStream();
        // Request and response go into one stream back to back; each read must stop at its frame's
        // end for the second read to find the response.
        await ServicePipe.WriteAsync(stream, new ServiceRequest(ServiceRequest.Start) { Tunnel = Tunnel() }, default);
        await ServicePipe.WriteAsync(stream, new ServiceResponse { Guard = TunnelPhase.Attached }, default);
        stream.Position = 0;
        var request = await ServicePipe.ReadAsync<ServiceRequest>(stream, default);
        var response = await ServicePipe.ReadAsync<ServiceResponse>(stream, default);
        // The request carries the AppId of ProductIdentity.Current, though the test never sets it.
        Assert.Equal((ServiceRequest.Start, ProductIdentity.Current.AppId), (request!.Command, request.AppId));
        var tunnel = request.Tunnel!;
        Assert.Equal((20000, 20001, Secret, true, false), (tunnel.SocksPort, tunnel.ApiPort, tunnel.ProxyPassword, tunnel.BypassLan, tunnel.ProviderJson));
        Assert.Equal(["203.0.113.7"], tunnel.ServerAddresses);
        Assert.Equal(new DomainRoute("example.org", RouteAction.Direct), Assert.Single(tunnel.Policy.Domains));
        Assert.Equal(TunnelPhase.Attached, response!.Guard);
        // The other end closing between messages ends the conversation quietly.
        Assert.Null(await ServicePipe.ReadAsync<ServiceResponse>(stream, default));
    }

    [Theory]
    [InlineData(new byte[] { 0x01, 0x00, 0x01, 0x00 })]   // 65537 bytes announced: over the limit
    [InlineData(new byte[] { 0x00, 0x00, 0x00, 0x00 })]   // an empty message
    [InlineData(new byte[] { 0x10, 0x00 })]               // a header cut short
    [InlineData(new byte[] { 0x08, 0x00, 0x00, 0x00, (byte)'{' })] // a body cut short
    public async Task BrokenFramesAreRefused(byte[] frame)
    {
        using var stream = new MemoryStream(frame);
        // Each frame must fail with one of the two exceptions; if nothing is thrown, the assertion
        // fails with an empty message.
        var error = await Record.ExceptionAsync(() => ServicePipe.ReadAsync<ServiceRequest>(stream, default));
        Assert.True(error is InvalidDataException or EndOfStreamException, error?.ToString());
    }

    [Fact]
    public async Task OversizedMessagesAreNotSent()
    {
        // Too large a message is refused by the writer with the same exception readers raise for
        // oversized frames, before anything reaches the stream.
        await Assert.ThrowsAsync<InvalidDataException>(() => ServicePipe.WriteAsync(Stream.Null, new ServiceRequest(new string('x', 70000)), default));
    }

    [Fact]
    public void TheServiceBuildsNoEngineFromMalformedParameters()
    {
        const string xray = "C:/Welvifen/engines/xray/xray.exe";
        // Refused one by one: a privileged port, a SOCKS port equal to the API port, a password
        // that is not hex, and a host name where an IP address is required.
        Assert.Throws<InvalidDataException>(() => Tunnel(socks: 80).Configuration(xray));
        Assert.Throws<InvalidDataException>(() => Tunnel(socks: 20001).Configuration(xray));
        Assert.Throws<InvalidDataException>(() => Tunnel(password: "not-hex").Configuration(xray));
        Assert.Throws<InvalidDataException>(() => Tunnel(servers: ["vpn.example.org"]).Configuration(xray));
        // A link profile routes exactly its one server around the tunnel.
        Assert.Throws<InvalidDataException>(() => Tunnel(servers: []).Configuration(xray));
    }

    [Fact]
    public void ServiceRefusalsReachTheUserInRussian()
    {
        var ready = new ServiceResponse { Ready = true };
        // A response with no error comes back as the very same object.
        Assert.Same(ready, NetworkServiceClient.Checked(ready));
        // Known error codes become Russian messages; an unknown code still raises ProfileException
        // rather than passing through.
        Assert.Contains("другим пользователем", Assert.Throws<ProfileException>(() => NetworkServiceClient.Checked(new() { Error = ServiceResponse.Busy })).Message);
        Assert.Contains("Переустановите", Assert.Throws<ProfileException>(() => NetworkServiceClient.Checked(new() { Error = ServiceResponse.Untrusted })).Message);
        Assert.Throws<ProfileException>(() => NetworkServiceClient.Checked(new() { Error = "unheard-of" }));
    }

    [Fact]
    public void KillSwitchStateFollowsTheFilters()
    {
        // Each phase maps to the guard state of the same name, Idle to Off, and a null phase (no
        // answer) to Unavailable.
        Assert.Equal(
            new[] { GuardState.Off, GuardState.Armed, GuardState.Attached, GuardState.Partial, GuardState.Unavailable },
            new TunnelPhase?[] { TunnelPhase.Idle, TunnelPhase.Armed, TunnelPhase.Attached, TunnelPhase.Partial, null }.Select(ServiceGuardController.State));
        var controller = new ServiceGuardController();
        // On Windows the test stops here, because the real service state there is not fixed.
        if (OperatingSystem.IsWindows()) return;
        // Off Windows there is no service: the guard reads off and cannot be switched on.
        Assert.False(NetworkServiceClient.Available);
        Assert.Equal(GuardState.Off, controller.ReadState());
        Assert.Throws<ProfileException>(controller.Enable);
    }

    private const string Sid = "S-1-5-21-1000-2000-3000-1001";
    private static readonly string Program = Path.Combine(Path.GetTempPath(), "Welvifen", "Welvifen.exe");

    [Fact]
    public void StartupTaskBelongsToThisUserAndApp()
    {
        // The XML this program would register for the given user SID; Owned must accept it.
        var mine = StartupTask.Xml(Program, Sid);
        Assert.True(StartupTask.Owned(mine, Sid));
        // What Task Scheduler adds, and the user switching the task off, change no ownership.
        var stored = XElement.Parse(mine);
        XNamespace ns = "http://schemas.microsoft.com/windows/2004/02/mit/task";
        // Adds author and date elements and disables the task, as the scheduler or the user can,
        // without changing the command or triggers.
        stored.Element(ns + "RegistrationInfo")!.AddFirst(new XElement(ns + "Author", "PC\\user"), new XElement(ns + "Date", "2026-01-01T10:00:00"));
        stored.Element(ns + "Settings")!.Element(ns + "Enabled")!.Value = "false";
        Assert.True(StartupTask.Owned(stored.ToString(), Sid));

        // Every change below must break ownership: another SID, another app id, extra arguments, a
        // second Exec action, an extra boot trigger, another program file, and XML that does not
        // parse.
        Assert.False(StartupTask.Owned(mine, "S-1-5-21-1000-2000-3000-1002"));
        Assert.False(StartupTask.Owned(mine.Replace(">" + ProductIdentity.Current.AppId + "<", ">com.other.vpn<"), Sid));
        Assert.False(StartupTask.Owned(mine.Replace("<Arguments>--startup</Arguments>", "<Arguments>--startup --evil</Arguments>"), Sid));
        Assert.False(StartupTask.Owned(mine.Replace("</Exec>", "</Exec><Exec><Command>" + Program + "</Command></Exec>"), Sid));
        Assert.False(StartupTask.Owned(mine.Replace("</LogonTrigger>", "</LogonTrigger><BootTrigger />"), Sid));
        Assert.False(StartupTask.Owned(mine.Replace("Welvifen.exe<", "Other.exe<"), Sid));
        Assert.False(StartupTask.Owned("<Task", Sid));
    }

    /// <summary>
    /// Write replaces Current and Read returns it, so a test can also change Current behind the
    /// lease's back.
    /// </summary>
    private sealed class Settings(ProxySettings current) : IProxySettings
    {
        public ProxySettings Current = current;
        public ProxySettings Read() => Current;
        public void Write(ProxySettings settings) => Current = settings;
    }

    /// <summary>
    /// The settings each lease must give back unchanged, with a PAC address and no server or bypass
    /// list.
    /// </summary>
    private static readonly ProxySettings Earlier = new(SystemProxyLease.Direct | 4, null, null, "http://wpad.lan/proxy.pac");

    [Fact]
    public void ProxyLeasePutsTheEarlierSettingsBack()
    {
        // A unique folder per run, so runs never share a lease file.
        var file = Path.Combine(Path.GetTempPath(), $"i7-lease-{Guid.NewGuid():N}", "proxy-lease.json");
        var settings = new Settings(Earlier);
        var lease = SystemProxyLease.Acquire(18080, bypassLan: true, settings, file, watch: null);
        // Acquire writes flags 3 and the loopback server for the given port, and with bypassLan it
        // adds LAN ranges to the bypass list.
        Assert.Equal((3, "127.0.0.1:18080"), (settings.Current.Flags, settings.Current.Server));
        Assert.Contains("192.168.*", settings.Current.Bypass);
        // The lease file exists while the lease holds; disposing restores Earlier and removes the
        // file.
        Assert.True(lease.MatchesCurrentSettings() && File.Exists(file));
        lease.Dispose();
        Assert.Equal(Earlier, settings.Current);
        Assert.False(File.Exists(file));

        // Settings someone changed while the lease ran are theirs: they stay.
        var theirs = new ProxySettings(SystemProxyLease.Direct | SystemProxyLease.Proxy, "10.0.0.1:3128", "localhost", null);
        lease = SystemProxyLease.Acquire(18081, bypassLan: false, settings, file, watch: null);
        // Without bypassLan only local names go in the bypass list.
        Assert.Equal("localhost;127.*", settings.Current.Bypass);
        settings.Current = theirs;
        // Once someone else writes settings, the lease no longer matches, and disposing it leaves
        // their settings in place.
        Assert.False(lease.MatchesCurrentSettings());
        lease.Dispose();
        Assert.Equal(theirs, settings.Current);
        Directory.Delete(Path.GetDirectoryName(file)!, true);
    }

    [Fact]
    public void ALeaseLeftByACrashIsSettledBeforeTheNextOne()
    {
        var file = Path.Combine(Path.GetTempPath(), $"i7-lease-{Guid.NewGuid():N}", "proxy-lease.json");
        var settings = new Settings(Earlier);
        // A run that died holding the proxy left its lease file and its settings behind.
        SystemProxyLease.Acquire(18082, bypassLan: false, settings, file, watch: null);
        var lease = SystemProxyLease.Acquire(18083, bypassLan: false, settings, file, watch: null);
        // The next Acquire first settles the old file, so its own dispose brings back Earlier, not
        // the first lease's proxy.
        Assert.Equal("127.0.0.1:18083", settings.Current.Server);
        lease.Dispose();
        Assert.Equal(Earlier, settings.Current);
        // An unreadable lease names nothing to restore and is dropped.
        File.WriteAllText(file, "{");
        SystemProxyLease.Acquire(18084, bypassLan: false, settings, file, watch: null).Dispose();
        Assert.Equal(Earlier, settings.Current);
        Directory.Delete(Path.GetDirectoryName(file)!, true);
    }
}
