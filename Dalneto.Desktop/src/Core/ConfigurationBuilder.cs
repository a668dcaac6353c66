/*
 * Produces Xray's configuration as a JsonObject from a ServerProfile. A provider's Xray JSON is
 * parsed, checked for at least one outbound, and has its inbounds swapped for the local ones, with
 * the provider's own socks and http tags reused. Any other profile gets a fresh document: local
 * inbounds, a "proxy" outbound built by Outbound and Stream from the profile's fields, "direct"
 * and "block" outbounds, and empty routing rules. Outbound and Stream throw ProfileException on
 * missing fields or an unsupported protocol, transport or security, and Serialize turns the
 * finished object into compact text.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Dalneto.Core;

/// <summary>
/// Builds the engines' configurations. This part builds Xray's: the local SOCKS inbound (with a
/// user and password) and, for the system proxy, an HTTP inbound, both on 127.0.0.1, and the
/// outbound to the server from a share link's fields; a provider's own Xray JSON keeps its
/// outbounds, routing and DNS and gets the local inbounds in place of its own.
/// </summary>
public static partial class ConfigurationBuilder
{
    /// <summary>
    /// Built once and shared by every Serialize call.
    /// </summary>
    private static readonly JsonSerializerOptions Compact = new() { WriteIndented = false };

    /// <param name="serverAddress">The resolved address of a link profile's server, used in place of its host name.</param>
    /// <param name="httpPort">The HTTP inbound's port, or null for none.</param>
    public static JsonObject Xray(ServerProfile profile, int socksPort, string user, string password, string? serverAddress, int? httpPort)
    {
        // This branch ignores serverAddress and the link fields; the provider's document supplies
        // the servers.
        if (profile.IsXrayJson)
        {
            var document = XrayDocument.Read(profile.XrayJson);
            // The pattern needs a non-empty array, so a missing, non-array or empty outbounds all
            // throw.
            if (document["outbounds"] is not JsonArray { Count: > 0 })
                throw new ProfileException(L10n.Text("В конфигурации нет исходящих соединений."));
            // Provider rules that name the provider's own inbounds keep matching the local ones.
            var previous = (document["inbounds"] as JsonArray ?? []).OfType<JsonObject>().ToArray();
            // Takes the first inbound of that protocol that has a tag. A provider socks inbound
            // tagged "in-1" gives "in-1"; with no socks inbound the result is "socks-in".
            string TagOf(string protocol, string fallback) => previous
                .Where(i => XrayDocument.Text(i["protocol"]) == protocol)
                .Select(i => XrayDocument.Text(i["tag"])).FirstOrDefault(t => t is not null) ?? fallback;
            // The whole array is replaced, so provider inbounds of any other protocol are dropped.
            document["inbounds"] = Inbounds(TagOf("socks", "socks-in"), TagOf("http", "http-in"), socksPort, user, password, httpPort);
            return document;
        }
        // Outbound dials serverAddress when it is given, but Stream still takes the Host header
        // and TLS name from p.Host.
        return new JsonObject
        {
            ["log"] = new JsonObject { ["loglevel"] = "warning" },
            ["inbounds"] = Inbounds("socks-in", "http-in", socksPort, user, password, httpPort),
            ["outbounds"] = new JsonArray(
                Outbound(profile, serverAddress ?? profile.Host),
                new JsonObject { ["tag"] = "direct", ["protocol"] = "freedom" },
                new JsonObject { ["tag"] = "block", ["protocol"] = "blackhole" }),
            ["routing"] = new JsonObject { ["domainStrategy"] = "AsIs", ["rules"] = new JsonArray() }
        };
    }

    /// <summary>The configuration as the engine reads it from standard input: compact JSON.</summary>
    public static string Serialize(JsonObject config) => config.ToJsonString(Compact);

    /// <summary>
    /// There is always a password-protected SOCKS inbound with UDP on, and both inbounds listen on
    /// loopback only.
    /// </summary>
    private static JsonArray Inbounds(string socksTag, string httpTag, int socksPort, string user, string password, int? httpPort)
    {
        var inbounds = new JsonArray(new JsonObject
        {
            ["tag"] = socksTag, ["listen"] = "127.0.0.1", ["port"] = socksPort, ["protocol"] = "socks",
            ["settings"] = new JsonObject
            {
                ["auth"] = "password", ["udp"] = true, ["ip"] = "127.0.0.1",
                ["accounts"] = new JsonArray(new JsonObject { ["user"] = user, ["pass"] = password })
            }
        });
        // The HTTP inbound exists only when a port is given, and it has no accounts.
        if (httpPort is { } port)
            inbounds.Add(new JsonObject { ["tag"] = httpTag, ["listen"] = "127.0.0.1", ["port"] = port, ["protocol"] = "http" });
        return inbounds;
    }

    private static JsonObject Outbound(ServerProfile p, string address)
    {
        // A blank address, a port outside 1..65535 or an empty credential is rejected before any
        // protocol is looked at.
        if (string.IsNullOrWhiteSpace(address) || p.Port is < 1 or > 65535 || string.IsNullOrEmpty(p.Credential))
            throw new ProfileException(L10n.Text("В профиле сервера не хватает адреса, порта или ключа."));
        var server = new JsonObject { ["address"] = address, ["port"] = p.Port };
        JsonObject settings;
        switch (p.Protocol)
        {
            case "vless":
                // VLESS encryption defaults to "none", and flow is written only when it is
                // non-empty.
                var user = new JsonObject { ["id"] = p.Credential, ["encryption"] = Or(p.Method, "none") };
                if (p.Flow.Length > 0) user["flow"] = p.Flow;
                server["users"] = new JsonArray(user);
                settings = new JsonObject { ["vnext"] = new JsonArray(server) };
                break;
            case "vmess":
                // alterId is fixed at 0, and security defaults to "auto".
                server["users"] = new JsonArray(new JsonObject { ["id"] = p.Credential, ["alterId"] = 0, ["security"] = Or(p.Method, "auto") });
                settings = new JsonObject { ["vnext"] = new JsonArray(server) };
                break;
            case "trojan":
                server["password"] = p.Credential;
                settings = new JsonObject { ["servers"] = new JsonArray(server) };
                break;
            case "shadowsocks":
                // Shadowsocks has no default cipher, so an empty method is rejected.
                if (p.Method.Length == 0) throw new ProfileException(L10n.Text("В профиле Shadowsocks не указан шифр."));
                server["method"] = p.Method;
                server["password"] = p.Credential;
                settings = new JsonObject { ["servers"] = new JsonArray(server) };
                break;
            default:
                throw new ProfileException(L10n.Format("Протокол {0} не поддерживается.", p.Protocol));
        }
        // The profile's protocol string goes straight into Xray's protocol, so only the four cases
        // above can reach this line.
        return new JsonObject { ["tag"] = "proxy", ["protocol"] = p.Protocol, ["settings"] = settings, ["streamSettings"] = Stream(p) };
    }

    private static JsonObject Stream(ServerProfile p)
    {
        // The address may be the server's resolved IP, so the HTTP host and the TLS name default to
        // the host name from the link.
        var host = Or(p.HostHeader, p.Host);
        // With Network and Security both empty, the result is plain TCP with no TLS.
        var network = Or(p.Network, "tcp");
        var security = Or(p.Security, "none");
        var stream = new JsonObject { ["network"] = network, ["security"] = security };
        switch (network)
        {
            // Plain TCP needs no transport settings; each other transport falls back to path "/"
            // when none is given.
            case "tcp": break;
            case "ws":
                stream["wsSettings"] = new JsonObject { ["path"] = Or(p.Path, "/"), ["headers"] = new JsonObject { ["Host"] = host } };
                break;
            case "grpc":
                // The gRPC service name is copied as is, even when empty.
                stream["grpcSettings"] = new JsonObject { ["serviceName"] = p.ServiceName };
                break;
            case "http":
                stream["httpSettings"] = new JsonObject { ["path"] = Or(p.Path, "/"), ["host"] = new JsonArray(host) };
                break;
            case "xhttp":
                stream["xhttpSettings"] = new JsonObject { ["path"] = Or(p.Path, "/"), ["host"] = host };
                break;
            default:
                throw new ProfileException(L10n.Format("Транспорт {0} не поддерживается.", network));
        }
        // An explicit ServerName wins. Otherwise the host is used only when it is a DNS name, so
        // an IP-literal host gives an empty name.
        var serverName = Or(p.ServerName, Uri.CheckHostName(p.Host) == UriHostNameType.Dns ? p.Host : "");
        switch (security)
        {
            case "none": break;
            case "tls":
                var tls = new JsonObject { ["allowInsecure"] = p.AllowInsecure };
                // TLS leaves out an empty server name, while REALITY below always writes it, even
                // when empty.
                if (serverName.Length > 0) tls["serverName"] = serverName;
                if (p.Fingerprint.Length > 0) tls["fingerprint"] = p.Fingerprint;
                // "h2, http/1.1," becomes ["h2","http/1.1"]: the pieces are trimmed and empty ones
                // dropped.
                if (p.Alpn.Length > 0)
                    tls["alpn"] = new JsonArray(p.Alpn.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                        .Select(a => (JsonNode)a).ToArray());
                stream["tlsSettings"] = tls;
                break;
            case "reality":
                // REALITY needs a public key; the fingerprint defaults to "chrome".
                if (p.PublicKey.Length == 0) throw new ProfileException(L10n.Text("В профиле REALITY нет открытого ключа."));
                stream["realitySettings"] = new JsonObject
                {
                    ["serverName"] = serverName, ["fingerprint"] = Or(p.Fingerprint, "chrome"),
                    ["publicKey"] = p.PublicKey, ["shortId"] = p.ShortId, ["spiderX"] = p.SpiderX
                };
                break;
            default:
                throw new ProfileException(L10n.Format("Защита {0} не поддерживается.", security));
        }
        return stream;
    }

    /// <summary>
    /// Null and empty count as missing, but whitespace is kept as a value.
    /// </summary>
    private static string Or(string? value, string fallback) => string.IsNullOrEmpty(value) ? fallback : value;
}
