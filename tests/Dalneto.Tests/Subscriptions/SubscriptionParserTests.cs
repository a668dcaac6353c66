/*
 * Tests SubscriptionParser.Parse, SubscriptionParser.ValidateProfile and SubscriptionMetadata.Read
 * on text built inside each test: share links of every kind, broken lines, provider JSON
 * documents, and metadata carried in headers and body lines. Where a subscription would arrive
 * encoded, the test wraps its text in Base64 first. Each test then checks the resulting
 * ServerProfile fields, the warnings or the envelope values. Parse keeps the servers in input
 * order, so results are read by index.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dalneto.Core;

namespace Dalneto.Tests.Subscriptions;

public class SubscriptionParserTests
{
    const string Uuid = ProviderStandIn.Uuid;
    /// <summary>
    /// Standard padded Base64 of the UTF-8 bytes; the SIP002 line strips the padding to show the
    /// parser also takes unpadded input.
    /// </summary>
    static string Base64(string text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text));

    [Fact]
    public void EachShareLinkKindIsReadFromABase64WrappedList()
    {
        // The vmess payload is a Base64 JSON object whose port is a number, with no cipher field,
        // so the parser's default method ("auto", asserted below) is used.
        var vmess = Base64($$"""{"v":"2","ps":"🇳🇱 Amsterdam","add":"127.0.0.1","port":10444,"id":"{{Uuid}}","aid":"0","net":"grpc","path":"tunnel","tls":"tls","sni":"localhost"}""");
        // CRLF line breaks plus an outer Base64 layer check that both are undone before the lines
        // are split.
        var list = string.Join("\r\n",
            $"vless://{Uuid}@127.0.0.1:10443?security=reality&pbk=cHVibGljLWtleQ&sid=AB12&sni=localhost&fp=chrome&flow=xtls-rprx-vision#%F0%9F%87%A9%F0%9F%87%AA%20Berlin",
            $"vmess://{vmess}",
            "trojan://p%40ss@[::1]:10445?type=ws&path=%2Fws&host=cdn.localhost#Trojan",
            $"ss://{Base64("chacha20-ietf-poly1305:secret").TrimEnd('=')}@127.0.0.1:10446#SIP002",
            $"ss://{Base64("aes-256-gcm:pw@127.0.0.1:10447")}#Legacy");
        var result = SubscriptionParser.Parse(Base64(list));

        Assert.Empty(result.Warnings);
        var (vless, vm, trojan, sip002, legacy) = (result.Servers[0], result.Servers[1], result.Servers[2], result.Servers[3], result.Servers[4]);
        // The ShortId comes back lowercased ("AB12" becomes "ab12"), no encryption parameter gives
        // the method "none", and the flag emoji at the start of the name becomes CountryCode while
        // the rest becomes DisplayName.
        Assert.Equal(("vless", "none", "reality", "ab12", "xtls-rprx-vision", "DE", "Berlin"),
            (vless.Protocol, vless.Method, vless.Security, vless.ShortId, vless.Flow, vless.CountryCode, vless.DisplayName));
        // Under grpc the JSON "path" value is read as ServiceName and Path stays empty.
        Assert.Equal(("vmess", 10444, "grpc", "tunnel", "", "auto", "tls", "NL"),
            (vm.Protocol, vm.Port, vm.Network, vm.ServiceName, vm.Path, vm.Method, vm.Security, vm.CountryCode));
        // The percent-encoded password is decoded, the brackets are dropped from Host but put back
        // in the endpoint, and with no security parameter trojan reports "tls".
        Assert.Equal(("trojan", "::1", "p@ss", "tls", "/ws", "cdn.localhost", "[::1]:10445"),
            (trojan.Protocol, trojan.Host, trojan.Credential, trojan.Security, trojan.Path, trojan.HostHeader, trojan.PhysicalServers[0].Endpoint));
        Assert.Equal(("shadowsocks", "chacha20-ietf-poly1305", "secret"), (sip002.Protocol, sip002.Method, sip002.Credential));
        Assert.Equal(("aes-256-gcm", "pw", 10447, "Legacy"), (legacy.Method, legacy.Credential, legacy.Port, legacy.DisplayName));
        // Each of the five different connections gets its own Id.
        Assert.Equal(5, result.Servers.Select(s => s.Id).Distinct().Count());
    }

    [Fact]
    public void BrokenLinesBecomeWarningsWithoutTheirContent()
    {
        var result = SubscriptionParser.Parse(string.Join('\n',
            $"vless://{Uuid}@127.0.0.1:10443#ok",
            $"vless://{Uuid}@127.0.0.1:10443#same server again",
            "vless://not-an-id@127.0.0.1:10443#bad id",
            $"ss://{Base64("aes-256-gcm:pw")}@127.0.0.1:1?plugin=obfs-local#plugin",
            $"vless://{Uuid}@127.0.0.1:70000#port",
            $"vless://{Uuid}@127.0.0.1:1?security=reality#no key",
            "http://127.0.0.1/page"));
        Assert.Equal("ok", Assert.Single(result.Servers).DisplayName);
        Assert.Equal(["Строка 3", "Строка 4", "Строка 5", "Строка 6", "Строка 7"], result.Warnings.Select(w => w.Split(':')[0]));
        // Warnings must not echo the link's id or address back.
        Assert.DoesNotContain(result.Warnings, w => w.Contains("not-an-id") || w.Contains("127.0.0.1"));
        // Nothing usable is an error that names the first problem.
        Assert.StartsWith("Строка 1:", Assert.Throws<ProfileException>(() => SubscriptionParser.Parse("trojan://@127.0.0.1:1")).Message);
    }

    [Fact]
    public void AProviderDocumentWithABalancerBecomesAnAutomaticGroup()
    {
        static JsonObject Proxy(string tag, int port) => new()
        {
            ["tag"] = tag, ["protocol"] = "vless",
            ["settings"] = new JsonObject { ["vnext"] = new JsonArray(new JsonObject { ["address"] = "127.0.0.1", ["port"] = port }) },
        };
        // The balancer selects outbounds by the "proxy" prefix, which matches proxy-a and proxy-b
        // but not the freedom outbound "direct".
        var balanced = new JsonObject
        {
            ["remarks"] = "🇫🇮 Auto",
            ["outbounds"] = new JsonArray(new JsonObject { ["tag"] = "direct", ["protocol"] = "freedom" }, Proxy("proxy-a", 10451), Proxy("proxy-b", 10452)),
            ["routing"] = new JsonObject
            {
                ["balancers"] = new JsonArray(new JsonObject { ["tag"] = "auto", ["selector"] = new JsonArray("proxy") }),
                ["rules"] = new JsonArray(new JsonObject { ["network"] = "tcp,udp", ["balancerTag"] = "auto" }),
            },
        };
        var single = new JsonObject { ["remarks"] = "Single", ["outbounds"] = new JsonArray(Proxy("proxy", 10450)) };
        // Three documents in one JSON array; the third has no outbounds, so it becomes the single
        // warning, labelled by its 1-based position.
        var result = SubscriptionParser.Parse($"[{single.ToJsonString()}, {balanced.ToJsonString()}, {{\"remarks\": \"empty\"}}]");

        Assert.Equal("Конфигурация 3", Assert.Single(result.Warnings).Split(':')[0]);
        var (plain, group) = (result.Servers[0], result.Servers[1]);
        Assert.True(plain.IsXrayJson && !plain.IsAutomatic && !ProfileSelection.IsNativeAutomatic(plain));
        Assert.True(group.IsAutomatic && group.IsXrayJson && ProfileSelection.IsNativeAutomatic(group));
        Assert.Equal(("FI", "Auto"), (group.CountryCode, group.DisplayName));
        // The physical servers are the two balanced proxies in document order; the direct outbound
        // is not one of them.
        Assert.Equal(["127.0.0.1:10451", "127.0.0.1:10452"], group.PhysicalServers.Select(s => s.Endpoint));
        // Each member is a standalone config for one proxy: the balancer is removed and the rule
        // that pointed to it now targets that proxy's tag.
        var member = JsonNode.Parse(group.Members[1].XrayJson)!;
        Assert.Null(member["routing"]!["balancers"]);
        Assert.Equal("proxy-b", (string)member["outbounds"]![0]!["tag"]!);
        Assert.Equal("proxy-b", (string)member["routing"]!["rules"]![0]!["outboundTag"]!);
        Assert.False(ProfileSelection.IsNativeAutomatic(group.Members[1]));
    }

    [Fact]
    public void ASavedProfileIsCheckedAndItsDerivedFieldsRebuilt()
    {
        var parsed = SubscriptionParser.Parse($"vless://{Uuid}@127.0.0.1:10443?type=ws&path=%2Fa#%F0%9F%87%A9%F0%9F%87%AA%20Berlin").Servers[0];
        // A JSON round trip with user-set fields stands for a profile loaded from storage.
        var stored = JsonSerializer.Deserialize<ServerProfile>(JsonSerializer.Serialize(parsed with { IsFavorite = true, MeasuredLatency = 40 }))!;
        // Matching the freshly parsed profile shows that the Id, CountryCode and Description
        // edited here are recomputed from the link fields rather than kept.
        Assert.Equal(JsonSerializer.Serialize(parsed),
            JsonSerializer.Serialize(SubscriptionParser.ValidateProfile(stored with { Id = "changed", CountryCode = "US", Description = "" })));
        // A changed connection gives another Id, so stale favourites and measurements don't follow it.
        Assert.NotEqual(parsed.Id, SubscriptionParser.ValidateProfile(stored with { Path = "/b" }).Id);
        // A zero port, an unknown protocol, a host with whitespace or a line break, and a null
        // profile are each rejected with ProfileException.
        Assert.Throws<ProfileException>(() => SubscriptionParser.ValidateProfile(stored with { Port = 0 }));
        Assert.Throws<ProfileException>(() => SubscriptionParser.ValidateProfile(stored with { Protocol = "wireguard" }));
        Assert.Throws<ProfileException>(() => SubscriptionParser.ValidateProfile(stored with { Host = "bad host\n" }));
        Assert.Throws<ProfileException>(() => SubscriptionParser.ValidateProfile(null!));
    }

    [Fact]
    public void MetadataComesFromHeadersAndBodyLinesWithTheBodyWinning()
    {
        // The header values are the fallbacks; the body lines below override the name and traffic
        // figures.
        var headers = new Dictionary<string, string>
        {
            ["Profile-Title"] = "Header Name", ["subscription-userinfo"] = "upload=100; download=200; total=0; expire=0",
            ["support-url"] = "@help_desk", ["channel-url"] = "tg://resolve?domain=news_channel",
            ["profile-web-page-url"] = "http://127.0.0.1/", ["logo-url"] = "https://user@127.0.0.1/logo.png",
            ["announce"] = "base64:" + Base64("Привет\u202E\n\n\n\n   мир"),
        };
        var link = $"vless://{Uuid}@127.0.0.1:10443#ok";
        // The body title is Base64 with a "base64:" prefix and padded with spaces and a tab;
        // normalising collapses it to "Body Name".
        var body = $"#profile-title: base64:{Base64("  Body \t Name")}\n#subscription-userinfo: upload=1; download=2; total=10; expire=1893456000\n{link}";
        var envelope = SubscriptionMetadata.Read(Base64(body), headers);
        // UsedBytes is upload plus download: 1 + 2 = 3 from the body.
        Assert.Equal(("Body Name", 3L, 10L), (envelope.ProviderName, envelope.UsedBytes, envelope.TotalBytes));
        Assert.Equal(DateTimeOffset.FromUnixTimeSeconds(1893456000), envelope.ExpiresAt);
        Assert.Equal(("https://t.me/help_desk", "https://t.me/news_channel"), (envelope.SupportUrl, envelope.ChannelUrl));
        // The plain-http website and the logo address that carries user info are both dropped.
        Assert.Equal((null, null), (envelope.WebsiteUrl, envelope.LogoUrl));
        // The bidirectional control character and the leading spaces are removed, and the run of
        // four line breaks shrinks to one blank line.
        Assert.Equal("Привет\n\nмир", envelope.ProviderMessage);
        // Content is the link alone: the outer Base64 is undone and the metadata lines are
        // stripped.
        Assert.Equal(link, envelope.Content);

        // A total or expiry of 0 means unlimited; pasted links without metadata carry none.
        var headersOnly = SubscriptionMetadata.Read(link, headers);
        // From the headers alone, used is 100 + 200 = 300, while a total and an expiry of 0 both
        // come back as null.
        Assert.Equal(("Header Name", 300L, null, null), (headersOnly.ProviderName, headersOnly.UsedBytes, headersOnly.TotalBytes, headersOnly.ExpiresAt));
        // With no headers and no metadata lines, the envelope holds only Content and every other
        // field keeps its default.
        Assert.Equal(new SubscriptionEnvelope { Content = link }, SubscriptionMetadata.Read(link, null));

        // A name made only of whitespace and an invisible mark normalises to null.
        Assert.Null(SubscriptionMetadata.NormalizeName(" \u200E\t "));
        // Long names are cut to 64 characters.
        Assert.Equal(64, SubscriptionMetadata.NormalizeName(new string('я', 100))!.Length);
        Assert.Equal("https://127.0.0.1/help", SubscriptionMetadata.NormalizeProviderUrl(" https://127.0.0.1/help "));
        // Only http(s) provider addresses pass; other schemes give null.
        Assert.Null(SubscriptionMetadata.NormalizeProviderUrl("javascript:alert(1)"));
    }
}
