using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Dalneto.Core;

public record NetworkPolicy
{
    public List<string> HealthCheckUrls { get; init; }
    public DnsProfile Dns { get; init; }
    public string? CustomDnsAddress { get; init; }
    public string? CustomDnsHost { get; init; }
    public string? CustomDnsIp { get; init; }
    public bool BlockAdvertising { get; init; }
    public bool OverrideProviderSettings { get; init; }
    public List<AppRoute> Applications { get; init; }
    public List<DomainRoute> Domains { get; init; }
    public NetworkPolicy Validate() => throw new NotImplementedException();
    public static string NormalizeDomain(string domain) => throw new NotImplementedException();
    public bool HasDnsOverride => throw new NotImplementedException();
    public JsonNode ApplyProviderSource(JsonObject document) => throw new NotImplementedException();
    public void ApplyXray(JsonObject config, bool enableDomainSniffing) => throw new NotImplementedException();
    public void EnableDomainSniffing(JsonObject config) => throw new NotImplementedException();
    public void ApplyTunnel(JsonObject config, bool providerJson) => throw new NotImplementedException();
}
