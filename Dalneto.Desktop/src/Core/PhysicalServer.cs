namespace Dalneto.Core;

/// <summary>One address a profile connects to; an Xray document may name several.</summary>
public sealed record PhysicalServer(string Endpoint);
