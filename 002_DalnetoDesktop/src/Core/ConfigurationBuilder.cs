using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Dalneto.Core;

public static partial class ConfigurationBuilder
{
    public static JsonObject Xray(ServerProfile profile, int socksPort, string user, string password, string? serverAddress, int? httpPort) => throw new NotImplementedException();
    public static string Serialize(JsonObject config) => throw new NotImplementedException();
}
