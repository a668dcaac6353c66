/*
 * Lists the two connection modes, Tun and Proxy, as plain enum values.
 */
namespace Dalneto.Desktop.Services;

public enum ConnectionMode
{
    Tun,
    Proxy,
}
