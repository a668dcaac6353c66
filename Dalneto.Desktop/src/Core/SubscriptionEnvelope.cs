namespace Dalneto.Core;

/// <summary>A subscription's text without its metadata lines, and the metadata (see SubscriptionMetadata.Read).</summary>
public record SubscriptionEnvelope
{
    public DateTimeOffset? ExpiresAt { get; init; }
    public long? TotalBytes { get; init; }
    public long? UsedBytes { get; init; }
    public string Content { get; init; } = "";
    public string? ChannelUrl { get; init; }
    public string? LogoUrl { get; init; }
    public string? ProviderMessage { get; init; }
    public string? ProviderName { get; init; }
    public string? SupportUrl { get; init; }
    public string? WebsiteUrl { get; init; }
}
