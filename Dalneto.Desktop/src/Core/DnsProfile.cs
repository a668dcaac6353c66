namespace Dalneto.Core;

/// <summary>
/// Who resolves names for the connection. The order is the order of the Routes page's DNS selector,
/// where index 4 is the custom server.
/// </summary>
public enum DnsProfile
{
    /// <summary>No override: the provider's or the system's resolver.</summary>
    System,
    Cloudflare,
    Google,
    Quad9,
    Custom,
}
