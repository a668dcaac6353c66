using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Dalneto.Core;

public static class AutomaticReports
{
    public static DiagnosticReport? Pending(DiagnosticReport report, ReportConsent? consent, string? endpoint, DateTimeOffset? deliveredAt, DateTimeOffset? attemptedAt, DateTimeOffset now) => throw new NotImplementedException();
    public static Uri Endpoint(string endpoint) => throw new NotImplementedException();
}
