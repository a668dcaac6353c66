using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Dalneto.Core;

public static class SubscriptionMetadata
{
    public static string? NormalizeName(string? value) => throw new NotImplementedException();
    public static string? NormalizeProviderUrl(string? value) => throw new NotImplementedException();
    public static string? NormalizeSupportUrl(string? value) => throw new NotImplementedException();
    public static string? NormalizeMessage(string? value) => throw new NotImplementedException();
    public static SubscriptionEnvelope Read(string input, object? headers) => throw new NotImplementedException();
}
