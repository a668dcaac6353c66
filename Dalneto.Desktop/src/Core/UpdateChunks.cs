using System.IO.Compression;
using System.Security.Cryptography;

namespace Dalneto.Core;

/// <summary>How the package's files are cut into blocks, where a block's blob is, and the checks on paths and contents.</summary>
public static class UpdateChunks
{
    /// <summary>Files are cut into blocks of this size from their start; the last block of a file is shorter.</summary>
    public const int BlockBytes = 1024 * 1024;

    /// <summary>Refuses a path that is a link, or lies under one, so no update write or delete is redirected.</summary>
    public static void EnsureRegularPath(string path)
    {
        for (var current = Path.GetFullPath(path); !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current))
        {
            FileSystemInfo entry = Directory.Exists(current) ? new DirectoryInfo(current) : new FileInfo(current);
            if (entry.LinkTarget is not null) throw new IOException("Update path is a link: " + current);
        }
    }

    /// <summary>Hands each block of the stream, with its offset, to the callback.</summary>
    public static async Task ScanAsync(Stream stream, Func<ReadOnlyMemory<byte>, long, ValueTask> block, CancellationToken ct)
    {
        var buffer = new byte[BlockBytes];
        for (long offset = 0; ; offset += BlockBytes)
        {
            int read = await stream.ReadAtLeastAsync(buffer, BlockBytes, throwOnEndOfStream: false, ct);
            if (read == 0) return;
            await block(buffer.AsMemory(0, read), offset);
            if (read < BlockBytes) return;
        }
    }

    public static Uri BlobUri(string archiveUrl, UpdateChunk chunk)
    {
        var folder = new Uri(archiveUrl.EndsWith('/') ? archiveUrl : archiveUrl + "/", UriKind.Absolute);
        if (folder.Scheme != Uri.UriSchemeHttps) throw new UpdateServiceException("Update blocks need HTTPS");
        return new Uri(folder, chunk.DownloadSha256.ToLowerInvariant() + ".br");
    }

    /// <summary>Unpacks a downloaded blob; the block must come out at exactly its size and SHA-256.</summary>
    public static async Task<byte[]> DecodeAsync(string path, UpdateChunk chunk, CancellationToken ct)
    {
        EnsureRegularPath(path);
        await using var file = File.OpenRead(path);
        if (file.Length != chunk.DownloadBytes) throw new InvalidDataException("Invalid update block");
        await using var brotli = new BrotliStream(file, CompressionMode.Decompress);
        var data = new byte[chunk.Bytes];
        await brotli.ReadExactlyAsync(data, ct);
        if (await brotli.ReadAsync(new byte[1], ct) != 0
            || !Convert.ToHexString(SHA256.HashData(data)).Equals(chunk.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Invalid update block");
        return data;
    }

    public static async Task<bool> MatchesAsync(string path, long bytes, string sha256, CancellationToken ct)
    {
        EnsureRegularPath(path);
        if (!File.Exists(path) || new FileInfo(path).Length != bytes) return false;
        await using var file = File.OpenRead(path);
        return Convert.ToHexString(await SHA256.HashDataAsync(file, ct)).Equals(sha256, StringComparison.OrdinalIgnoreCase);
    }
}
