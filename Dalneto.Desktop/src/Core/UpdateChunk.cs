namespace Dalneto.Core;

/// <summary>One block of the package: its plain size and SHA-256, and the size and SHA-256 of its Brotli blob.</summary>
public class UpdateChunk
{
    public int Bytes { get; init; }
    public long DownloadBytes { get; init; }
    public string DownloadSha256 { get; init; } = "";
    public string Sha256 { get; init; } = "";
}
