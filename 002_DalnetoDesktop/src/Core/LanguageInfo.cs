using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Dalneto.Core;

public record LanguageInfo
{
    public string Code { get; init; }
    public string NativeName { get; init; }
}
