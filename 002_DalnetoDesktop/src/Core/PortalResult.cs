using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Dalneto.Core;

public record PortalResult
{
    public PortalStatus Status { get; init; }
    public Uri? SignIn { get; init; }
}
