using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Dalneto.Core;

/// <summary>
/// Name resolution before the tunnel exists while the network guard holds the device: the system
/// resolver may be blocked then, so names go to DNS-over-HTTPS resolvers at fixed IP addresses
/// (their JSON API), and a provider's server names are written into its document as addresses.
/// </summary>
public static class DnsBootstrap
{
    /// <summary>Replaces the resolvers (space-separated DoH JSON links), e.g. with a stand-in on this machine.</summary>
    public const string ResolversVariable = "WELVIFEN_DOH_URLS";

    internal static IReadOnlyList<Uri> Resolvers =>
        Environment.GetEnvironmentVariable(ResolversVariable) is { Length: > 0 } configured
            ? [.. configured.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(u => new Uri(u))]
            : [new("https://1.1.1.1/dns-query"), new("https://8.8.8.8/resolve")];

    /// <summary>The A and AAAA addresses of the host from the first resolver that knows it; an IP literal is returned as is.</summary>
    public static async Task<IPAddress[]> ResolveAsync(string host, CancellationToken ct)
    {
        if (IPAddress.TryParse(host, out var literal)) return [literal];
        using var client = new HttpClient(new SocketsHttpHandler { UseProxy = false, ConnectTimeout = TimeSpan.FromSeconds(4) })
        { Timeout = TimeSpan.FromSeconds(6) };
        foreach (var resolver in Resolvers)
        {
            var found = new List<IPAddress>();
            try
            {
                foreach (var type in new[] { 1, 28 })
                {
                    var link = new UriBuilder(resolver) { Query = "name=" + Uri.EscapeDataString(host) + "&type=" + type }.Uri;
                    using var request = new HttpRequestMessage(HttpMethod.Get, link);
                    request.Headers.Accept.ParseAdd("application/dns-json");
                    using var response = await client.SendAsync(request, ct).ConfigureAwait(false);
                    if (!response.IsSuccessStatusCode) continue;
                    using var json = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
                    if (!json.RootElement.TryGetProperty("Answer", out var answers) || answers.ValueKind != JsonValueKind.Array) continue;
                    foreach (var answer in answers.EnumerateArray())
                        if (answer.TryGetProperty("type", out var kind) && kind.ValueKind == JsonValueKind.Number && kind.GetInt32() == type
                            && answer.TryGetProperty("data", out var data) && IPAddress.TryParse(data.GetString(), out var address))
                            found.Add(address);
                }
            }
            catch (Exception error) when (error is HttpRequestException or JsonException or InvalidOperationException
                || error is TaskCanceledException && !ct.IsCancellationRequested) { }
            if (found.Count > 0) return [.. found];
        }
        throw new ProfileException(L10n.Text("Не удалось определить адрес сервера."));
    }

    /// <summary>
    /// Replaces every server host name in the document's outbounds with an address from resolve
    /// (IPv4 first). TLS and REALITY keep presenting the name, and a WebSocket keeps sending it as Host.
    /// </summary>
    public static async Task<JsonNode> PrepareProviderAsync(JsonObject document, CancellationToken ct,
        Func<string, CancellationToken, Task<IPAddress[]>> resolve)
    {
        var resolved = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var outbound in (document["outbounds"] as JsonArray ?? []).OfType<JsonObject>())
        {
            var servers = outbound["settings"] is JsonObject settings ? (settings["vnext"] ?? settings["servers"]) as JsonArray : null;
            foreach (var server in (servers ?? []).OfType<JsonObject>())
            {
                if (XrayDocument.Text(server["address"]) is not { } host || Uri.CheckHostName(host) != UriHostNameType.Dns) continue;
                if (!resolved.TryGetValue(host, out var ip))
                {
                    var addresses = await resolve(host, ct).ConfigureAwait(false);
                    resolved[host] = ip = (addresses.OrderBy(a => a.AddressFamily == AddressFamily.InterNetwork ? 0 : 1).FirstOrDefault()
                        ?? throw new ProfileException(L10n.Text("Не удалось определить адрес сервера."))).ToString();
                }
                server["address"] = ip;
                if (outbound["streamSettings"] is not JsonObject stream) continue;
                foreach (var key in new[] { "tlsSettings", "realitySettings" })
                    if (stream[key] is JsonObject security && XrayDocument.Text(security["serverName"]) is null or "")
                        security["serverName"] = host;
                if (XrayDocument.Text(stream["security"]) is "tls" && stream["tlsSettings"] is null)
                    stream["tlsSettings"] = new JsonObject { ["serverName"] = host };
                if (stream["wsSettings"] is JsonObject ws && ws["host"] is null && ws["headers"]?["Host"] is null)
                {
                    if (ws["headers"] is not JsonObject headers) ws["headers"] = headers = new JsonObject();
                    headers["Host"] = host;
                }
            }
        }
        return document;
    }
}
