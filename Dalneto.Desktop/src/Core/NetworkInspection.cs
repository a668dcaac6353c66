using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Dalneto.Core;

/// <summary>
/// The Tools page's network check: the public address that a service on the internet sees, and the
/// captive-portal check. The services' addresses can be replaced through one environment variable,
/// WELVIFEN_NETWORK_INSPECTION, holding any of "ipv4=URL ipv6=URL portal=URL" separated by spaces.
/// </summary>
public static class NetworkInspection
{
    private const string Setting = "WELVIFEN_NETWORK_INSPECTION";

    /// <summary>
    /// The public IPv4 or IPv6 address through the given client. The IPv6 service is reachable only
    /// over IPv6, so an empty string means no route of that family (or no usable answer); a cancel
    /// through ct still throws.
    /// </summary>
    public static async Task<string> PublicAddressAsync(HttpClient client, bool ipv6, CancellationToken ct)
    {
        var service = Service(ipv6 ? "ipv6" : "ipv4", ipv6 ? "https://api6.ipify.org/" : "https://api4.ipify.org/");
        try
        {
            using var response = await client.GetAsync(service, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            if (response.StatusCode != HttpStatusCode.OK) return "";
            // An address is at most 45 characters; a longer answer is some other page.
            var text = (await ReadPrefixAsync(response, 64, ct).ConfigureAwait(false)).Trim();
            // IPAddress.TryParse also takes "1234" as an IPv4 address, so the family's separators are required.
            return IPAddress.TryParse(text, out var address)
                && (ipv6 ? address.AddressFamily == AddressFamily.InterNetworkV6
                    : address.AddressFamily == AddressFamily.InterNetwork && text.Count(c => c == '.') == 3)
                ? address.ToString() : "";
        }
        catch (HttpRequestException) { return ""; }
        // The client's own timeout, not the caller's cancel.
        catch (TaskCanceledException) when (!ct.IsCancellationRequested) { return ""; }
    }

    /// <summary>
    /// Asks the check address that answers 204 on an open network. A redirect or a page in its place
    /// is a portal; the redirect's target (or the page's address) is the sign-in page if it is http(s).
    /// </summary>
    public static async Task<PortalResult> CheckPortalAsync(HttpClient client, CancellationToken ct)
    {
        var probe = Service("portal", "http://connectivitycheck.gstatic.com/generate_204");
        try
        {
            using var response = await client.GetAsync(probe, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            var status = (int)response.StatusCode;
            if (status == 204) return new() { Status = PortalStatus.Open };
            if (status is >= 300 and < 400)
            {
                var location = response.Headers.Location;
                return new()
                {
                    Status = PortalStatus.Portal,
                    SignIn = location is null ? null : Web(location.IsAbsoluteUri ? location : new Uri(probe, location))
                };
            }
            if (status is >= 200 and < 300)
            {
                // Some networks rewrite 204 to an empty 200; that is still the open answer.
                if ((await ReadPrefixAsync(response, 1, ct).ConfigureAwait(false)).Length == 0)
                    return new() { Status = PortalStatus.Open };
                // With redirects followed, the request's final address is the portal's page.
                return new() { Status = PortalStatus.Portal, SignIn = Web(response.RequestMessage?.RequestUri ?? probe) };
            }
            return new() { Status = PortalStatus.Unknown };
        }
        catch (HttpRequestException) { return new() { Status = PortalStatus.Unknown }; }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested) { return new() { Status = PortalStatus.Unknown }; }
    }

    private static Uri? Web(Uri address) =>
        address.IsAbsoluteUri && (address.Scheme == Uri.UriSchemeHttp || address.Scheme == Uri.UriSchemeHttps) ? address : null;

    private static async Task<string> ReadPrefixAsync(HttpResponseMessage response, int limit, CancellationToken ct)
    {
        await using var stream = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        var buffer = new byte[limit + 1];
        var length = 0;
        int read;
        while (length < buffer.Length && (read = await stream.ReadAsync(buffer.AsMemory(length), ct).ConfigureAwait(false)) > 0)
            length += read;
        return Encoding.UTF8.GetString(buffer, 0, length);
    }

    private static Uri Service(string name, string fallback)
    {
        foreach (var entry in (Environment.GetEnvironmentVariable(Setting) ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            if (entry.StartsWith(name + "=", StringComparison.Ordinal)
                && Uri.TryCreate(entry[(name.Length + 1)..], UriKind.Absolute, out var address))
                return address;
        }
        return new Uri(fallback);
    }
}
