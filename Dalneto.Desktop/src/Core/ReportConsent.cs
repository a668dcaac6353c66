namespace Dalneto.Core;

/// <summary>The user's consent to automatic reports, given to one endpoint at one time.</summary>
public sealed record ReportConsent(string Endpoint, DateTimeOffset GrantedAt)
{
}
