using System.Diagnostics;
using System.Net;

namespace Dalneto.Core;

/// <summary>
/// The internet check behind the health probes and the ping: an address that answers HTTP 204
/// through the given client. The caller's addresses come first, then Cloudflare's and Google's.
/// </summary>
public static class ConnectivityCheck
{
    /// <summary>Replaces the default probes (space-separated links), e.g. with a stand-in on this machine.</summary>
    public const string DefaultsVariable = "WELVIFEN_CONNECTIVITY_URLS";

    internal static IReadOnlyList<Uri> Defaults =>
        Environment.GetEnvironmentVariable(DefaultsVariable) is { Length: > 0 } configured
            ? [.. configured.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(u => new Uri(u))]
            : [new("https://cp.cloudflare.com/generate_204"), new("https://www.google.com/generate_204")];

    /// <summary>
    /// Returns the round trip in milliseconds of the first address that answers 204. An address
    /// that fails, times out or answers otherwise moves on to the next; when none answers, a
    /// ProfileException. The caller's cancellation propagates.
    /// </summary>
    public static async Task<int> MeasureAsync(HttpClient client, CancellationToken ct, IEnumerable<Uri>? urls = null)
    {
        foreach (var url in (urls ?? []).Concat(Defaults).Distinct())
        {
            ct.ThrowIfCancellationRequested();
            var watch = Stopwatch.StartNew();
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, url);
                request.Headers.CacheControl = new() { NoCache = true };
                using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
                if (response.StatusCode == HttpStatusCode.NoContent) return Math.Max(1, (int)watch.ElapsedMilliseconds);
            }
            catch (HttpRequestException) { }
            catch (TaskCanceledException) when (!ct.IsCancellationRequested) { }
        }
        throw new ProfileException(L10n.Text("Адреса проверки интернета не ответили."));
    }
}
