using System.Globalization;
using System.Net;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Dalneto.Core;

/// <summary>
/// The user's routing policy from the Routes page: domain and application rules, the DNS profile,
/// ad blocking, the health-check addresses and whether the rules also override a provider's own
/// JSON. It is kept in SavedState and in presets; Validate normalises it, and the Apply methods
/// write it into the engines' configurations on the next connect.
/// </summary>
public record NetworkPolicy
{
    internal const int MaximumDomains = 500, MaximumApplications = 100, MaximumHealthChecks = 2;
    private const string DnsTag = "dalneto-dns";
    /// <summary>AdGuard DNS, which filters advertising and trackers.</summary>
    private static readonly string[] AdvertisingDns = ["94.140.14.14", "94.140.15.15"];

    /// <summary>Up to two HTTPS addresses of the provider that answer 204; checked before the default probes.</summary>
    public List<string> HealthCheckUrls { get; init; } = [];
    public DnsProfile Dns { get; init; }
    /// <summary>The custom server: an IP address (plain DNS) or an HTTPS DoH link.</summary>
    public string? CustomDnsAddress { get; init; }
    /// <summary>The custom server's host as older saved states kept it; Validate moves it into CustomDnsAddress.</summary>
    public string? CustomDnsHost { get; init; }
    /// <summary>The IP at which a DoH link with a host name is reached, so the system DNS is not asked for it.</summary>
    public string? CustomDnsIp { get; init; }
    public bool BlockAdvertising { get; init; }
    /// <summary>Also apply the domain rules to a provider's own Xray JSON, ahead of its rules.</summary>
    public bool OverrideProviderSettings { get; init; }
    public List<AppRoute> Applications { get; init; } = [];
    public List<DomainRoute> Domains { get; init; } = [];

    /// <summary>Ad blocking or any DNS profile but the system's replaces the resolver.</summary>
    [JsonIgnore]
    public bool HasDnsOverride => BlockAdvertising || Dns != DnsProfile.System;

    /// <summary>
    /// Returns the normalised policy: missing lists become empty, domains are normalised, a later
    /// rule for the same domain or application (path, ignoring case) replaces an earlier one, and
    /// the custom DNS fields are kept only for the Custom profile. Anything invalid throws a
    /// ProfileException with a message for the user.
    /// </summary>
    public NetworkPolicy Validate()
    {
        var checks = (HealthCheckUrls ?? []).Select(u => u?.Trim() ?? "").Where(u => u.Length > 0)
            .Select(ValidateHealthCheck).Distinct().ToList();
        if (checks.Count > MaximumHealthChecks)
            throw new ProfileException(L10n.Text("Можно указать не больше двух адресов проверки."));
        if (!Enum.IsDefined(Dns)) throw new ProfileException(L10n.Text("Неизвестный профиль DNS."));
        var domains = LastWins((Domains ?? []).Select(rule => rule is not null && Enum.IsDefined(rule.Action)
            ? rule with { Domain = NormalizeDomain(rule.Domain) }
            : throw new ProfileException(L10n.Text("Повреждено правило для домена."))), r => r.Domain, StringComparer.Ordinal);
        var applications = LastWins((Applications ?? []).Select(rule => rule is not null && Enum.IsDefined(rule.Action)
            && !string.IsNullOrWhiteSpace(rule.Path) && Path.IsPathFullyQualified(rule.Path) && !rule.Path.Any(char.IsControl)
            ? rule : throw new ProfileException(L10n.Text("Повреждено правило для приложения."))), r => r.Path, StringComparer.OrdinalIgnoreCase);
        if (domains.Count > MaximumDomains || applications.Count > MaximumApplications)
            throw new ProfileException(L10n.Text("Слишком много правил маршрутизации."));
        string? address = null, ip = null;
        if (Dns == DnsProfile.Custom)
        {
            address = NormalizeDnsAddress(Blank(CustomDnsAddress) ?? LegacyAddress(Blank(CustomDnsHost)) ?? Blank(CustomDnsIp));
            if (Blank(CustomDnsIp) is { } given && !IPAddress.TryParse(address, out _))
                ip = IPAddress.TryParse(given, out var parsed) ? parsed.ToString()
                    : throw new ProfileException(L10n.Text("Укажите корректный IP для подключения к DoH."));
        }
        return this with
        {
            HealthCheckUrls = checks, Domains = domains, Applications = applications,
            CustomDnsAddress = address, CustomDnsIp = ip, CustomDnsHost = null
        };
    }

    /// <summary>
    /// Reduces user input to a lower-case ASCII domain: a pasted link gives its host, a leading
    /// "*." or dot and a trailing dot are dropped, and international names become punycode.
    /// </summary>
    public static string NormalizeDomain(string domain)
    {
        var value = (domain ?? "").Trim().ToLowerInvariant();
        if (value.Contains("://") && Uri.TryCreate(value, UriKind.Absolute, out var link)) value = link.Host;
        if (value.StartsWith("*.", StringComparison.Ordinal)) value = value[2..];
        value = value.Trim('.');
        try { value = new IdnMapping().GetAscii(value); }
        catch (ArgumentException) { value = ""; }
        if (value.Length is 0 or > 253 || IPAddress.TryParse(value, out _) || value.Split('.').Any(label =>
                label.Length is 0 or > 63 || label[0] == '-' || label[^1] == '-' ||
                !label.All(c => c is >= 'a' and <= 'z' or >= '0' and <= '9' or '-' or '_')))
            throw new ProfileException(L10n.Text("Введите домен, например example.com."));
        return value;
    }

    /// <summary>
    /// Applies the policy to a provider's own Xray document: the DNS override always when there is
    /// one, the domain rules only when the user overrides the provider's settings.
    /// </summary>
    public JsonNode ApplyProviderSource(JsonObject document)
    {
        if (OverrideProviderSettings) ApplyXrayRules(document);
        if (HasDnsOverride) ApplyXrayDns(document);
        return document;
    }

    /// <summary>Writes the domain rules and the DNS override into an Xray configuration built from a link.</summary>
    public void ApplyXray(JsonObject config, bool enableDomainSniffing)
    {
        ApplyXrayRules(config);
        if (HasDnsOverride) ApplyXrayDns(config);
        if (enableDomainSniffing) EnableDomainSniffing(config);
    }

    /// <summary>
    /// Lets the local inbounds read the domain from HTTP and TLS, for routing only, so domain rules
    /// also match connections that applications open by IP.
    /// </summary>
    public void EnableDomainSniffing(JsonObject config)
    {
        foreach (var inbound in (config["inbounds"] as JsonArray ?? []).OfType<JsonObject>())
            if (XrayDocument.Text(inbound["protocol"]) is "socks" or "http")
                inbound["sniffing"] = new JsonObject
                {
                    ["enabled"] = true, ["destOverride"] = new JsonArray("http", "tls"), ["routeOnly"] = true
                };
    }

    /// <summary>
    /// Writes the policy into a sing-box configuration: application rules always (only the device
    /// tunnel sees processes), domain rules unless a provider's JSON is used without the override,
    /// and the DNS override unless the provider's document already carries it. The rules follow the
    /// leading sniff/DNS rules and, for provider JSON, rule 0, which keeps the engine's own process
    /// off the tunnel.
    /// </summary>
    public void ApplyTunnel(JsonObject config, bool providerJson)
    {
        var outbounds = config["outbounds"] as JsonArray
            ?? throw new ProfileException(L10n.Text("В конфигурации нет исходящих соединений."));
        if (config["route"] is not JsonObject route) config["route"] = route = new JsonObject();
        if (route["rules"] is not JsonArray rules) route["rules"] = rules = new JsonArray();
        var proxy = XrayDocument.Text(route["final"]) ?? outbounds.OfType<JsonObject>()
            .Where(o => XrayDocument.Text(o["type"]) is not ("direct" or "block" or "dns"))
            .Select(o => XrayDocument.Text(o["tag"])).FirstOrDefault(t => t is not null)
            ?? throw new ProfileException(L10n.Text("В конфигурации нет исходящих соединений."));
        var index = 0;
        while (index < rules.Count && XrayDocument.Text(rules[index]?["action"]) is "sniff" or "hijack-dns" or "resolve") index++;
        if (providerJson) index = Math.Max(index, Math.Min(1, rules.Count));
        JsonObject Rule(string key, IEnumerable<string> values, RouteAction action)
        {
            var rule = new JsonObject { [key] = new JsonArray(values.Select(v => (JsonNode)v).ToArray()) };
            if (action == RouteAction.Block) rule["action"] = "reject";
            else rule["outbound"] = action == RouteAction.Direct ? Tag(outbounds, "type", "direct", "direct") : proxy;
            return rule;
        }
        foreach (var group in Merge(Applications.Select(r => (r.Path, r.Action))))
            rules.Insert(index++, Rule("process_path", group.Values, group.Action));
        if (!providerJson || OverrideProviderSettings)
            foreach (var group in Merge(BySpecificity()))
                rules.Insert(index++, Rule("domain_suffix", group.Values, group.Action));
        if (!HasDnsOverride || providerJson) return;
        if (config["dns"] is not JsonObject dns) config["dns"] = dns = new JsonObject();
        if (dns["servers"] is not JsonArray servers) dns["servers"] = servers = new JsonArray();
        var (url, host, ip) = DnsServers().First();
        var server = new JsonObject { ["tag"] = DnsTag, ["detour"] = proxy };
        if (!url.StartsWith("https://", StringComparison.Ordinal)) { server["type"] = "udp"; server["server"] = url; }
        else
        {
            var link = new Uri(url);
            server["type"] = "https";
            server["server"] = ip ?? host;
            server["server_port"] = link.Port;
            server["path"] = link.AbsolutePath;
            server["tls"] = new JsonObject { ["enabled"] = true, ["server_name"] = host };
            if (ip is null && Uri.CheckHostName(host) == UriHostNameType.Dns)
            {
                // A DoH host name without a given IP is resolved once through the system resolver.
                server["domain_resolver"] = DnsTag + "-bootstrap";
                servers.Add(new JsonObject { ["tag"] = DnsTag + "-bootstrap", ["type"] = "local" });
            }
        }
        servers.Insert(0, server);
        dns["final"] = DnsTag;
    }

    private void ApplyXrayRules(JsonObject config)
    {
        if (Domains.Count == 0) return;
        var outbounds = config["outbounds"] as JsonArray
            ?? throw new ProfileException(L10n.Text("В конфигурации нет исходящих соединений."));
        if (config["routing"] is not JsonObject routing) config["routing"] = routing = new JsonObject();
        if (routing["rules"] is not JsonArray rules) routing["rules"] = rules = new JsonArray();
        // Xray's default route is its first outbound: "through the VPN".
        if (outbounds.FirstOrDefault() is not JsonObject first)
            throw new ProfileException(L10n.Text("В конфигурации нет исходящих соединений."));
        var proxy = XrayDocument.Text(first["tag"]);
        if (proxy is null) first["tag"] = proxy = "proxy";
        var index = 0;
        foreach (var group in Merge(BySpecificity()))
            rules.Insert(index++, new JsonObject
            {
                ["type"] = "field",
                ["domain"] = new JsonArray(group.Values.Select(d => (JsonNode)("domain:" + d)).ToArray()),
                ["outboundTag"] = group.Action switch
                {
                    RouteAction.Direct => Tag(outbounds, "protocol", "freedom", "direct"),
                    RouteAction.Block => Tag(outbounds, "protocol", "blackhole", "block"),
                    _ => proxy
                }
            });
    }

    private void ApplyXrayDns(JsonObject config)
    {
        var servers = new JsonArray();
        var hosts = new JsonObject();
        foreach (var (url, host, ip) in DnsServers())
        {
            servers.Add(url);
            if (ip is not null) hosts[host] = ip;
        }
        var dns = new JsonObject { ["servers"] = servers };
        if (hosts.Count > 0) dns["hosts"] = hosts;
        config["dns"] = dns;
        // Direct connections resolve through the chosen server as well.
        foreach (var outbound in (config["outbounds"] as JsonArray ?? []).OfType<JsonObject>())
            if (XrayDocument.Text(outbound["protocol"]) == "freedom")
            {
                if (outbound["settings"] is not JsonObject settings) outbound["settings"] = settings = new JsonObject();
                settings["domainStrategy"] ??= "UseIP";
            }
    }

    /// <summary>The resolvers in order: a plain DNS IP or a DoH link, its host, and the IP given for that host.</summary>
    private IEnumerable<(string Url, string Host, string? Ip)> DnsServers()
    {
        if (BlockAdvertising) return AdvertisingDns.Select(a => (a, a, (string?)null));
        var url = Dns switch
        {
            DnsProfile.Cloudflare => "https://1.1.1.1/dns-query",
            DnsProfile.Google => "https://8.8.8.8/dns-query",
            DnsProfile.Quad9 => "https://9.9.9.9/dns-query",
            DnsProfile.Custom => CustomDnsAddress ?? throw new ProfileException(L10n.Text("Укажите IP DNS-сервера или HTTPS-ссылку DoH.")),
            _ => throw new InvalidOperationException()
        };
        var host = url.StartsWith("https://", StringComparison.Ordinal) ? new Uri(url).IdnHost : url;
        return [(url, host, CustomDnsIp)];
    }

    /// <summary>Domain rules with the most specific (most labels) first, so a subdomain's rule wins over its parent's.</summary>
    private IEnumerable<(string, RouteAction)> BySpecificity() =>
        Domains.OrderByDescending(r => r.Domain.Count(c => c == '.')).Select(r => (r.Domain, r.Action));

    /// <summary>Neighbouring rules with the same action become one rule with several values.</summary>
    private static IEnumerable<(List<string> Values, RouteAction Action)> Merge(IEnumerable<(string Value, RouteAction Action)> rules)
    {
        List<string>? values = null;
        var action = RouteAction.Proxy;
        foreach (var (value, next) in rules)
        {
            if (values is not null && next == action) { values.Add(value); continue; }
            if (values is not null) yield return (values, action);
            (values, action) = ([value], next);
        }
        if (values is not null) yield return (values, action);
    }

    /// <summary>The tag of the first outbound of the given kind, tagging it or adding one when needed.</summary>
    private static string Tag(JsonArray outbounds, string kindKey, string kind, string fallback)
    {
        var found = outbounds.OfType<JsonObject>().FirstOrDefault(o => XrayDocument.Text(o[kindKey]) == kind);
        if (found is null) outbounds.Add(found = new JsonObject { ["tag"] = fallback, [kindKey] = kind });
        var tag = XrayDocument.Text(found["tag"]);
        if (tag is null) found["tag"] = tag = "dalneto-" + fallback;
        return tag;
    }

    private static List<T> LastWins<T>(IEnumerable<T> rules, Func<T, string> key, StringComparer comparer) =>
        rules.Reverse().DistinctBy(key, comparer).Reverse().ToList();

    private static string ValidateHealthCheck(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps && uri.UserInfo.Length == 0
            && uri.Query.Length == 0 && uri.Fragment.Length == 0 && uri.Host.Length > 0
            ? uri.AbsoluteUri
            : throw new ProfileException(L10n.Format("Адрес проверки должен быть HTTPS-ссылкой без ключей и параметров: {0}", url));

    private static string NormalizeDnsAddress(string? value)
    {
        if (value is null) throw new ProfileException(L10n.Text("Укажите IP DNS-сервера или HTTPS-ссылку DoH."));
        if (IPAddress.TryParse(value, out var ip)) return ip.ToString();
        if (Uri.TryCreate(value, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps && uri.UserInfo.Length == 0
            && uri.Query.Length == 0 && uri.Fragment.Length == 0 && uri.Host.Length > 0)
            return uri.AbsolutePath == "/" ? new Uri(uri, "/dns-query").AbsoluteUri : uri.AbsoluteUri;
        throw new ProfileException(L10n.Text("DNS должен быть IP-адресом или HTTPS-ссылкой DoH."));
    }

    /// <summary>Older states kept a DoH server's bare host name; it stands for the standard DoH path on it.</summary>
    private static string? LegacyAddress(string? host) =>
        host is null || IPAddress.TryParse(host, out _) || host.Contains("://") ? host : "https://" + host + "/dns-query";

    private static string? Blank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
