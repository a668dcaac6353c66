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
    Armed,
    Attached,
    EngineActive,
    Reconnecting,
}
