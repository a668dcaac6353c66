/*
 * Produces an uppercase hex SHA-256 digest that summarizes the physical Ethernet and Wi-Fi
 * adapters, so two digests can be compared to detect a change of network path. Each adapter
 * contributes its id, operational status, sorted IPv4 addresses and sorted gateways. The
 * per-adapter entries are also sorted before joining, so adapter enumeration order does not affect
 * the digest. Returns null when the adapter query throws NetworkInformationException.
 */
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;

namespace Dalneto.Desktop.Services;

/// <summary>Collision-resistant network path identity; absence deliberately invalidates observations.</summary>
internal static class PhysicalNetworkMonitor
{
    public static string? Fingerprint()
    {
        try
        {
            // An adapter is dropped when its name or description contains any listed word,
            // case-insensitively, so tunnels and virtual switches do not change the digest.
            var value = string.Join(
                '|',
                NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n => n.NetworkInterfaceType is NetworkInterfaceType.Ethernet or NetworkInterfaceType.Wireless80211)
                    .Where(n => !new[] { "virtual", "vpn", "wintun", "wireguard", "hyper-v", "tap-", "tun", "tailscale" }.Any(word => (n.Name + ' ' + n.Description).Contains(word, StringComparison.OrdinalIgnoreCase)))
                    .Select(n =>
                    {
                        var properties = n.GetIPProperties();
                        // Only IPv4 unicast addresses are kept, while gateways of any address
                        // family are included; a status change such as Up to Down alone is enough
                        // to give a different digest.
                        return n.Id + ':' + n.OperationalStatus + ':' +
                            string.Join(',', properties.UnicastAddresses.Where(a => a.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork).Select(a => a.Address.ToString()).Order()) + ':' +
                            string.Join(',', properties.GatewayAddresses.Select(a => a.Address.ToString()).Order());
                    })
                    .Order());
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)));
        }
        catch (NetworkInformationException) { return null; }
    }
}
