namespace Dalneto.Core;

/// <summary>A rule for a domain and its subdomains; Domain is normalised by NetworkPolicy.NormalizeDomain.</summary>
public sealed record DomainRoute(string Domain, RouteAction Action);
