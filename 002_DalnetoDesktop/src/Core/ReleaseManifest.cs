using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Dalneto.Core;

public record ReleaseManifest
{
    public string Version { get; init; }
    public string? ChangelogUrl { get; init; }
    public string? Notes { get; init; }
    public string? Url { get; init; }
}
