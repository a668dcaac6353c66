namespace Dalneto.Core;

/// <summary>A rule for one application, by the full path of its executable (TUN mode only).</summary>
public sealed record AppRoute(string Path, RouteAction Action);
