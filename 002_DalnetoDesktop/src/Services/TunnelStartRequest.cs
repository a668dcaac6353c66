using System.Diagnostics;
using Avalonia.Controls;
using Dalneto.Core;

namespace Dalneto.Desktop.Services;

public sealed record TunnelStartRequest(int SocksPort, string ProxyPassword, int ApiPort, string ApiToken, IReadOnlyList<string> ServerAddresses, bool ProviderJson, bool ProviderDns, bool BypassLan, NetworkPolicy Policy)
{
}
