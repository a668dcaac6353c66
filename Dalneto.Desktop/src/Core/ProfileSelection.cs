using System.Text.Json;
using System.Text.Json.Nodes;

namespace Dalneto.Core;

public static class ProfileSelection
{
    /// <summary>
    /// True for a provider Xray document that balances between its servers by itself: measuring
    /// it tells nothing about one server, so automatic selection prefers the other candidates.
    /// </summary>
    public static bool IsNativeAutomatic(ServerProfile profile)
    {
        if (!profile.IsXrayJson || string.IsNullOrEmpty(profile.XrayJson)) return false;
        try { return JsonNode.Parse(profile.XrayJson)?["routing"]?["balancers"] is JsonArray { Count: > 0 }; }
        catch (JsonException) { return false; }
        catch (InvalidOperationException) { return false; }
    }
}
