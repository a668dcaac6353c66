/*
 * Fetches subscription text from an HTTPS address and turns it into a SubscriptionDownload.
 * FetchAsync issues each GET itself and checks every redirect target with ValidateUrl. It reads at
 * most MaxBytes of the body, decodes it as strict UTF-8, then passes it to SubscriptionMetadata
 * and SubscriptionParser. The same HttpClient also fetches the provider's logo.
 * DownloadWithFallbackAsync wraps FetchAsync to walk a list of addresses.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Runtime.ExceptionServices;
using Dalneto.Core;

namespace Dalneto.Desktop.Services;

/// <summary>
/// Downloads a subscription over HTTPS and reads it. Redirects are followed here (up to three, each
/// checked like the address itself), so a permanent one can become the migration offer; a caller's
/// handler therefore has AllowAutoRedirect off.
/// </summary>
public class SubscriptionClient : IDisposable
{
    /// <summary>
    /// The body cap given to ProviderLogo.ReadAsync; a null result from it means the cap was
    /// passed, and FetchAsync turns that into a ProfileException.
    /// </summary>
    const int MaxBytes = 2 * 1024 * 1024;
    /// <summary>
    /// hop counts from 0, so hops 0 to 2 may follow a redirect; a redirect answered at hop 3, the
    /// fourth response, throws.
    /// </summary>
    const int MaxRedirects = 3;
    readonly HttpClient client;

    public SubscriptionClient() : this(new SocketsHttpHandler
    {
        AllowAutoRedirect = false,
        AutomaticDecompression = DecompressionMethods.All,
        ConnectTimeout = TimeSpan.FromSeconds(10),
    }) { }

    public SubscriptionClient(HttpMessageHandler handler)
    {
        // The client owns and disposes the handler; the 30-second limit covers each GET, including
        // every redirect hop.
        client = new HttpClient(handler, true) { Timeout = TimeSpan.FromSeconds(30) };
        // Three version parts are used (for example 1.4.2), or 1.0.0 when the assembly has no
        // version.
        client.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue(ProductIdentity.StorageName,
            typeof(SubscriptionClient).Assembly.GetName().Version?.ToString(3) ?? "1.0.0"));
    }

    /// <summary>An absolute HTTPS address without user info, at most 2048 characters; a ProfileException otherwise.</summary>
    public static Uri ValidateUrl(string url)
    {
        // The length is checked on the untrimmed string, but the trimmed one is parsed.
        if (string.IsNullOrWhiteSpace(url) || url.Length > 2048 || !Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri) || uri.Host.Length == 0)
            throw new ProfileException(L10n.Text("Ссылка подписки некорректна."));
        if (uri.Scheme != Uri.UriSchemeHttps)
            throw new ProfileException(L10n.Text("Для подписки нужна защищённая HTTPS-ссылка."));
        if (uri.UserInfo.Length > 0)
            throw new ProfileException(L10n.Text("Ссылка подписки не должна содержать имя пользователя и пароль."));
        return uri;
    }

    public Task<SubscriptionDownload> DownloadAsync(string url, CancellationToken ct) => FetchAsync(url, true, ct);

    /// <summary>
    /// Tries the address, then each fallback address in turn; when all fail, the first failure is
    /// thrown (it carries the provider's retry time, if any). Cancellation stops at once.
    /// </summary>
    public async Task<SubscriptionDownload> DownloadWithFallbackAsync(string url, IReadOnlyList<string> fallbackUrls, CancellationToken ct)
    {
        ExceptionDispatchInfo? first = null;
        // Copies of the primary address are dropped from the fallbacks, and the primary is tried
        // first; duplicates among the fallbacks stay.
        foreach (var candidate in fallbackUrls.Where(u => u != url).Prepend(url))
        {
            try { return await FetchAsync(candidate, candidate == url, ct).ConfigureAwait(false); }
            catch (Exception error) when (!ct.IsCancellationRequested &&
                error is HttpRequestException or ProfileException or IOException or OperationCanceledException)
            {
                // Only the first error is kept; later ones are discarded.
                first ??= ExceptionDispatchInfo.Capture(error);
            }
        }
        // The sequence always holds url, so at least one attempt failed and first is set; the next
        // line only satisfies the compiler.
        first!.Throw();
        throw new InvalidOperationException();
    }

    async Task<SubscriptionDownload> FetchAsync(string url, bool primary, CancellationToken ct)
    {
        var address = ValidateUrl(url);
        // Stays true only while every hop so far was 301 or 308.
        var permanent = true;
        for (var hop = 0; ; hop++)
        {
            using var response = await client.GetAsync(address, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            var status = (int)response.StatusCode;
            // A 3xx without a Location header is not followed; it falls through to the error
            // below.
            if (status is >= 300 and < 400 && response.Headers.Location is { } location)
            {
                if (hop == MaxRedirects) throw new SubscriptionRequestException(L10n.Text("Провайдер перенаправляет подписку слишком много раз."));
                // A relative Location resolves against the current address, and the result must
                // pass ValidateUrl, so a redirect to plain HTTP is refused.
                address = ValidateUrl(new Uri(address, location).AbsoluteUri);
                permanent &= response.StatusCode is HttpStatusCode.MovedPermanently or HttpStatusCode.PermanentRedirect;
                continue;
            }
            if (!response.IsSuccessStatusCode)
                throw new SubscriptionRequestException(status is 429 or 503
                    ? L10n.Text("Провайдер временно ограничил обновление подписки. Повторите позже.")
                    : L10n.Format("Сервер подписки ответил ошибкой {0}.", status), RetryAt(response.Headers.RetryAfter));
            var body = await ProviderLogo.ReadAsync(response.Content, MaxBytes, ct).ConfigureAwait(false)
                ?? throw new ProfileException(L10n.Text("Подписка больше 2 МБ."));
            string text;
            // The decoder throws on invalid UTF-8 instead of substituting characters.
            try { text = new System.Text.UTF8Encoding(false, true).GetString(body); }
            catch (System.Text.DecoderFallbackException) { throw new ProfileException(L10n.Text("Подписка не является текстом.")); }
            var envelope = SubscriptionMetadata.Read(text, response.Headers);
            var import = SubscriptionParser.Parse(envelope.Content);
            // SuggestedUrl needs the primary address, at least one redirect, and only permanent
            // ones; a single 302 anywhere in the chain clears it.
            return new SubscriptionDownload
            {
                FetchedAt = DateTimeOffset.UtcNow, Import = import,
                ExpiresAt = envelope.ExpiresAt, TotalBytes = envelope.TotalBytes, UsedBytes = envelope.UsedBytes,
                ProviderName = envelope.ProviderName, ProviderMessage = envelope.ProviderMessage, SupportUrl = envelope.SupportUrl,
                ChannelUrl = envelope.ChannelUrl, WebsiteUrl = envelope.WebsiteUrl,
                LogoPng = await ProviderLogo.DownloadAsync(envelope.LogoUrl, ct, client).ConfigureAwait(false),
                SuggestedUrl = primary && permanent && hop > 0 ? address.AbsoluteUri : null,
            };
        }
    }

    /// <summary>The provider's Retry-After as a time, at most a day ahead.</summary>
    static DateTimeOffset? RetryAt(RetryConditionHeaderValue? header)
    {
        var now = DateTimeOffset.UtcNow;
        // A delta counts from now. For example, 120 seconds gives now plus 2 minutes, and a date
        // three days out is capped to now plus one day.
        var at = header?.Delta is { } delta ? now + delta : header?.Date;
        // A missing header or a time not after now gives null.
        return at is { } value && value > now ? (value > now.AddDays(1) ? now.AddDays(1) : value) : null;
    }

    public void Dispose() => client.Dispose();
}
