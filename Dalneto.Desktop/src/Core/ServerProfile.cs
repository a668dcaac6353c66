using System.Text.Json.Serialization;

namespace Dalneto.Core;

/// <summary>
/// One server the user can connect to, as read from a share link or a provider's Xray JSON document.
/// The transport members (Protocol to AllowInsecure) are what ConfigurationBuilder turns into the
/// outbound; an automatic profile (a provider's balancer) holds its candidates in Members instead.
/// </summary>
public sealed record ServerProfile
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    /// <summary>The name as shown in lists: the name, or host:port when the link has none.</summary>
    public string DisplayName { get; init; } = "";
    /// <summary>The name as shown in short lists such as the tray menu: the name with its flag.</summary>
    public string ListTitle { get; init; } = "";
    /// <summary>Two-letter country code, upper case, or empty when unknown.</summary>
    public string CountryCode { get; init; } = "";
    public string Description { get; init; } = "";
    /// <summary>Set only on the copies the server list shows; the favourites live in SavedState.</summary>
    [JsonIgnore]
    public bool IsFavorite { get; init; }
    /// <summary>The last measured round trip in milliseconds, -1 for no answer, null before a check.</summary>
    [JsonIgnore]
    public int? MeasuredLatency { get; init; }

    /// <summary>vless, vmess, trojan or shadowsocks; "xray" for a provider JSON document.</summary>
    public string Protocol { get; init; } = "";
    public string Host { get; init; } = "";
    public int Port { get; init; }
    /// <summary>The user id (vless, vmess) or the password (trojan, shadowsocks).</summary>
    public string Credential { get; init; } = "";
    /// <summary>The shadowsocks cipher, or the vmess/vless encryption ("auto", "none").</summary>
    public string Method { get; init; } = "";
    public string Flow { get; init; } = "";
    /// <summary>tcp, ws, grpc, http or xhttp.</summary>
    public string Network { get; init; } = "tcp";
    public string Path { get; init; } = "";
    public string HostHeader { get; init; } = "";
    public string ServiceName { get; init; } = "";
    /// <summary>none, tls or reality.</summary>
    public string Security { get; init; } = "none";
    public string ServerName { get; init; } = "";
    public string Fingerprint { get; init; } = "";
    public string Alpn { get; init; } = "";
    public string PublicKey { get; init; } = "";
    public string ShortId { get; init; } = "";
    public string SpiderX { get; init; } = "";
    public bool AllowInsecure { get; init; }

    public bool IsXrayJson { get; init; }
    /// <summary>The provider's whole Xray document when IsXrayJson.</summary>
    public string XrayJson { get; set; } = "";
    public bool IsAutomatic { get; init; }
    public IReadOnlyList<ServerProfile> Members { get; init; } = [];
    public IReadOnlyList<PhysicalServer> PhysicalServers { get; init; } = [];

    [JsonIgnore]
    public bool HighLatency => MeasuredLatency is > 300;

    [JsonIgnore]
    public string LatencyLabel => MeasuredLatency switch
    {
        null => "",
        < 0 => L10n.Text("нет ответа"),
        var value => L10n.Format("{0} мс", value),
    };
}
