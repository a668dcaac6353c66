using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;

namespace Dalneto.Core;

/// <summary>
/// The sing-box configurations of TUN mode. sing-box owns the device and hands every connection to
/// the local xray SOCKS inbound; xray's own connections to the server leave the device directly.
/// Route rule 0 is always that bypass (VpnEngine pins rule 0 for provider JSON on Linux).
/// </summary>
public static partial class ConfigurationBuilder
{
    /// <summary>The device's own addresses; the Windows side checks exactly these (WindowsTunnelAddress).</summary>
    internal const string TunnelAddressV4 = "172.28.247.1/30", TunnelAddressV6 = "fdfe:dcba:9876::1/126";
    internal const string ProxyTag = "proxy", DirectTag = "direct", DnsTag = "remote";

    /// <summary>
    /// The resolver that sing-box asks, through the proxy, for the device's DNS queries when xray
    /// has no DNS of its own. WELVIFEN_TUNNEL_DNS replaces it (an IP address).
    /// </summary>
    internal static string TunnelResolver =>
        IPAddress.TryParse(Environment.GetEnvironmentVariable("WELVIFEN_TUNNEL_DNS"), out var resolver)
            ? resolver.ToString() : "1.1.1.1";

    /// <summary>A share-link server: the resolved server addresses go direct, LAN ranges too when asked.</summary>
    public static JsonObject Tunnel(int socksPort, string user, string password, IReadOnlyList<IPAddress> servers,
        int apiPort, string apiToken, bool bypassLan)
    {
        if (servers.Count == 0) throw new ArgumentException("At least one server address is required.", nameof(servers));
        var direct = new JsonArray();
        foreach (var server in servers)
            direct.Add(server + (server.AddressFamily == AddressFamily.InterNetworkV6 ? "/128" : "/32"));
        var rules = new JsonArray
        {
            new JsonObject { ["ip_cidr"] = direct, ["outbound"] = DirectTag },
            new JsonObject { ["port"] = 53, ["action"] = "hijack-dns" }
        };
        if (bypassLan) rules.Add(new JsonObject { ["ip_is_private"] = true, ["outbound"] = DirectTag });
        var config = TunnelBase(socksPort, user, password, apiPort, apiToken, rules);
        config["dns"] = TunnelDns();
        return config;
    }

    /// <summary>
    /// Provider JSON: the server addresses are the provider's business, so xray's process goes
    /// direct. With DNS in the provider's document, DNS queries go to xray, whose DNS rules answer
    /// them; otherwise sing-box answers them through the proxy.
    /// </summary>
    public static JsonObject ProviderTunnel(int socksPort, string user, string password, int apiPort, string apiToken,
        string xrayPath, bool providerDns)
    {
        var rules = new JsonArray
        {
            new JsonObject { ["process_path"] = new JsonArray(xrayPath), ["outbound"] = DirectTag },
            providerDns
                ? new JsonObject { ["port"] = 53, ["outbound"] = ProxyTag }
                : new JsonObject { ["port"] = 53, ["action"] = "hijack-dns" }
        };
        var config = TunnelBase(socksPort, user, password, apiPort, apiToken, rules);
        if (!providerDns) config["dns"] = TunnelDns();
        return config;
    }

    private static JsonObject TunnelDns() => new()
    {
        ["servers"] = new JsonArray(new JsonObject
        {
            ["type"] = "tcp",
            ["tag"] = DnsTag,
            ["server"] = TunnelResolver,
            ["detour"] = ProxyTag
        }),
        ["final"] = DnsTag
    };

    private static JsonObject TunnelBase(int socksPort, string user, string password, int apiPort, string apiToken, JsonArray rules) => new()
    {
        ["log"] = new JsonObject { ["level"] = "warn" },
        ["inbounds"] = new JsonArray(new JsonObject
        {
            ["type"] = "tun",
            ["tag"] = "tun-in",
            ["interface_name"] = ProductIdentity.TunnelName,
            ["address"] = new JsonArray(TunnelAddressV4, TunnelAddressV6),
            ["mtu"] = 9000,
            ["auto_route"] = true,
            ["strict_route"] = true,
            ["stack"] = "system"
        }),
        ["outbounds"] = new JsonArray(
            new JsonObject
            {
                ["type"] = "socks",
                ["tag"] = ProxyTag,
                ["server"] = "127.0.0.1",
                ["server_port"] = socksPort,
                ["version"] = "5",
                ["username"] = user,
                ["password"] = password
            },
            new JsonObject { ["type"] = "direct", ["tag"] = DirectTag }),
        ["route"] = new JsonObject
        {
            ["rules"] = rules,
            ["final"] = ProxyTag,
            ["auto_detect_interface"] = true
        },
        ["experimental"] = new JsonObject
        {
            ["clash_api"] = new JsonObject
            {
                ["external_controller"] = "127.0.0.1:" + apiPort,
                ["secret"] = apiToken
            }
        }
    };
}
