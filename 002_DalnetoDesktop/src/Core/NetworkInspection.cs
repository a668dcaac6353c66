using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Dalneto.Core;

public static class NetworkInspection
{
    public static Task<string> PublicAddressAsync(HttpClient client, bool ipv6, CancellationToken ct) => throw new NotImplementedException();
    public static Task<PortalResult> CheckPortalAsync(HttpClient client, CancellationToken ct) => throw new NotImplementedException();
}
