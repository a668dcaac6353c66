using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Dalneto.Core;

public class UpdateFile
{
    public IReadOnlyList<int> Chunks { get; init; }
    public long Bytes { get; init; }
    public string Path { get; init; }
    public string Sha256 { get; init; }
}
