/*
 * Turns subscription text into checked server profiles. Parse first unwraps base64, then reads the
 * text either as Xray JSON documents or as one share link per line. Each link goes through a
 * per-scheme reader and then ValidateProfile, which normalizes the fields and enforces the allowed
 * protocols, transports, security modes and ciphers. Every path ends in Describe, which sets the
 * Id from a truncated SHA-256 of an identity string, so equal connections collapse under
 * DistinctBy. A balanced Xray document becomes an automatic group whose members are single-server
 * copies of it. Parse turns per-line or per-document ProfileExceptions into warnings and throws
 * only when no server is left.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Dalneto.Core;

/// <summary>
/// Reads a subscription's servers: share links (vless://, vmess://, trojan://, ss://) one per line,
/// plain or base64-wrapped, or a provider's Xray JSON document (one object or an array of them).
/// Every profile leaves through ValidateProfile, which also checks the profiles read back from disk.
/// </summary>
public static class SubscriptionParser
{
    /// <summary>
    /// Limit on the servers kept after deduplication; Automatic also uses it as the largest allowed
    /// group.
    /// </summary>
    public const int MaxServers = 1000;
    /// <summary>
    /// Limit for text that Unwrap will try as base64 and for the stored JSON of an Xray document.
    /// </summary>
    const int MaxDocumentChars = 2 * 1024 * 1024;
    /// <summary>
    /// These are the allowed values after aliasing in ValidateProfile: empty and "raw" become tcp,
    /// "h2" becomes http and "splithttp" becomes xhttp before the check.
    /// </summary>
    static readonly string[] Networks = ["tcp", "ws", "grpc", "http", "xhttp"];
    static readonly string[] Securities = ["none", "tls", "reality"];
    /// <summary>
    /// The empty string means no flow; only vless keeps its flow, and every other protocol has it
    /// cleared before this list is checked.
    /// </summary>
    static readonly string[] Flows = ["", "xtls-rprx-vision", "xtls-rprx-vision-udp443"];
    static readonly string[] VmessMethods = ["auto", "none", "zero", "aes-128-gcm", "chacha20-poly1305"];
    static readonly string[] ShadowsocksMethods = ["aes-128-gcm", "aes-256-gcm", "chacha20-poly1305", "chacha20-ietf-poly1305",
        "xchacha20-poly1305", "xchacha20-ietf-poly1305", "2022-blake3-aes-128-gcm", "2022-blake3-aes-256-gcm", "2022-blake3-chacha20-poly1305"];

    public static ImportResult Parse(string content)
    {
        // Null content counts as empty, and empty text yields no servers, so Parse throws the "no
        // supported servers" error.
        var text = Unwrap(content ?? "");
        var servers = new List<ServerProfile>();
        var warnings = new List<string>();
        // Only the first character picks the format; text starting with an object or array is
        // JSON, and anything else is share links.
        if (text.StartsWith('{') || text.StartsWith('['))
            ReadDocuments(text, servers, warnings);
        else
        {
            // Splitting on '\n' alone leaves a '\r' on CRLF lines, and the Trim below removes it.
            var lines = text.Split('\n');
            for (var i = 0; i < lines.Length; i++)
            {
                var line = lines[i].Trim();
                // Blank lines and '#' comment lines are skipped without a warning.
                if (line.Length == 0 || line.StartsWith('#')) continue;
                // A broken line costs only itself; the warning names the line, never its content,
                // because links carry credentials.
                try { servers.Add(ParseLink(line)); }
                catch (ProfileException error) { warnings.Add(L10n.Format("Строка {0}: {1}", i + 1, error.Message)); }
            }
        }
        // The Id is the hash of the connection itself, so a repeated server is kept once.
        var unique = servers.DistinctBy(p => p.Id).ToList();
        // The cut comes after deduplication, so repeats don't use up the limit; with 1200 unique
        // servers, the first 1000 in input order are kept and a warning is added.
        if (unique.Count > MaxServers)
        {
            warnings.Add(L10n.Format("В подписке {0} серверов; загружены первые {1}.", unique.Count, MaxServers));
            unique = unique.Take(MaxServers).ToList();
        }
        // When nothing is left, the first warning becomes the error, so a one-link subscription
        // reports that link's own problem rather than a generic message.
        if (unique.Count == 0)
            throw new ProfileException(warnings.FirstOrDefault() ?? L10n.Text("В подписке нет поддерживаемых серверов."));
        return new ImportResult { Servers = unique, Warnings = warnings };
    }

    /// <summary>
    /// Checks a profile and derives everything that follows from its connection fields (Id, names,
    /// country, description, addresses), so a profile read from disk ends up exactly as parsed.
    /// </summary>
    public static ServerProfile ValidateProfile(ServerProfile profile)
    {
        if (profile is null) throw Broken();
        var name = SubscriptionMetadata.Clean(profile.Name, 200);
        // The group check comes before the document check because a group can also carry a
        // balanced document, which Automatic passes on to Document.
        if (profile.IsAutomatic) return Automatic(profile, name);
        if (profile.IsXrayJson) return Document(profile, name);
        // Field rejects over-long values and control characters outright, so these lengths are
        // hard limits, not truncation.
        var protocol = Field(profile.Protocol, 16).ToLowerInvariant();
        // Brackets are stripped, so "[2001:db8::1]" is checked and stored bare; Endpoint adds them
        // back.
        var host = Field(profile.Host, 255).Trim('[', ']');
        if (Uri.CheckHostName(host) is not (UriHostNameType.Dns or UriHostNameType.IPv4 or UriHostNameType.IPv6))
            throw new ProfileException(L10n.Text("некорректный адрес сервера"));
        if (profile.Port is < 1 or > 65535) throw new ProfileException(L10n.Text("некорректный порт"));
        var credential = Field(profile.Credential, 512);
        var method = Field(profile.Method, 64).ToLowerInvariant();
        var flow = Field(profile.Flow, 64).ToLowerInvariant();
        var network = Field(profile.Network, 16).ToLowerInvariant() switch { "" or "raw" => "tcp", "h2" => "http", "splithttp" => "xhttp", var n => n };
        var security = Field(profile.Security, 16).ToLowerInvariant() switch { "" => "none", var s => s };
        if (!Networks.Contains(network)) throw new ProfileException(L10n.Format("транспорт {0} не поддерживается", network));
        if (!Securities.Contains(security)) throw new ProfileException(L10n.Format("защита {0} не поддерживается", security));
        switch (protocol)
        {
            case "vless" or "vmess":
                // Only the hyphenated 36-character form is accepted. Reformatting stores it
                // lowercase, so upper- and lowercase spellings of the same UUID give one identity.
                if (!Guid.TryParseExact(credential, "D", out var id)) throw new ProfileException(L10n.Text("некорректный идентификатор пользователя"));
                credential = id.ToString("D");
                // A missing encryption value defaults by protocol: vless must end up "none", and
                // vmess defaults to "auto" and must be one of VmessMethods.
                method = method.Length > 0 ? method : protocol == "vless" ? "none" : "auto";
                if (protocol == "vless" ? method != "none" : !VmessMethods.Contains(method))
                    throw new ProfileException(L10n.Format("шифрование {0} не поддерживается", method));
                break;
            case "trojan":
                if (credential.Length == 0) throw new ProfileException(L10n.Text("не указан пароль"));
                // Trojan has no method, so any value read from the link is dropped and the
                // identity stays the same.
                method = "";
                break;
            case "shadowsocks":
                if (credential.Length == 0) throw new ProfileException(L10n.Text("не указан пароль"));
                if (!ShadowsocksMethods.Contains(method)) throw new ProfileException(L10n.Format("шифр {0} не поддерживается", method));
                // Shadowsocks is accepted only as plain tcp with no TLS or Reality layer.
                if (network != "tcp" || security != "none") throw new ProfileException(L10n.Text("Shadowsocks поддерживается только без транспорта"));
                break;
            default:
                throw new ProfileException(L10n.Text("неподдерживаемый протокол"));
        }
        // Clearing the flow first means a stray flow on trojan or vmess is dropped rather than
        // rejected.
        if (protocol != "vless") flow = "";
        if (!Flows.Contains(flow)) throw new ProfileException(L10n.Format("режим {0} не поддерживается", flow));
        var publicKey = Field(profile.PublicKey, 64);
        var shortId = Field(profile.ShortId, 16).ToLowerInvariant();
        // Reality needs vless or trojan and a public key. An empty short id still passes, because
        // All is true on an empty string.
        if (security == "reality" && (protocol is not ("vless" or "trojan") || publicKey.Length == 0 || !shortId.All(char.IsAsciiHexDigit)))
            throw new ProfileException(L10n.Text("неполные параметры Reality"));
        // The copy holds the normalized profile. Every text field passes through Field, and the
        // document and group fields are cleared, so a plain profile never keeps leftover JSON or
        // members.
        var p = profile with
        {
            Name = name, Protocol = protocol, Host = host, Credential = credential, Method = method, Flow = flow,
            Network = network, Security = security, Path = Field(profile.Path, 1024), HostHeader = Field(profile.HostHeader, 255),
            ServiceName = Field(profile.ServiceName, 255), ServerName = Field(profile.ServerName, 255),
            Fingerprint = Field(profile.Fingerprint, 32).ToLowerInvariant(), Alpn = Field(profile.Alpn, 64),
            PublicKey = publicKey, ShortId = shortId, SpiderX = Field(profile.SpiderX, 1024),
            IsXrayJson = false, XrayJson = "", IsAutomatic = false, Members = []
        };
        // The identity joins every connection field with newlines, with the host lowercased. The
        // name is left out, so two links that differ only after '#' share an Id and Parse keeps
        // the first.
        var identity = string.Join('\n', p.Protocol, p.Host.ToLowerInvariant(), p.Port, p.Credential, p.Method, p.Flow, p.Network,
            p.Path, p.HostHeader, p.ServiceName, p.Security, p.ServerName, p.Fingerprint, p.Alpn, p.PublicKey, p.ShortId, p.SpiderX, p.AllowInsecure);
        // Shadowsocks shows its cipher because its transport and security are fixed; the others
        // read like "VLESS · ws · tls".
        var label = protocol switch { "vless" => "VLESS", "vmess" => "VMess", "trojan" => "Trojan", _ => "Shadowsocks" };
        return Describe(p, [Endpoint(host, p.Port)], identity,
            protocol == "shadowsocks" ? $"{label} · {method}" : $"{label} · {network} · {security}");
    }

    /// <summary>Base64-wrapped text (standard or URL alphabet) is unwrapped; anything else is returned trimmed.</summary>
    internal static string Unwrap(string text)
    {
        // Whitespace is trimmed around the byte-order mark on both sides, so a mark with spaces
        // before or after it is still removed.
        text = text.Trim().Trim('\uFEFF').Trim();
        // Text that already looks like JSON or links is not decoded, and neither is oversized
        // text.
        if (text.Length == 0 || text.Length > MaxDocumentChars || text.StartsWith('{') || text.StartsWith('[') || text.Contains("://"))
            return text;
        // When decoding fails, the trimmed input is returned, so the line parser still reports it
        // line by line.
        return DecodeBase64(text)?.Trim() ?? text;
    }

    internal static string? DecodeBase64(string value)
    {
        // Whitespace, including line breaks in wrapped base64, and trailing '=' are removed, and
        // '-' and '_' are mapped to '+' and '/', so both alphabets decode alike.
        var compact = new string(value.Where(c => !char.IsWhiteSpace(c)).ToArray()).TrimEnd('=').Replace('-', '+').Replace('_', '/');
        // A length of 1 mod 4 can't be base64, because one leftover character holds fewer than 8
        // bits.
        if (compact.Length == 0 || compact.Length % 4 == 1) return null;
        // Padding restores a multiple of four: length 10 gets (4 - 2) % 4 = 2 '=' signs, and
        // length 12 gets none.
        compact = compact.PadRight(compact.Length + (4 - compact.Length % 4) % 4, '=');
        // The buffer holds the largest possible output, and length reports the real byte count,
        // which is smaller when padding was added.
        var bytes = new byte[compact.Length * 3 / 4];
        if (!Convert.TryFromBase64String(compact, bytes, out var length)) return null;
        try
        {
            // The strict decoder throws on invalid UTF-8, so binary data that happens to be valid
            // base64 is rejected; so is text that contains NUL characters.
            var decoded = new UTF8Encoding(false, true).GetString(bytes, 0, length);
            return decoded.Contains('\0') ? null : decoded;
        }
        catch (DecoderFallbackException) { return null; }
    }

    static ServerProfile ParseLink(string link)
    {
        if (link.Length > 8192) throw new ProfileException(L10n.Text("слишком длинная ссылка"));
        // split > 0 needs a non-empty scheme, so a link that begins with "://" falls through to
        // the unsupported case.
        var split = link.IndexOf("://", StringComparison.Ordinal);
        var body = split > 0 ? link[(split + 3)..] : "";
        // The readers only map fields. Every check lives in ValidateProfile, so links and profiles
        // loaded from disk meet the same rules.
        return ValidateProfile((split > 0 ? link[..split].ToLowerInvariant() : "") switch
        {
            "vless" => FromUrl(body, "vless", "none"),
            "trojan" => FromUrl(body, "trojan", "tls"),
            "vmess" => FromVmess(body),
            "ss" => FromShadowsocks(body),
            _ => throw new ProfileException(L10n.Text("неподдерживаемый тип ссылки")),
        });
    }

    /// <summary>
    /// Reads user@host:port?query#name for vless and trojan; a missing query key reads as "", and
    /// the protocol's default applies when security is absent.
    /// </summary>
    static ServerProfile FromUrl(string body, string protocol, string defaultSecurity)
    {
        var (authority, query, name) = Split(body);
        var (user, host, port) = Address(authority);
        string Get(string key) => query.TryGetValue(key, out var value) ? value : "";
        // An HTTP header disguise is refused here because the profile has no field to hold it.
        if (Get("headerType") == "http") throw new ProfileException(L10n.Text("маскировка под HTTP не поддерживается"));
        // Where two keys can hold one value, sni wins over peer and allowInsecure over insecure;
        // only the exact texts "1" and "true" switch insecure mode on.
        return new ServerProfile
        {
            Protocol = protocol, Name = name, Host = host, Port = port, Credential = user,
            Method = protocol == "vless" ? Get("encryption") : "", Flow = Get("flow"),
            Network = Get("type") is { Length: > 0 } network ? network : "tcp",
            Path = Get("path"), HostHeader = Get("host"), ServiceName = Get("serviceName"),
            Security = Get("security") is { Length: > 0 } security ? security : defaultSecurity,
            ServerName = Get("sni") is { Length: > 0 } sni ? sni : Get("peer"),
            Fingerprint = Get("fp"), Alpn = Get("alpn"), PublicKey = Get("pbk"), ShortId = Get("sid"), SpiderX = Get("spx"),
            AllowInsecure = (Get("allowInsecure") is { Length: > 0 } insecure ? insecure : Get("insecure")) is "1" or "true",
        };
    }

    static ServerProfile FromVmess(string body)
    {
        JsonObject link;
        // A null decode becomes "", which JsonNode.Parse rejects, so bad base64, bad JSON and
        // non-object JSON all give the same error.
        try { link = JsonNode.Parse(DecodeBase64(body.Split('#')[0]) ?? "") as JsonObject ?? throw new JsonException(); }
        catch (JsonException) { throw new ProfileException(L10n.Text("vmess-ссылка не читается")); }
        // String values come back trimmed, and numbers or booleans come back as their JSON text,
        // so a port written as 443 or "443" reads the same; an absent key gives "".
        string Get(string key) => link[key] is JsonValue value
            ? value.TryGetValue<string>(out var text) ? text.Trim() : value.ToJsonString() : "";
        // Only a numeric alterId above zero is refused; zero, a missing value or a non-number
        // pass.
        if (int.TryParse(Get("aid"), out var alterId) && alterId > 0)
            throw new ProfileException(L10n.Text("vmess с alterId не поддерживается"));
        if (Get("type") == "http") throw new ProfileException(L10n.Text("маскировка под HTTP не поддерживается"));
        var network = Get("net") is { Length: > 0 } net ? net : "tcp";
        return new ServerProfile
        {
            Protocol = "vmess", Name = Get("ps"), Host = Get("add"),
            Port = int.TryParse(Get("port"), NumberStyles.None, CultureInfo.InvariantCulture, out var port) ? port : 0,
            Credential = Get("id"), Method = Get("scy"), Network = network, HostHeader = Get("host"),
            // vmess links carry the gRPC service name in "path".
            Path = network == "grpc" ? "" : Get("path"), ServiceName = network == "grpc" ? Get("path") : "",
            Security = Get("tls") is { Length: > 0 } tls ? tls : "none", ServerName = Get("sni"), Fingerprint = Get("fp"),
            Alpn = Get("alpn"), PublicKey = Get("pbk"), ShortId = Get("sid"), SpiderX = Get("spx"),
            AllowInsecure = Get("allowInsecure") is "1" or "true",
        };
    }

    static ServerProfile FromShadowsocks(string body)
    {
        var (authority, query, name) = Split(body);
        // Any plugin parameter is refused because the profile has no field for it.
        if (query.ContainsKey("plugin")) throw new ProfileException(L10n.Text("плагины Shadowsocks не поддерживаются"));
        // SIP002 keeps the address outside the base64 part; the older form wraps all of it.
        if (!authority.Contains('@')) authority = DecodeBase64(authority) ?? throw Broken();
        var (user, host, port) = Address(authority);
        // The SIP002 user part is either plain "method:password", such as "aes-256-gcm:pw", or
        // base64 of it.
        var secret = user.Contains(':') ? user : DecodeBase64(user) ?? throw Broken();
        var colon = secret.IndexOf(':');
        // The split is at the first colon, so the password may contain colons. An empty method
        // fails here, while an empty password fails later in ValidateProfile.
        if (colon <= 0) throw new ProfileException(L10n.Text("не указан шифр или пароль"));
        return new ServerProfile
        {
            Protocol = "shadowsocks", Name = name, Host = host, Port = port,
            Method = secret[..colon], Credential = secret[(colon + 1)..],
        };
    }

    static (string Authority, Dictionary<string, string> Query, string Name) Split(string body)
    {
        var name = "";
        var hash = body.IndexOf('#');
        // The fragment is cut before the query, so a '?' inside the name does not start a query.
        if (hash >= 0) { name = Uri.UnescapeDataString(body[(hash + 1)..]); body = body[..hash]; }
        // Keys match case-insensitively, and a repeated key keeps its last value.
        var query = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var mark = body.IndexOf('?');
        if (mark >= 0)
        {
            foreach (var pair in body[(mark + 1)..].Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                var equals = pair.IndexOf('=');
                query[Uri.UnescapeDataString(equals < 0 ? pair : pair[..equals])] = equals < 0 ? "" : Uri.UnescapeDataString(pair[(equals + 1)..]);
            }
            body = body[..mark];
        }
        return (body.TrimEnd('/'), query, name);
    }

    static (string User, string Host, int Port) Address(string authority)
    {
        // The last '@' is the separator, so an unescaped '@' inside the user part stays in the
        // user.
        var at = authority.LastIndexOf('@');
        var hostPort = authority[(at + 1)..];
        // For a bracketed host, IndexOf finds "]:" and the +1 lands on the colon: "[::1]:8443"
        // gives colon 5, host "::1" and port 8443. If "]:" is missing, the result is 0, which is
        // rejected below.
        var colon = hostPort.StartsWith('[') ? hostPort.IndexOf("]:", StringComparison.Ordinal) + 1 : hostPort.LastIndexOf(':');
        // colon <= 0 catches a missing port and an empty host; the port's range is checked later
        // in ValidateProfile.
        if (colon <= 0 || !int.TryParse(hostPort[(colon + 1)..], NumberStyles.None, CultureInfo.InvariantCulture, out var port))
            throw new ProfileException(L10n.Text("некорректный адрес или порт"));
        return (at < 0 ? "" : Uri.UnescapeDataString(authority[..at]), hostPort[..colon].Trim('[', ']'), port);
    }

    static void ReadDocuments(string text, List<ServerProfile> servers, List<string> warnings)
    {
        JsonNode? root;
        // Comments and trailing commas are allowed. A syntax error anywhere rejects the whole
        // text, while each document in a valid array fails on its own.
        try { root = JsonNode.Parse(text, null, new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true }); }
        catch (JsonException) { throw new ProfileException(L10n.Text("JSON-конфигурация провайдера не читается.")); }
        // Text that starts with '{' or '[' can't parse to JSON null, so root is an object or an
        // array here.
        var documents = root is JsonArray array ? array.ToArray() : [root];
        for (var i = 0; i < documents.Length; i++)
        {
            try
            {
                if (documents[i] is not JsonObject document) throw Broken();
                // The document is validated first, so a broken one fails before any balancer
                // members are built.
                var single = ValidateProfile(new ServerProfile
                {
                    Protocol = "xray", IsXrayJson = true, XrayJson = document.ToJsonString(), Name = Text(document["remarks"]) ?? "",
                });
                var members = BalancerMembers(document);
                // A document whose balancer picks among two or more servers becomes an automatic
                // group: each member is the same document with the balancer replaced by one server.
                servers.Add(members.Count < 2 ? single : ValidateProfile(single with { IsAutomatic = true, Members = members }));
            }
            catch (ProfileException error) { warnings.Add(L10n.Format("Конфигурация {0}: {1}", i + 1, error.Message)); }
        }
    }

    static List<ServerProfile> BalancerMembers(JsonObject document)
    {
        // Only a document with exactly one balancer, a selector array and an outbounds array forms
        // a group; otherwise the empty list keeps it a single profile.
        if (document["routing"]?["balancers"] is not JsonArray { Count: 1 } balancers ||
            balancers[0]?["selector"] is not JsonArray selector || document["outbounds"] is not JsonArray outbounds)
            return [];
        var prefixes = selector.Select(Text).OfType<string>().Where(s => s.Length > 0).ToArray();
        var members = new List<ServerProfile>();
        foreach (var outbound in outbounds.OfType<JsonObject>())
        {
            // Xray matches balancer selectors as tag prefixes.
            if (Text(outbound["tag"]) is not { } tag || !prefixes.Any(p => tag.StartsWith(p, StringComparison.Ordinal)) || Endpoints(outbound).Count == 0)
                continue;
            // Each member edits its own deep copy. The observatory sections go because no balancer
            // is left to use them.
            var copy = document.DeepClone().AsObject();
            copy.Remove("observatory");
            copy.Remove("burstObservatory");
            // The check above reached balancers through routing, so routing exists as an object
            // here.
            var routing = copy["routing"]!.AsObject();
            routing.Remove("balancers");
            foreach (var rule in (routing["rules"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
                if (rule.Remove("balancerTag")) rule["outboundTag"] = tag;
            // Traffic that no rule matches goes to the first outbound, so the chosen one moves first.
            var list = copy["outbounds"]!.AsArray();
            // The tag came from this same list, so First always finds it; if several outbounds
            // share the tag, only the first one moves.
            var chosen = list.First(o => Text(o?["tag"]) == tag)!;
            list.Remove(chosen);
            list.Insert(0, chosen);
            copy["remarks"] = tag;
            members.Add(ValidateProfile(new ServerProfile { Protocol = "xray", IsXrayJson = true, XrayJson = copy.ToJsonString(), Name = tag }));
        }
        return members;
    }

    static ServerProfile Document(ServerProfile profile, string name)
    {
        // Empty or oversized JSON counts as a damaged profile.
        if (profile.XrayJson is not { Length: > 0 and <= MaxDocumentChars } json) throw Broken();
        JsonObject document;
        // Default parse options are enough here, because this text is written by ToJsonString in
        // ReadDocuments and BalancerMembers.
        try { document = JsonNode.Parse(json) as JsonObject ?? throw Broken(); }
        catch (JsonException) { throw Broken(); }
        if (document["outbounds"] is not JsonArray { Count: > 0 }) throw new ProfileException(L10n.Text("в конфигурации нет outbounds"));
        var endpoints = Endpoints(document);
        if (endpoints.Count == 0) throw new ProfileException(L10n.Text("в конфигурации нет серверов"));
        // Serializing again gives one compact text per content, and the identity built from it
        // changes whenever any part of the document changes.
        var normalized = document.ToJsonString();
        var result = new ServerProfile { Name = name, Protocol = "xray", IsXrayJson = true, XrayJson = normalized };
        return Describe(result, endpoints, "xray\n" + normalized, L10n.Format("Xray JSON · серверов: {0}", endpoints.Count));
    }

    static ServerProfile Automatic(ServerProfile profile, string name)
    {
        if (profile.Members is not { Count: > 0 and <= MaxServers } list) throw Broken();
        // Each member is validated again and nested groups are refused; members with the same Id
        // are kept once.
        var members = list.Select(m => m is { IsAutomatic: false } ? ValidateProfile(m) : throw Broken()).DistinctBy(m => m.Id).ToList();
        // The group keeps the provider's own balanced document when it came from one.
        var native = profile.IsXrayJson ? Document(profile, name) : new ServerProfile { Name = name, Protocol = "auto" };
        // The group's servers are the union of its members' servers, each listed once.
        var endpoints = members.SelectMany(m => m.PhysicalServers).Select(s => s.Endpoint).Distinct().ToList();
        // The identity lists member Ids in order, so the same members in another order give a
        // different Id.
        return Describe(native with { IsAutomatic = true, Members = members }, endpoints,
            "auto\n" + native.XrayJson + "\n" + string.Join('\n', members.Select(m => m.Id)), L10n.Format("Автовыбор · серверов: {0}", members.Count));
    }

    static ServerProfile Describe(ServerProfile profile, IReadOnlyList<string> endpoints, string identity, string description)
    {
        var (country, rest) = Flag(profile.Name);
        var display = rest.Length > 0 ? rest : endpoints.FirstOrDefault() ?? L10n.Text("Сервер");
        return profile with
        {
            Id = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(identity)))[..32],
            DisplayName = display, ListTitle = profile.Name.Length > 0 ? profile.Name : display, CountryCode = country,
            Description = description, PhysicalServers = endpoints.Select(e => new PhysicalServer(e)).ToList(),
            IsFavorite = false, MeasuredLatency = null,
        };
    }

    /// <summary>The first flag emoji of a name gives the country code; the name without it is what lists show.</summary>
    static (string Country, string Remainder) Flag(string name)
    {
        // Working with runes keeps each flag letter, which lies outside the BMP, as one unit.
        var runes = name.EnumerateRunes().ToArray();
        static bool Indicator(Rune r) => r.Value is >= 0x1F1E6 and <= 0x1F1FF;
        for (var i = 0; i + 1 < runes.Length; i++)
        {
            if (!Indicator(runes[i]) || !Indicator(runes[i + 1])) continue;
            // Each regional indicator maps to a letter by its offset from U+1F1E6, so U+1F1E9
            // followed by U+1F1EA gives "DE".
            var code = string.Concat((char)('A' + runes[i].Value - 0x1F1E6), (char)('A' + runes[i + 1].Value - 0x1F1E6));
            // Only the first pair is removed; any later flags stay in the remainder.
            var rest = string.Concat(runes.Where((_, j) => j != i && j != i + 1).Select(r => r.ToString()));
            return (code, SubscriptionMetadata.Clean(rest, 200));
        }
        return ("", name);
    }

    static List<string> Endpoints(JsonObject node)
    {
        // Takes a whole document, reading all its outbounds, or a single outbound, as
        // BalancerMembers passes.
        var outbounds = node["outbounds"] is JsonArray list ? list.OfType<JsonObject>() : [node];
        var endpoints = new List<string>();
        foreach (var outbound in outbounds)
        {
            var settings = outbound["settings"] as JsonObject;
            // vmess/vless name their servers in "vnext", trojan/shadowsocks in "servers"; newer
            // documents put the address straight into "settings".
            IEnumerable<JsonObject> targets = (settings?["vnext"] as JsonArray ?? settings?["servers"] as JsonArray)?.OfType<JsonObject>()
                ?? (settings?["address"] is not null ? [settings] : []);
            // The port may be a JSON number or a numeric string. Entries with a missing address or
            // an out-of-range port are skipped without an error.
            foreach (var target in targets)
                if (Text(target["address"]) is { Length: > 0 } address && target["port"] is JsonValue value &&
                    (value.TryGetValue<int>(out var port) || int.TryParse(Text(value), out port)) && port is > 0 and < 65536)
                    endpoints.Add(Endpoint(address, port));
        }
        // Distinct keeps the first-seen order, so the first endpoint is the first server named.
        return endpoints.Distinct().ToList();
    }

    /// <summary>
    /// Any host with a colon is treated as IPv6 and bracketed: ("::1", 443) gives "[::1]:443".
    /// </summary>
    static string Endpoint(string host, int port) => (host.Contains(':') ? $"[{host}]" : host) + ":" + port.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Only JSON strings count as text, so a number gives null.
    /// </summary>
    static string? Text(JsonNode? node) => node is JsonValue value && value.TryGetValue<string>(out var text) ? text : null;

    static string Field(string? value, int max)
    {
        value ??= "";
        // Length is checked before trimming, so surrounding spaces count toward the limit; null
        // reads as "".
        if (value.Length > max || value.Any(char.IsControl)) throw Broken();
        return value.Trim();
    }

    /// <summary>
    /// One message covers structural damage, such as a profile loaded from disk that no longer fits
    /// these rules.
    /// </summary>
    static ProfileException Broken() => new(L10n.Text("Повреждён профиль сервера."));
}
