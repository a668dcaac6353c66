namespace Dalneto.Desktop.Services;

/// <summary>
/// The result of checking a live connection: whether the internet answers through it, whether the
/// system proxy still points at it, and what the browser inspection found. Null means not known.
/// </summary>
public sealed record ConnectionVerification(bool? Reachable, bool? SystemProxyMatches, IReadOnlyList<string> BrowserFindings, bool BrowserInspectionComplete)
{
    /// <summary>Nothing could be checked: no connection, or it ended during the check.</summary>
    public static ConnectionVerification Unknown { get; } = new(null, null, [], false);
}
