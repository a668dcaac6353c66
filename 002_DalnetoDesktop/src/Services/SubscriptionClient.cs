using System.Diagnostics;
using Avalonia.Controls;
using Dalneto.Core;

namespace Dalneto.Desktop.Services;

public class SubscriptionClient : IDisposable
{
    public SubscriptionClient() => throw new NotImplementedException();
    public SubscriptionClient(HttpMessageHandler handler) => throw new NotImplementedException();
    public static Uri ValidateUrl(string url) => throw new NotImplementedException();
    public Task<SubscriptionDownload> DownloadAsync(string url, CancellationToken ct) => throw new NotImplementedException();
    public Task<SubscriptionDownload> DownloadWithFallbackAsync(string url, IReadOnlyList<string> fallbackUrls, CancellationToken ct) => throw new NotImplementedException();
    public void Dispose() => throw new NotImplementedException();
}
