namespace Dalneto.Core;

/// <summary>
/// A support report: the program's version, the system, the connection settings in broad terms and
/// the journal's events of the last seven days. Like the journal it holds codes and error types
/// only, never a subscription link, key, token or server address.
/// </summary>
public sealed record DiagnosticReport(DateTimeOffset CreatedAt, string Version, string Platform,
    DiagnosticContext Context, IReadOnlyList<DiagnosticEvent> Events);
