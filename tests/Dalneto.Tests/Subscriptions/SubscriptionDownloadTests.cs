/*
 * Tests SubscriptionClient against ProviderStandIn and against a handler that always throttles. It
 * covers a full download with provider metadata, and storing the result through
 * SubscriptionLibrary and SecureStore. It also covers fallback addresses, and a moved subscription
 * that SubscriptionUpdates.Apply turns into a pending migration. Finally it checks that a 429
 * response becomes a retry time and that ValidateUrl refuses http addresses and credentials in the
 * URL.
 */
using System.Net;
using Dalneto.Core;
using Dalneto.Desktop.Services;

namespace Dalneto.Tests.Subscriptions;

public class SubscriptionDownloadTests
{
    [Fact]
    public async Task ImportsFromTheProviderOverHttpsAndKeepsItInTheStore()
    {
        using var provider = new ProviderStandIn();
        var url = provider.Url("/sub/demo");
        using var client = new SubscriptionClient();
        var download = await client.DownloadAsync(url, CancellationToken.None);

        Assert.Empty(download.Import.Warnings);
        Assert.Equal(["Berlin", "Trojan"], download.Import.Servers.Select(s => s.DisplayName));
        Assert.Equal("DE", download.Import.Servers[0].CountryCode);
        Assert.Equal("Welvifen Demo", download.ProviderName);
        // 100L << 30 is 100 × 1,073,741,824 = 107,374,182,400 bytes.
        Assert.Equal(100L << 30, download.TotalBytes);
        // 12.5 × 2^30 = 13,421,772,800 bytes.
        Assert.Equal((long)(12.5 * (1L << 30)), download.UsedBytes);
        // Expiry is about 30 days ahead; the window allows one day either side.
        Assert.InRange(download.ExpiresAt!.Value, DateTimeOffset.UtcNow.AddDays(29), DateTimeOffset.UtcNow.AddDays(31));
        Assert.Equal(provider.Url("/support"), download.SupportUrl);
        Assert.StartsWith("Плановые работы", download.ProviderMessage);
        Assert.NotNull(ProviderLogo.NormalizePng(download.LogoPng));
        Assert.Null(download.SuggestedUrl);

        // As ImportAsync stores a new subscription: the library gets it, the store writes and reads it back.
        var state = SubscriptionLibrary.BeginImport(new SavedState()) with
        {
            SubscriptionUrl = url, UpdatedAt = download.FetchedAt, ExpiresAt = download.ExpiresAt, UsedBytes = download.UsedBytes,
            TotalBytes = download.TotalBytes, ProviderName = download.ProviderName, ProviderSupportUrl = download.SupportUrl,
            ProviderChannelUrl = download.ChannelUrl, ProviderWebsiteUrl = download.WebsiteUrl, ProviderMessage = download.ProviderMessage,
            ProviderLogoPng = download.LogoPng, Servers = download.Import.Servers.ToList(), SelectedId = download.Import.Servers[1].Id,
            FavoriteIds = [download.Import.Servers[0].Id],
        };
        var folder = Directory.CreateTempSubdirectory().FullName;
        try
        {
            // Separate SecureStore instances save and load, so only what was written to the folder
            // can reach the loaded state.
            new SecureStore(folder).Save(state);
            var loaded = new SecureStore(folder).Load();
            Assert.Equal(state.Servers.Select(ServerMeasurement.Hash), loaded.Servers.Select(ServerMeasurement.Hash));
            Assert.Equal(state.Servers.Select(s => s.Id), loaded.Servers.Select(s => s.Id));
            Assert.Equal((state.SelectedId, state.FavoriteIds[0], state.ProviderLogoPng, state.ExpiresAt),
                (loaded.SelectedId, loaded.FavoriteIds[0], loaded.ProviderLogoPng, loaded.ExpiresAt));
            Assert.Equal(url, loaded.SubscriptionUrl);
        }
        finally { Directory.Delete(folder, true); }
    }

    [Fact]
    public async Task RefreshFallsBackAndAMovedSubscriptionBecomesTheMigrationOffer()
    {
        using var provider = new ProviderStandIn();
        using var client = new SubscriptionClient();
        // The primary address /sub/gone fails, and the fallback /sub/demo supplies the two
        // servers.
        var fallback = await client.DownloadWithFallbackAsync(provider.Url("/sub/gone"), [provider.Url("/sub/demo")], CancellationToken.None);
        Assert.Equal(2, fallback.Import.Servers.Count);
        Assert.Null(fallback.SuggestedUrl);
        // When every address fails, the primary's error is the one reported.
        var error = await Assert.ThrowsAsync<SubscriptionRequestException>(() =>
            client.DownloadWithFallbackAsync(provider.Url("/sub/gone"), [provider.Url("/nothing")], CancellationToken.None));
        // The primary's 404 is reported even though the fallback failed too.
        Assert.Contains("404", error.Message);

        // The provider's response for /moved/demo names /sub/demo as the new address.
        var moved = await client.DownloadAsync(provider.Url("/moved/demo"), CancellationToken.None);
        Assert.Equal(provider.Url("/sub/demo"), moved.SuggestedUrl);
        var saved = new SavedState { SubscriptionUrl = provider.Url("/moved/demo"), Servers = [fallback.Import.Servers[0]], SelectedId = fallback.Import.Servers[0].Id };
        // Apply records the migration offer, keeps the selection, and saves the replaced server
        // list as a single history entry.
        var next = SubscriptionUpdates.Apply(saved, moved);
        Assert.Equal(provider.Url("/sub/demo"), next.PendingMigrationUrl);
        Assert.Equal(saved.SelectedId, next.SelectedId);
        Assert.Equal(saved.Servers[0].Id, Assert.Single(next.SubscriptionHistory).Servers[0].Id);
    }

    [Fact]
    public async Task AThrottledRefreshWaitsForTheProvidersRetryTime()
    {
        // Every request goes to Throttled, so no connection to port 9 is made.
        using var client = new SubscriptionClient(new Throttled());
        var error = await Assert.ThrowsAsync<SubscriptionRequestException>(() => client.DownloadAsync("https://127.0.0.1:9/sub/demo", CancellationToken.None));
        Assert.InRange(error.RetryAt!.Value, DateTimeOffset.UtcNow.AddMinutes(59), DateTimeOffset.UtcNow.AddMinutes(61));
        var now = DateTimeOffset.UtcNow;
        // Failed carries the provider's retry time into SubscriptionRetryAt unchanged.
        Assert.Equal(error.RetryAt, SubscriptionUpdates.Failed(new SavedState { SubscriptionUrl = "https://127.0.0.1:9/sub/demo" }, now, error.RetryAt).SubscriptionRetryAt);

        Assert.Throws<ProfileException>(() => SubscriptionClient.ValidateUrl("http://127.0.0.1/sub"));
        Assert.Throws<ProfileException>(() => SubscriptionClient.ValidateUrl("https://user:pw@127.0.0.1/sub"));
    }

    sealed class Throttled : HttpMessageHandler
    {
        /// <summary>
        /// Always answers 429 with a Retry-After of one hour, whatever the request.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            Task.FromResult(new HttpResponseMessage(HttpStatusCode.TooManyRequests) { Headers = { RetryAfter = new(TimeSpan.FromHours(1)) } });
    }
}
