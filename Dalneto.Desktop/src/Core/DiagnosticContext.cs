namespace Dalneto.Core;

/// <summary>The connection settings a report describes: mode and state names, how many servers, and two switches.</summary>
public sealed record DiagnosticContext(string Mode, string State, int ServerCount, bool AutoRecover, bool AutomaticUpdates)
{
}
