using System.Net;
using Dalneto.Core;

namespace Dalneto.Desktop.Services;

/// <summary>
/// What the network service needs to run the TUN engine for a session: the local SOCKS inbound it
/// forwards to, the API it serves, the server addresses routed around the tunnel and the policy.
/// The service builds the engine's configuration itself from these, the same way VpnEngine does
/// for a local engine, so a client chooses the parameters but never the configuration.
/// </summary>
public sealed record TunnelStartRequest(int SocksPort, string ProxyPassword, int ApiPort, string ApiToken, IReadOnlyList<string> ServerAddresses, bool ProviderJson, bool ProviderDns, bool BypassLan, NetworkPolicy Policy)
{
    /// <summary>The user name of VpnEngine's local SOCKS inbound.</summary>
    public const string ProxyUser = "dalneto";

    /// <param name="xrayPath">The client's xray, whose own connections bypass the tunnel for provider JSON.</param>
    internal string Configuration(string xrayPath)
    {
        if (SocksPort is < 1024 or > 65535 || ApiPort is < 1024 or > 65535 || SocksPort == ApiPort)
            throw new InvalidDataException("The tunnel ports are out of range.");
        // VpnEngine draws both secrets as 24 random bytes in hex.
        if (!Secret(ProxyPassword) || !Secret(ApiToken)) throw new InvalidDataException("The tunnel secrets are malformed.");
        var servers = new List<IPAddress>();
        foreach (var address in ServerAddresses ?? [])
            servers.Add(IPAddress.TryParse(address, out var parsed) ? parsed : throw new InvalidDataException("A server address is malformed."));
        if (!ProviderJson && servers.Count != 1) throw new InvalidDataException("A link profile names exactly one server.");
        var config = ProviderJson
            ? ConfigurationBuilder.ProviderTunnel(SocksPort, ProxyUser, ProxyPassword, ApiPort, ApiToken, xrayPath, ProviderDns)
            : ConfigurationBuilder.Tunnel(SocksPort, ProxyUser, ProxyPassword, servers, ApiPort, ApiToken, BypassLan);
        (Policy ?? new NetworkPolicy()).Validate().ApplyTunnel(config, ProviderJson);
        return ConfigurationBuilder.Serialize(config);
    }

    private static bool Secret(string? value) => value is { Length: 48 } && value.All(Uri.IsHexDigit);
}
