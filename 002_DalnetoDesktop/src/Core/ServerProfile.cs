using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Dalneto.Core;

public record ServerProfile
{
    public string DisplayName { get; init; }
    public string Id { get; init; }
    public string Name { get; init; }
    public string CountryCode { get; init; }
    public string Description { get; init; }
    public bool IsFavorite { get; init; }
    public int? MeasuredLatency { get; init; }
    public IReadOnlyList<ServerProfile> Members { get; init; }
    public bool IsAutomatic { get; init; }
    public bool IsXrayJson { get; init; }
    public string XrayJson { get; set; }
    public string Host { get; init; }
    public string ListTitle { get; init; }
    public string Protocol { get; init; }
    public IReadOnlyList<PhysicalServer> PhysicalServers { get; init; }
    public bool HighLatency => throw new NotImplementedException();
    public string LatencyLabel => throw new NotImplementedException();
}
