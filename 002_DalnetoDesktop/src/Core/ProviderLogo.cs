using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Dalneto.Core;

public static class ProviderLogo
{
    public static Task<string?> DownloadAsync(string? url, CancellationToken ct, HttpClient? client) => throw new NotImplementedException();
    public static string? NormalizePng(string? png) => throw new NotImplementedException();
}
