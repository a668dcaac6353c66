/*
 * Tests the sing-box JSON that ConfigurationBuilder produces for TUN mode. Tunnel builds a config
 * for share-link servers, and ProviderTunnel builds one for an xray process running the provider's
 * own config. The tests read inbounds, route rules, outbounds, dns and the clash API section. Rule
 * order matters: some tests pin exact rules at index 0 and 1.
 */
using System.Net;
using System.Text.Json.Nodes;
using Dalneto.Core;
using Dalneto.Desktop.Services;

namespace Dalneto.Tests.Tunnel;

public sealed class TunnelConfigurationTests
{
    /// <summary>
    /// Loopback addresses are used as the VPN server addresses in these tests.
    /// </summary>
    private static readonly IPAddress V4 = IPAddress.Loopback, V6 = IPAddress.IPv6Loopback;

    /// <summary>
    /// Finds an outbound by tag; Single throws if the tag is missing or appears twice.
    /// </summary>
    private static JsonObject Outbound(JsonObject config, string tag) =>
        config["outbounds"]!.AsArray().Single(o => (string?)o!["tag"] == tag)!.AsObject();

    [Fact]
    public void ShareLinkTunnelSendsAllButTheServersThroughTheLocalSocks()
    {
        // Arguments: SOCKS port, SOCKS user and password, server addresses, clash API port, clash
        // secret, and whether LAN traffic bypasses the tunnel.
        var config = ConfigurationBuilder.Tunnel(20808, "dalneto", "secret", [V4, V6], 20909, "token", bypassLan: true);
        var tun = config["inbounds"]![0]!;
        Assert.Equal(("tun", ProductIdentity.TunnelName, true), ((string?)tun["type"], (string?)tun["interface_name"], (bool?)tun["auto_route"]));
        // The Windows side accepts only the adapter with exactly these addresses.
        var addresses = tun["address"]!.AsArray().Select(a => ((string)a!).Split('/')).ToArray();
        Assert.True(WindowsTunnelAddress.IsExpectedAdapter(ProductIdentity.TunnelName, "sing-tun Tunnel",
            IPAddress.Parse(addresses[0][0]), int.Parse(addresses[0][1]), IPAddress.Parse(addresses[1][0]), int.Parse(addresses[1][1])));
        var rules = config["route"]!["rules"]!.AsArray();
        // The first rule sends traffic bound for the servers' own addresses straight out as /32
        // and /128 hosts, so the tunnel never carries its own connection.
        Assert.Equal("""{"ip_cidr":["127.0.0.1/32","::1/128"],"outbound":"direct"}""", rules[0]!.ToJsonString());
        Assert.Contains(rules, r => r!["port"]?.GetValue<int>() == 53 && (string?)r["action"] == "hijack-dns");
        Assert.Contains(rules, r => r!["ip_is_private"]?.GetValue<bool>() == true && (string?)r["outbound"] == "direct");
        Assert.Equal("proxy", (string?)config["route"]!["final"]);
        var proxy = Outbound(config, "proxy");
        Assert.Equal(("socks", "127.0.0.1", 20808, "dalneto", "secret"), ((string?)proxy["type"], (string?)proxy["server"],
            (int?)proxy["server_port"], (string?)proxy["username"], (string?)proxy["password"]));
        Assert.Equal("direct", (string?)Outbound(config, "direct")["type"]);
        // The clash API listens only on loopback and is guarded by the given secret.
        Assert.Equal("""{"external_controller":"127.0.0.1:20909","secret":"token"}""", config["experimental"]!["clash_api"]!.ToJsonString());
        // sing-box answers the device's DNS itself, asking the resolver through the proxy.
        Assert.Equal("proxy", (string?)config["dns"]!["servers"]![0]!["detour"]);
    }

    [Fact]
    public void LanStaysInTheTunnelUnlessBypassed()
    {
        var config = ConfigurationBuilder.Tunnel(1, "u", "p", [V4], 2, "t", bypassLan: false);
        Assert.DoesNotContain(config["route"]!["rules"]!.AsArray(), r => r!["ip_is_private"] is not null);
        // An empty server address list is rejected with ArgumentException.
        Assert.Throws<ArgumentException>(() => ConfigurationBuilder.Tunnel(1, "u", "p", [], 2, "t", false));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void ProviderTunnelLetsXrayOutAndLeavesDnsToTheProviderWhenItHasOne(bool providerDns)
    {
        // Arguments: SOCKS port, SOCKS user and password, clash API port, clash secret, the path
        // to the xray binary, and whether the provider config supplies its own DNS.
        var config = ConfigurationBuilder.ProviderTunnel(1, "u", "p", 2, "t", "/opt/welvifen/engines/xray/xray", providerDns);
        var rules = config["route"]!["rules"]!.AsArray();
        // Rule 0 is the one VpnEngine pins to the escaped xray path on Linux.
        Assert.Equal("""{"process_path":["/opt/welvifen/engines/xray/xray"],"outbound":"direct"}""", rules[0]!.ToJsonString());
        // With provider DNS, port 53 is sent to the proxy for xray to handle; without it, sing-box
        // hijacks DNS and answers through its own dns section.
        Assert.Equal(providerDns ? """{"port":53,"outbound":"proxy"}""" : """{"port":53,"action":"hijack-dns"}""", rules[1]!.ToJsonString());
        Assert.Equal(providerDns, config["dns"] is null);
    }
}
