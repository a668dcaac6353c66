using System.IO.Compression;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Dalneto.Core;

/// <summary>
/// The package cut into fixed blocks (UpdateChunks.BlockBytes): each distinct block once, and each file as
/// the list of its blocks. The catalog comes Brotli-compressed, with its SHA-256 in the signed manifest.
/// </summary>
public partial class UpdateChunkCatalog
{
    public IReadOnlyList<UpdateChunk> Chunks { get; init; } = [];
    public IReadOnlyList<UpdateFile> Files { get; init; } = [];

    private const int MaxBytes = 64 * 1024 * 1024;

    /// <summary>Reads a downloaded catalog and refuses one whose paths leave the install folder or whose blocks do not add up.</summary>
    public static async Task<UpdateChunkCatalog> ReadAsync(string path, CancellationToken ct)
    {
        UpdateChunks.EnsureRegularPath(path);
        using var text = new MemoryStream();
        await using (var file = File.OpenRead(path))
        await using (var brotli = new BrotliStream(file, CompressionMode.Decompress))
        {
            var buffer = new byte[81920];
            for (int n; (n = await brotli.ReadAsync(buffer, ct)) > 0;)
            {
                if (text.Length + n > MaxBytes) throw new InvalidDataException("Oversized update catalog");
                text.Write(buffer, 0, n);
            }
        }
        UpdateChunkCatalog catalog;
        try { catalog = JsonSerializer.Deserialize<UpdateChunkCatalog>(text.ToArray(), new JsonSerializerOptions(JsonSerializerDefaults.Web)) ?? throw new JsonException(); }
        catch (JsonException) { throw new InvalidDataException("Invalid update catalog"); }
        catalog.Validate();
        return catalog;
    }

    private void Validate()
    {
        var hashes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var chunk in Chunks)
            if (chunk is null || !Hash().IsMatch(chunk.Sha256) || !Hash().IsMatch(chunk.DownloadSha256) || !hashes.Add(chunk.Sha256)
                || chunk.Bytes is <= 0 or > UpdateChunks.BlockBytes || chunk.DownloadBytes <= 0 || chunk.DownloadBytes > UpdateChunks.BlockBytes + 4096)
                throw new InvalidDataException("Invalid update block");
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in Files)
        {
            // Relative paths of plain names only, so every file lands inside the install folder.
            if (file?.Path is not { Length: > 0 } path || !paths.Add(path) || path.Contains('\\') || path.Contains(':')
                || path.Split('/').Any(part => part is "" or "." or "..") || !Hash().IsMatch(file.Sha256) || file.Chunks is null)
                throw new InvalidDataException("Invalid update file");
            // Every block but the last is a full block, as ScanAsync cuts the installed files.
            long bytes = 0;
            for (int i = 0; i < file.Chunks.Count; i++)
            {
                if (file.Chunks[i] < 0 || file.Chunks[i] >= Chunks.Count) throw new InvalidDataException("Invalid update file");
                var size = Chunks[file.Chunks[i]].Bytes;
                if (i < file.Chunks.Count - 1 && size != UpdateChunks.BlockBytes) throw new InvalidDataException("Invalid update file");
                bytes += size;
            }
            if (bytes != file.Bytes) throw new InvalidDataException("Invalid update file");
        }
    }

    [GeneratedRegex("^[0-9a-f]{64}$")]
    private static partial Regex Hash();
}
