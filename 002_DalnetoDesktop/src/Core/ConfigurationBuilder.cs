using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Dalneto.Core;

public static class ConfigurationBuilder
{
    public static JsonObject Xray(ServerProfile profile, int socksPort, string user, string password, string? serverAddress, int? httpPort) => throw new NotImplementedException();
    public static string Serialize(JsonObject config) => throw new NotImplementedException();
    public static JsonObject ProviderTunnel(int socksPort, string user, string password, int apiPort, string apiToken, string xrayPath, bool providerDns) => throw new NotImplementedException();
    public static JsonObject Tunnel(int socksPort, string user, string password, IReadOnlyList<IPAddress> servers, int apiPort, string apiToken, bool bypassLan) => throw new NotImplementedException();
}
