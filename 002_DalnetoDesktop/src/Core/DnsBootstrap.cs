using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Dalneto.Core;

public static class DnsBootstrap
{
    public static Task<IPAddress[]> ResolveAsync(string host, CancellationToken ct) => throw new NotImplementedException();
    public static Task<JsonNode> PrepareProviderAsync(JsonObject document, CancellationToken ct, Func<string, CancellationToken, Task<IPAddress[]>> resolve) => throw new NotImplementedException();
}
