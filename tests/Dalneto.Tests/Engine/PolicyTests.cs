using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dalneto.Core;

namespace Dalneto.Tests.Engine;

public sealed class PolicyTests
{
    private static readonly ServerProfile Link = new()
    {
        Protocol = "vless", Host = "vpn.example.com", Port = 443, Credential = "7d3c2f1e-0000-4000-8000-000000000001",
        Network = "ws", Path = "/ws", Security = "tls", Alpn = "h2, http/1.1"
    };

    [Fact]
    public void ValidateNormalisesRulesAndKeepsTheLastRuleForAName()
    {
        var policy = new NetworkPolicy
        {
            HealthCheckUrls = [" https://health.example.net/204 ", ""],
            Domains = [new("https://WWW.Пример.рф/путь", RouteAction.Direct), new("*.ads.example.com", RouteAction.Proxy), new("ads.example.com.", RouteAction.Block)],
            Applications = [new("/usr/bin/firefox", RouteAction.Direct), new("/USR/BIN/FIREFOX", RouteAction.Block)],
            Dns = DnsProfile.Custom, CustomDnsHost = "dns.quad9.net", CustomDnsIp = " 9.9.9.9 "
        }.Validate();
        Assert.Equal(["https://health.example.net/204"], policy.HealthCheckUrls);
        Assert.Equal([new DomainRoute("www.xn--e1afmkfd.xn--p1ai", RouteAction.Direct), new("ads.example.com", RouteAction.Block)], policy.Domains);
        Assert.Equal([new AppRoute("/USR/BIN/FIREFOX", RouteAction.Block)], policy.Applications);
        Assert.Equal(("https://dns.quad9.net/dns-query", "9.9.9.9", (string?)null), (policy.CustomDnsAddress, policy.CustomDnsIp, policy.CustomDnsHost));
        var saved = JsonSerializer.Deserialize<NetworkPolicy>(JsonSerializer.Serialize(policy))!;
        Assert.Equal(policy.Domains, saved.Domains);
        Assert.Equal(DnsProfile.Custom, saved.Dns);
        // The custom server is dropped with another profile.
        Assert.Null((policy with { Dns = DnsProfile.Quad9 }).Validate().CustomDnsAddress);
    }

    public static TheoryData<NetworkPolicy> Invalid => new()
    {
        new() { HealthCheckUrls = ["http://health.example.net/204"] },
        new() { HealthCheckUrls = ["https://health.example.net/204?key=1"] },
        new() { HealthCheckUrls = ["https://a.example/1", "https://b.example/2", "https://c.example/3"] },
        new() { Domains = [new("not a domain", RouteAction.Block)] },
        new() { Domains = [new("192.0.2.1", RouteAction.Block)] },
        new() { Applications = [new("firefox", RouteAction.Direct)] },
        new() { Dns = DnsProfile.Custom, CustomDnsAddress = "dns.example" },
        new() { Dns = DnsProfile.Custom, CustomDnsAddress = "https://dns.example/q", CustomDnsIp = "not-an-ip" },
        new() { Dns = (DnsProfile)9 },
    };

    [Theory]
    [MemberData(nameof(Invalid))]
    public void ValidateRefusesWhatTheEngineCannotUse(NetworkPolicy policy) =>
        Assert.Throws<ProfileException>(() => policy.Validate());

    [Fact]
    public void LinkConfigurationCarriesTheServerAndThePolicy()
    {
        var config = ConfigurationBuilder.Xray(Link, 1080, "dalneto", "secret", "203.0.113.5", 8118);
        var policy = new NetworkPolicy
        {
            Domains = [new("example.com", RouteAction.Direct), new("cdn.example.com", RouteAction.Block), new("video.example.com", RouteAction.Block), new("example.org", RouteAction.Direct)],
            Dns = DnsProfile.Custom, CustomDnsAddress = "https://dns.example.net/dns-query", CustomDnsIp = "192.0.2.53"
        }.Validate();
        policy.ApplyXray(config, enableDomainSniffing: true);
        var json = JsonNode.Parse(ConfigurationBuilder.Serialize(config))!;

        Assert.Equal("dalneto", (string)json["inbounds"]![0]!["settings"]!["accounts"]![0]!["user"]!);
        Assert.Equal(8118, (int)json["inbounds"]![1]!["port"]!);
        Assert.True((bool)json["inbounds"]![1]!["sniffing"]!["routeOnly"]!);
        var outbound = json["outbounds"]![0]!;
        Assert.Equal("203.0.113.5", (string)outbound["settings"]!["vnext"]![0]!["address"]!);
        Assert.Equal("none", (string)outbound["settings"]!["vnext"]![0]!["users"]![0]!["encryption"]!);
        // The address is an IP, so the WebSocket host and the TLS name come from the link's host.
        Assert.Equal("vpn.example.com", (string)outbound["streamSettings"]!["wsSettings"]!["headers"]!["Host"]!);
        Assert.Equal("vpn.example.com", (string)outbound["streamSettings"]!["tlsSettings"]!["serverName"]!);
        Assert.Equal(2, outbound["streamSettings"]!["tlsSettings"]!["alpn"]!.AsArray().Count);

        var rules = json["routing"]!["rules"]!.AsArray();
        Assert.Equal(2, rules.Count);
        Assert.Equal("""["domain:cdn.example.com","domain:video.example.com"]""", rules[0]!["domain"]!.ToJsonString());
        Assert.Equal("block", (string)rules[0]!["outboundTag"]!);
        Assert.Equal("""["domain:example.com","domain:example.org"]""", rules[1]!["domain"]!.ToJsonString());
        Assert.Equal("direct", (string)rules[1]!["outboundTag"]!);
        Assert.Equal("""{"servers":["https://dns.example.net/dns-query"],"hosts":{"dns.example.net":"192.0.2.53"}}""", json["dns"]!.ToJsonString());
        Assert.Equal("UseIP", (string)json["outbounds"]![1]!["settings"]!["domainStrategy"]!);
    }

    [Theory]
    [InlineData("wireguard", "none", "")]
    [InlineData("vless", "reality", "")]
    [InlineData("vless", "none", "quic")]
    public void UnsupportedLinksAreRefused(string protocol, string security, string network) =>
        Assert.Throws<ProfileException>(() => ConfigurationBuilder.Xray(
            Link with { Protocol = protocol, Security = security, Network = network }, 1080, "u", "p", null, null));

    private const string Provider = """
        { // provider JSON
          "inbounds": [{ "tag": "provider-socks", "protocol": "socks", "port": 10808 }],
          "outbounds": [{ "tag": "main", "protocol": "vless", "settings": { "vnext": [{ "address": "edge.example.net", "port": 443 }] },
                          "streamSettings": { "security": "tls", "wsSettings": { "path": "/" } } },
                        { "tag": "out", "protocol": "freedom" }],
          "routing": { "rules": [{ "type": "field", "domain": ["geosite:private", "ext:extra.dat:ru"], "outboundTag": "out" }] },
          "dns": { "servers": ["1.1.1.1"] },
        }
        """;

    [Fact]
    public void ProviderJsonKeepsItsRulesUnlessOverriddenButTakesTheDnsOverride()
    {
        var profile = new ServerProfile { Protocol = "xray", IsXrayJson = true, XrayJson = Provider };
        var dnsOnly = new NetworkPolicy { BlockAdvertising = true, Domains = [new("example.com", RouteAction.Block)] };
        var kept = dnsOnly.ApplyProviderSource(XrayDocument.Read(Provider));
        Assert.Single(kept["routing"]!["rules"]!.AsArray());
        Assert.Equal("""["94.140.14.14","94.140.15.15"]""", kept["dns"]!["servers"]!.ToJsonString());

        var overriding = new NetworkPolicy { OverrideProviderSettings = true, Domains = [new("example.com", RouteAction.Direct), new("a.example.org", RouteAction.Proxy)] };
        var document = overriding.ApplyProviderSource(XrayDocument.Read(Provider)).AsObject();
        var rules = document["routing"]!["rules"]!.AsArray();
        Assert.Equal(["main", "out", "out"], rules.Select(r => (string)r!["outboundTag"]!));
        Assert.Equal("""["1.1.1.1"]""", document["dns"]!["servers"]!.ToJsonString());

        var config = ConfigurationBuilder.Xray(profile with { XrayJson = document.ToJsonString() }, 1080, "u", "p", null, 8118);
        Assert.Equal(["provider-socks", "http-in"], config["inbounds"]!.AsArray().Select(i => (string)i!["tag"]!));
        Assert.Equal(["extra.dat", "geosite.dat"], XrayDocument.Assets(Provider));
        Assert.True(XrayDocument.HasDns(Provider));
        Assert.Throws<ProfileException>(() => XrayDocument.Assets("""{ "routing": { "rules": [{ "ip": ["ext:../../x.dat:a"] }] } }"""));
    }

    [Fact]
    public async Task BootstrapWritesResolvedAddressesAndKeepsTheServerName()
    {
        var document = XrayDocument.Read(Provider);
        var asked = new List<string>();
        await DnsBootstrap.PrepareProviderAsync(document, default, (host, _) =>
        {
            asked.Add(host);
            return Task.FromResult(new[] { IPAddress.Parse("2001:db8::7"), IPAddress.Parse("198.51.100.7") });
        });
        var main = document["outbounds"]![0]!;
        Assert.Equal(["edge.example.net"], asked);
        Assert.Equal("198.51.100.7", (string)main["settings"]!["vnext"]![0]!["address"]!);
        Assert.Equal("edge.example.net", (string)main["streamSettings"]!["tlsSettings"]!["serverName"]!);
        Assert.Equal("edge.example.net", (string)main["streamSettings"]!["wsSettings"]!["headers"]!["Host"]!);
    }

    [Fact]
    public async Task BootstrapResolvesThroughTheFirstResolverThatAnswers()
    {
        using var resolver = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("python3",
            [Path.Combine(ProviderFixture.Repository, "stubs", "doh", "doh.py")]) { RedirectStandardOutput = true })!;
        try
        {
            var port = resolver.StandardOutput.ReadLine()!.Split(' ')[1];
            Environment.SetEnvironmentVariable(DnsBootstrap.ResolversVariable, $"https://127.0.0.1:9/dns-query https://127.0.0.1:{port}/dns-query");
            Assert.Contains(IPAddress.Loopback, await DnsBootstrap.ResolveAsync("localhost", default));
            await Assert.ThrowsAsync<ProfileException>(() => DnsBootstrap.ResolveAsync("absent.invalid", default));
        }
        finally { resolver.Kill(); }
    }

    [Fact]
    public void TunnelRulesFollowTheEnginesOwnRuleAndCarryApplicationsAndDns()
    {
        static JsonObject Tunnel() => JsonNode.Parse("""
            { "outbounds": [{ "type": "socks", "tag": "proxy" }, { "type": "direct", "tag": "direct" }],
              "route": { "rules": [{ "action": "sniff" }, { "process_path_regex": ["xray"], "outbound": "direct" }], "final": "proxy" } }
            """)!.AsObject();
        var policy = new NetworkPolicy
        {
            Applications = [new("/usr/bin/torrent", RouteAction.Direct)],
            Domains = [new("ads.example.com", RouteAction.Block)],
            Dns = DnsProfile.Cloudflare
        }.Validate();

        var provider = Tunnel();
        policy.ApplyTunnel(provider, providerJson: true);
        var rules = provider["route"]!["rules"]!.AsArray();
        Assert.Equal(3, rules.Count);
        Assert.Equal("""{"process_path":["/usr/bin/torrent"],"outbound":"direct"}""", rules[1]!.ToJsonString());
        Assert.Null(provider["dns"]);

        var link = Tunnel();
        policy.ApplyTunnel(link, providerJson: false);
        rules = link["route"]!["rules"]!.AsArray();
        Assert.Equal("""{"domain_suffix":["ads.example.com"],"action":"reject"}""", rules[2]!.ToJsonString());
        Assert.Equal("xray", (string)rules[3]!["process_path_regex"]![0]!);
        var server = link["dns"]!["servers"]![0]!;
        Assert.Equal(("https", "1.1.1.1", "proxy"), ((string)server["type"]!, (string)server["server"]!, (string)server["detour"]!));
        Assert.Equal("dalneto-dns", (string)link["dns"]!["final"]!);
    }
}
