namespace Dalneto.Core;

/// <summary>
/// What a domain or application rule does with matching traffic. The order is the order of the
/// Routes page's action selectors (index 0 is the default: through the VPN).
/// </summary>
public enum RouteAction
{
    Proxy,
    Direct,
    Block,
}
