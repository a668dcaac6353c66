using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Dalneto.Core;

public static class ConnectivityCheck
{
    public static Task<int> MeasureAsync(HttpClient client, CancellationToken ct, IEnumerable<Uri>? urls = null) => throw new NotImplementedException();
}
