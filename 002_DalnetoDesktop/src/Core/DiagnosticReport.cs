using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Dalneto.Core;

public class DiagnosticReport
{
    public DateTimeOffset CreatedAt => throw new NotImplementedException();
    public IReadOnlyList<object> Events => throw new NotImplementedException();
}
