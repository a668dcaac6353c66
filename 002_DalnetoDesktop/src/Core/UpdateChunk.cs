using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Dalneto.Core;

public class UpdateChunk
{
    public int Bytes { get; init; }
    public long DownloadBytes { get; init; }
    public string DownloadSha256 { get; init; }
    public string Sha256 { get; init; }
}
