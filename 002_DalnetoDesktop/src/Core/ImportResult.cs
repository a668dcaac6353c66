using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Dalneto.Core;

public class ImportResult
{
    public IReadOnlyList<ServerProfile> Servers { get; init; }
    public IReadOnlyList<string> Warnings { get; init; }
}
