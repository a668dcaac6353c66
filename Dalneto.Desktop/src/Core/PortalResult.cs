namespace Dalneto.Core;

/// <summary>The captive-portal check's finding and, for a portal, its sign-in page when one is known.</summary>
public record PortalResult
{
    public PortalStatus Status { get; init; }
    /// <summary>An http(s) address of the portal's sign-in page, or null.</summary>
    public Uri? SignIn { get; init; }
}
