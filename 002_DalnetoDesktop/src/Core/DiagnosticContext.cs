using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Dalneto.Core;

public sealed record DiagnosticContext(string Mode, string State, int ServerCount, bool AutoRecover, bool AutomaticUpdates)
{
}
