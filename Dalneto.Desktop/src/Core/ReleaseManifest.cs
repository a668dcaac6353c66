namespace Dalneto.Core;

/// <summary>
/// A release as the publisher signed it (SignedDocuments.Release checks it): which program, version and
/// platform it is for, how long the offer holds, and where the full package (Url), the block catalog
/// and the catalog's blocks (Chunks) are. Addresses may be relative to the feed address.
/// </summary>
public record ReleaseManifest
{
    public string AppId { get; init; } = "";
    public string Version { get; init; } = "";
    public string Architecture { get; init; } = "";
    public DateTimeOffset Published { get; init; }
    public DateTimeOffset Expires { get; init; }
    /// <summary>The oldest installed version that may update to this one automatically.</summary>
    public string? MinimumVersion { get; init; }
    /// <summary>The share of installations, in percent, that the staged rollout offers this release to.</summary>
    public int Rollout { get; init; } = 100;
    public string? ChangelogUrl { get; init; }
    public string? Notes { get; init; }
    /// <summary>The full package (ZIP), or null when the release is announced without a download.</summary>
    public string? Url { get; init; }
    public string? Sha256 { get; init; }
    public long Bytes { get; init; }
    /// <summary>The Brotli-compressed block catalog of the package's files.</summary>
    public string? Catalog { get; init; }
    public string? CatalogSha256 { get; init; }
    public long CatalogBytes { get; init; }
    /// <summary>The folder of the compressed blocks, each named by its SHA-256 with ".br".</summary>
    public string? Chunks { get; init; }
}
