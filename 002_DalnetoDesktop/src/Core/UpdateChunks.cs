using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Dalneto.Core;

public static class UpdateChunks
{
    public static void EnsureRegularPath(string path) => throw new NotImplementedException();
    public static Task ScanAsync(Stream stream, Func<ReadOnlyMemory<byte>, long, ValueTask> block, CancellationToken ct) => throw new NotImplementedException();
    public static Uri BlobUri(string archiveUrl, UpdateChunk chunk) => throw new NotImplementedException();
    public static Task<byte[]> DecodeAsync(string path, UpdateChunk chunk, CancellationToken ct) => throw new NotImplementedException();
    public static Task<bool> MatchesAsync(string path, long bytes, string sha256, CancellationToken ct) => throw new NotImplementedException();
}
