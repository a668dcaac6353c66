namespace Dalneto.Desktop.Services;

/// <summary>What the kill switch's filters say, as WindowsGuard reads them from WFP.</summary>
public enum TunnelPhase
{
    /// <summary>No filter of the kill switch exists: the guard is off.</summary>
    Idle,
    /// <summary>The whole blocking set exists and no tunnel adapter is let through, so only the
    /// product's own programs, loopback and DHCP connect.</summary>
    Armed,
    /// <summary>The whole set plus the permits for the current tunnel adapter: traffic flows
    /// through the VPN only.</summary>
    Attached,
    /// <summary>Filters are missing, or the sublayer holds filters the guard did not write.</summary>
    Partial,
}
