using System.Text.Json;
using System.Text.Json.Nodes;

namespace Dalneto.Core;

/// <summary>Reading a provider's own Xray JSON document.</summary>
public static class XrayDocument
{
    private static readonly JsonDocumentOptions Options = new() { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true };

    /// <summary>Parses the document; anything but a JSON object is a ProfileException.</summary>
    public static JsonObject Read(string json)
    {
        try
        {
            return JsonNode.Parse(json ?? "", documentOptions: Options) as JsonObject
                ?? throw new ProfileException(L10n.Text("Конфигурация Xray должна быть JSON-объектом."));
        }
        catch (JsonException)
        {
            throw new ProfileException(L10n.Text("Конфигурация Xray содержит ошибку JSON."));
        }
    }

    /// <summary>True when the document brings its own DNS servers.</summary>
    public static bool HasDns(string json) => Read(json)["dns"] is JsonObject dns && dns["servers"] is JsonArray { Count: > 0 };

    /// <summary>
    /// The external asset files the routing and DNS sections name: geosite.dat and geoip.dat for
    /// "geosite:" and "geoip:" entries, and the file of an "ext:file.dat:list" entry. They are
    /// looked up beside the engine, so a name that leaves that folder is refused.
    /// </summary>
    public static IEnumerable<string> Assets(string json)
    {
        var document = Read(json);
        var names = new SortedSet<string>(StringComparer.Ordinal);
        var hostKeys = (document["dns"]?["hosts"] as JsonObject)?.Select(p => p.Key) ?? [];
        foreach (var value in Strings(document["routing"]).Concat(Strings(document["dns"])).Concat(hostKeys))
        {
            if (value.StartsWith("geosite:", StringComparison.OrdinalIgnoreCase)) names.Add("geosite.dat");
            else if (value.StartsWith("geoip:", StringComparison.OrdinalIgnoreCase)) names.Add("geoip.dat");
            else if (value.StartsWith("ext:", StringComparison.OrdinalIgnoreCase) && value.Split(':') is { Length: >= 3 } parts)
            {
                if (parts[1].Length == 0 || parts[1].IndexOfAny(['/', '\\']) >= 0 || parts[1].Contains(".."))
                    throw new ProfileException(L10n.Format("Недопустимое имя внешнего файла: {0}", parts[1]));
                names.Add(parts[1]);
            }
        }
        return names;
    }

    /// <summary>A JSON string value, or null for anything else.</summary>
    internal static string? Text(JsonNode? node) =>
        node is JsonValue value && value.TryGetValue<string>(out var text) ? text : null;

    private static IEnumerable<string> Strings(JsonNode? node) => node switch
    {
        JsonObject o => o.SelectMany(p => Strings(p.Value)),
        JsonArray a => a.SelectMany(Strings),
        JsonValue v when Text(v) is { } s => [s],
        _ => []
    };
}
