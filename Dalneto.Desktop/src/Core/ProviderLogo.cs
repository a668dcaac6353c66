using System.Buffers.Binary;

namespace Dalneto.Core;

/// <summary>The provider's logo: a PNG of at most 256 KB and 1024×1024 pixels, kept as base64 in the saved state.</summary>
public static class ProviderLogo
{
    public const int MaxBytes = 256 * 1024;
    const int MaxSide = 1024;
    static ReadOnlySpan<byte> Signature => [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A];

    /// <summary>
    /// Fetches the logo over HTTPS with the given client (the one the subscription came through) or
    /// a client of its own. A logo is optional: anything but cancellation gives null.
    /// </summary>
    public static async Task<string?> DownloadAsync(string? url, CancellationToken ct, HttpClient? client)
    {
        if (SubscriptionMetadata.NormalizeProviderUrl(url) is not { } address) return null;
        using var owned = client is null ? new HttpClient() : null;
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromSeconds(10));
        try
        {
            using var response = await (client ?? owned!).GetAsync(address, HttpCompletionOption.ResponseHeadersRead, timeout.Token).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode) return null;
            var bytes = await ReadAsync(response.Content, MaxBytes, timeout.Token).ConfigureAwait(false);
            return bytes is null ? null : NormalizePng(Convert.ToBase64String(bytes));
        }
        catch (Exception error) when (error is HttpRequestException or IOException or OperationCanceledException && !ct.IsCancellationRequested)
        {
            return null;
        }
    }

    /// <summary>The same base64 PNG when it is one within the limits, else null.</summary>
    public static string? NormalizePng(string? png)
    {
        if (string.IsNullOrEmpty(png) || png.Length > (MaxBytes + 2) / 3 * 4) return null;
        var bytes = new byte[png.Length * 3 / 4];
        if (!Convert.TryFromBase64String(png, bytes, out var length) || length < 33) return null;
        var data = bytes.AsSpan(0, length);
        // The first chunk of a PNG is IHDR, holding the width and height.
        if (!data[..8].SequenceEqual(Signature) || !data[12..16].SequenceEqual("IHDR"u8)) return null;
        var width = BinaryPrimitives.ReadUInt32BigEndian(data[16..20]);
        var height = BinaryPrimitives.ReadUInt32BigEndian(data[20..24]);
        return width is >= 1 and <= MaxSide && height is >= 1 and <= MaxSide ? Convert.ToBase64String(data) : null;
    }

    /// <summary>Reads a response body, or null when it is longer than <paramref name="limit"/> bytes.</summary>
    internal static async Task<byte[]?> ReadAsync(HttpContent content, int limit, CancellationToken ct)
    {
        if (content.Headers.ContentLength > limit) return null;
        await using var stream = await content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        using var buffer = new MemoryStream();
        var chunk = new byte[16384];
        int read;
        while ((read = await stream.ReadAsync(chunk, ct).ConfigureAwait(false)) > 0)
        {
            if (buffer.Length + read > limit) return null;
            buffer.Write(chunk, 0, read);
        }
        return buffer.ToArray();
    }
}
