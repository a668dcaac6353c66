using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Dalneto.Core;

public static class XrayDocument
{
    public static IEnumerable<string> Assets(string json) => throw new NotImplementedException();
    public static JsonObject Read(string json) => throw new NotImplementedException();
    public static bool HasDns(string json) => throw new NotImplementedException();
}
