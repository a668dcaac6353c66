using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Dalneto.Core;

public static class LocalGrpc
{
    public static Task<byte[]> CallAsync(HttpClient client, string method, byte[] payload, CancellationToken ct) => throw new NotImplementedException();
    public static IReadOnlyDictionary<string, long> ReadStats(byte[] response) => throw new NotImplementedException();
}
