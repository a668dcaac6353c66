using System.Net.Sockets;

namespace Dalneto.Desktop.Services;

/// <summary>
/// Covers the connection lifecycle, including the transitional states and a separate failure state.
/// </summary>
public enum ConnectionState
{
    Disconnected,
    Connecting,
    Connected,
    Disconnecting,
    Error,
}

public enum ConnectionMode
{
    Tun,
    Proxy,
}

public enum GuardState
{
    Off,
    On,
    Partial,
    Unavailable,
    /// <summary>The rules hold the network with no tunnel attached, as between two tunnels.</summary>
    Armed,
    /// <summary>The rules hold the network and let the tunnel through.</summary>
    Attached,
    EngineActive = Attached,
    Reconnecting = Armed,
}
