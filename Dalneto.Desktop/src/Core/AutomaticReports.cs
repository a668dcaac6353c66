namespace Dalneto.Core;

/// <summary>
/// When the daily report goes out: only under consent given to the endpoint the brand names now,
/// once a local day, and after a failed try not again within the hour.
/// </summary>
public static class AutomaticReports
{
    internal static readonly TimeSpan RetryInterval = TimeSpan.FromHours(1);

    /// <summary>Returns the report when it is due now, else null.</summary>
    public static DiagnosticReport? Pending(DiagnosticReport report, ReportConsent? consent, string? endpoint,
        DateTimeOffset? deliveredAt, DateTimeOffset? attemptedAt, DateTimeOffset now)
    {
        // Consent counts only for the endpoint it was given to.
        if (consent is null || endpoint is null || consent.Endpoint != endpoint) return null;
        try { _ = Endpoint(endpoint); }
        catch (ProfileException) { return null; }
        if (deliveredAt is { } delivered && delivered.ToLocalTime().Date == now.ToLocalTime().Date) return null;
        // Duration() also holds back a try stamped ahead of a clock that was set back.
        if (attemptedAt is { } attempted && (now - attempted).Duration() < RetryInterval) return null;
        return report;
    }

    /// <summary>Checks a report endpoint: an absolute HTTPS address without user info or fragment.</summary>
    public static Uri Endpoint(string endpoint)
    {
        if (endpoint is { Length: <= 2048 } && Uri.TryCreate(endpoint, UriKind.Absolute, out var uri)
            && uri.Scheme == Uri.UriSchemeHttps && uri.UserInfo.Length == 0 && uri.Fragment.Length == 0)
            return uri;
        throw new ProfileException(L10n.Text("Недопустимый адрес сервера отчётов."));
    }
}
