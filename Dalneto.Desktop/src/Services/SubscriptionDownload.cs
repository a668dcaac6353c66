using Dalneto.Core;

namespace Dalneto.Desktop.Services;

/// <summary>One fetched subscription: its servers, the provider's metadata and logo, and where the provider moved it.</summary>
public class SubscriptionDownload
{
    public DateTimeOffset FetchedAt { get; init; }
    public DateTimeOffset? ExpiresAt { get; init; }
    public ImportResult Import { get; init; } = new();
    public long? TotalBytes { get; init; }
    public long? UsedBytes { get; init; }
    public string? ProviderName { get; init; }
    public string? SupportUrl { get; init; }
    public string? ChannelUrl { get; init; }
    public string? LogoPng { get; init; }
    public string? ProviderMessage { get; init; }
    public string? WebsiteUrl { get; init; }
    /// <summary>The new address when the provider answered with a permanent redirect; the migration offer shows it.</summary>
    public string? SuggestedUrl { get; init; }
}
