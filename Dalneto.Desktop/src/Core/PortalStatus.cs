namespace Dalneto.Core;

/// <summary>What the captive-portal check found.</summary>
public enum PortalStatus
{
    /// <summary>The check address answered as it does on an open network (204).</summary>
    Open,
    /// <summary>Something on the way answered in its place: a sign-in page.</summary>
    Portal,
    /// <summary>The check address could not be reached or answered an error.</summary>
    Unknown,
}
