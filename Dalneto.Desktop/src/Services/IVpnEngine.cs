/*
 * Defines what the desktop expects of a VPN engine. Configure takes a network policy and
 * ConnectAsync opens a session from a server profile, optionally full-tunnel, LAN-bypassing or as
 * system proxy. Changed reports state moves, and DisconnectAsync or disposal ends the session.
 */
using Dalneto.Core;

namespace Dalneto.Desktop.Services;

public interface IVpnEngine : IAsyncDisposable
{
    ConnectionState State { get; }
    event Action<ConnectionUpdate>? Changed;
    int LatencyMs { get; }
    void Configure(NetworkPolicy policy);
    Task ConnectAsync(ServerProfile profile, bool fullTunnel, bool bypassLan, CancellationToken ct = default, bool systemProxy = false);
    Task DisconnectAsync();
    Task<string?> QueryPublicAddressAsync(bool ipv6, CancellationToken ct = default);
    Task<TrafficSnapshot?> ReadTrafficAsync(CancellationToken ct = default);
}
