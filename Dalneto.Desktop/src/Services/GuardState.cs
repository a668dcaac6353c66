namespace Dalneto.Desktop.Services;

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
