/*
 * Tests NetworkInspection against the inspection.py script run through StandIn, and against a fake
 * HTTP handler. Each test first writes WELVIFEN_NETWORK_INSPECTION as space-separated key=url
 * pairs (ipv4, ipv6, portal), then calls PublicAddressAsync or CheckPortalAsync. The shared client
 * bypasses any proxy and does not follow redirects, so the code under test sees the raw answer. A
 * missing service, an answer from the wrong address family or an unreadable answer gives an empty
 * address or PortalStatus.Unknown; cancellation is thrown instead.
 */
using System.Net;
using System.Net.Sockets;
using Dalneto.Core;

namespace Dalneto.Tests.Tunnel;

/// <summary>
/// Tools → network check. NetworkInspection reads WELVIFEN_NETWORK_INSPECTION per call; the tests
/// that set it live in this one class, so they never run side by side.
/// </summary>
public sealed class NetworkInspectionTests : IDisposable
{
    private const string Setting = "WELVIFEN_NETWORK_INSPECTION";
    /// <summary>
    /// No proxy and no automatic redirects, so a portal's 302 reaches the code under test; the 5 s
    /// timeout bounds a hung test.
    /// </summary>
    private readonly HttpClient client = new(new SocketsHttpHandler { UseProxy = false, AllowAutoRedirect = false })
    { Timeout = TimeSpan.FromSeconds(5) };

    public void Dispose()
    {
        // xUnit disposes the class after each test, so every test starts with the setting cleared.
        Environment.SetEnvironmentVariable(Setting, null);
        client.Dispose();
    }

    private static void PointAt(string value) => Environment.SetEnvironmentVariable(Setting, value);

    /// <summary>
    /// Binds a TCP socket to ::1 on port 0 to learn whether this machine can use IPv6 loopback at
    /// all.
    /// </summary>
    private static bool HasIpv6Loopback()
    {
        try { using var socket = new Socket(AddressFamily.InterNetworkV6, SocketType.Stream, ProtocolType.Tcp); socket.Bind(new IPEndPoint(IPAddress.IPv6Loopback, 0)); return true; }
        catch (SocketException) { return false; }
    }

    [Fact]
    public async Task PublicAddressesAreTheOnesTheServiceSeesPerFamily()
    {
        using var service = new StandIn("network/inspection.py");
        PointAt($"ipv4=http://127.0.0.1:{service.Port}/ ipv6=http://[::1]:{service.Port}/");
        Assert.Equal("127.0.0.1", await NetworkInspection.PublicAddressAsync(client, false, CancellationToken.None));
        // Without IPv6 loopback the IPv6 lookup cannot connect and must return an empty string
        // rather than fail.
        Assert.Equal(HasIpv6Loopback() ? "::1" : "", await NetworkInspection.PublicAddressAsync(client, true, CancellationToken.None));
    }

    [Fact]
    public async Task AnAnswerOfTheOtherFamilyOrNoServiceIsNoAddress()
    {
        using var service = new StandIn("network/inspection.py");
        // The IPv6 lookup reaching the service over IPv4 learns an IPv4 address: no IPv6 route.
        PointAt($"ipv6=http://127.0.0.1:{service.Port}/ ipv4=http://127.0.0.1:{service.Port}/missing");
        Assert.Equal("", await NetworkInspection.PublicAddressAsync(client, true, CancellationToken.None));
        // The IPv4 lookup is aimed at a path the service does not answer with an address, so it
        // also yields an empty string.
        Assert.Equal("", await NetworkInspection.PublicAddressAsync(client, false, CancellationToken.None));
        PointAt($"ipv4=http://127.0.0.1:{Engine.ProviderFixture.DeadPort()}/");
        Assert.Equal("", await NetworkInspection.PublicAddressAsync(client, false, CancellationToken.None));
        // A token that is already cancelled makes the call throw instead of returning an empty
        // address.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            NetworkInspection.PublicAddressAsync(client, false, new CancellationToken(true)));
    }

    [Fact]
    public async Task PortalIsFoundAndOpensAfterSignIn()
    {
        using var portal = new StandIn("network/inspection.py", "--portal");
        PointAt($"portal=http://127.0.0.1:{portal.Port}/generate_204");
        var found = await NetworkInspection.CheckPortalAsync(client, CancellationToken.None);
        Assert.Equal(PortalStatus.Portal, found.Status);
        // The sign-in address is the service's /login page, taken from its answer to the probe
        // URL.
        Assert.Equal(new Uri($"http://127.0.0.1:{portal.Port}/login"), found.SignIn);
        // The user signs in on the page the Tools page opens; the next check finds the network open.
        (await client.PostAsync(found.SignIn, new StringContent("accept"))).EnsureSuccessStatusCode();
        // After the POST the probe gets its expected answer, and the result equals a bare Open
        // with no sign-in address.
        Assert.Equal(new PortalResult { Status = PortalStatus.Open }, await NetworkInspection.CheckPortalAsync(client, CancellationToken.None));
    }

    [Fact]
    public async Task PortalAnswersAreReadByTheirShape()
    {
        // check.invalid is never resolved, because the Answering handler below answers every
        // request itself.
        PointAt("portal=http://check.invalid/generate_204");
        async Task<PortalResult> Answer(HttpStatusCode status, string body, string? location = null)
        {
            using var answering = new HttpClient(new Answering(status, body, location));
            return await NetworkInspection.CheckPortalAsync(answering, CancellationToken.None);
        }
        // A page in place of the empty answer is the portal itself; an empty 200 is a rewritten 204.
        Assert.Equal(new Uri("http://check.invalid/generate_204"), (await Answer(HttpStatusCode.OK, "<html>sign in</html>")).SignIn);
        Assert.Equal(PortalStatus.Open, (await Answer(HttpStatusCode.OK, "")).Status);
        // Only an http(s) sign-in address is offered for opening.
        var foreign = await Answer(HttpStatusCode.Found, "", "file:///etc/passwd");
        // A redirect to a non-http(s) location still counts as a portal but offers no address to
        // open.
        Assert.Equal((PortalStatus.Portal, null), (foreign.Status, foreign.SignIn));
        // A relative Location is resolved against the probe URL.
        Assert.Equal(new Uri("http://check.invalid/login?x=1"), (await Answer(HttpStatusCode.Redirect, "", "/login?x=1")).SignIn);
        // An error status and an unreachable probe both mean Unknown, not Open.
        Assert.Equal(PortalStatus.Unknown, (await Answer(HttpStatusCode.BadGateway, "")).Status);
        PointAt($"portal=http://127.0.0.1:{Engine.ProviderFixture.DeadPort()}/generate_204");
        Assert.Equal(PortalStatus.Unknown, (await NetworkInspection.CheckPortalAsync(client, CancellationToken.None)).Status);
    }

    /// <summary>
    /// A fake HTTP handler that answers any request with a fixed status and body, and optionally a
    /// Location header.
    /// </summary>
    private sealed class Answering(HttpStatusCode status, string body, string? location) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // RequestMessage is set so the response carries the probe URL, which a relative
            // Location is resolved against.
            var response = new HttpResponseMessage(status) { RequestMessage = request, Content = new StringContent(body) };
            // RelativeOrAbsolute lets both "/login?x=1" and absolute URIs be used as the Location.
            if (location is not null) response.Headers.Location = new Uri(location, UriKind.RelativeOrAbsolute);
            return Task.FromResult(response);
        }
    }
}
