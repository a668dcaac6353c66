using System.Diagnostics;
using Avalonia.Controls;
using Dalneto.Core;

namespace Dalneto.Desktop.Services;

public class SubscriptionDownload
{
    public DateTimeOffset FetchedAt => throw new NotImplementedException();
    public DateTimeOffset? ExpiresAt => throw new NotImplementedException();
    public ImportResult Import => throw new NotImplementedException();
    public long? TotalBytes => throw new NotImplementedException();
    public long? UsedBytes => throw new NotImplementedException();
    public string? ProviderName => throw new NotImplementedException();
    public string? SupportUrl => throw new NotImplementedException();
    public string? ChannelUrl => throw new NotImplementedException();
    public string? LogoPng => throw new NotImplementedException();
    public string? ProviderMessage => throw new NotImplementedException();
    public string? WebsiteUrl => throw new NotImplementedException();
    public string? SuggestedUrl => throw new NotImplementedException();
}
