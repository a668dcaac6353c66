using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Dalneto.Core;

/// <summary>
/// What a provider tells about its subscription beside the servers. The values come from response
/// headers or from "#name: value" lines in the body (the body wins), plain or as "base64:…":
/// profile-title, subscription-userinfo (upload, download, total, expire), support-url,
/// profile-web-page-url, channel-url, logo-url and announce.
/// </summary>
public static class SubscriptionMetadata
{
    static readonly string[] Keys = ["profile-title", "subscription-userinfo", "support-url", "profile-web-page-url", "channel-url", "logo-url", "announce"];

    /// <summary>Reads the metadata of a subscription; <paramref name="headers"/> is the response's HttpHeaders, a name/value list or null.</summary>
    public static SubscriptionEnvelope Read(string input, object? headers)
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        IEnumerable<(string Key, string? Value)> pairs = headers switch
        {
            null => [],
            IEnumerable<KeyValuePair<string, IEnumerable<string>>> many => many.Select(h => (h.Key, h.Value.FirstOrDefault())),
            IEnumerable<KeyValuePair<string, string>> single => single.Select(h => (h.Key, (string?)h.Value)),
            _ => throw new ArgumentException("Unsupported header collection.", nameof(headers)),
        };
        foreach (var (key, value) in pairs)
            if (value is not null && Keys.Contains(key, StringComparer.OrdinalIgnoreCase)) values[key] = value.Trim();
        var content = new List<string>();
        foreach (var line in SubscriptionParser.Unwrap(input ?? "").Split('\n'))
        {
            var text = line.Trim();
            var colon = text.IndexOf(':');
            if (text.StartsWith('#') && colon > 1 && Keys.Contains(text[1..colon].Trim(), StringComparer.OrdinalIgnoreCase))
                values[text[1..colon].Trim()] = text[(colon + 1)..].Trim();
            else
                content.Add(line);
        }
        string? Value(string key) => values.TryGetValue(key, out var value)
            ? value.StartsWith("base64:", StringComparison.OrdinalIgnoreCase) ? SubscriptionParser.DecodeBase64(value[7..]) : value
            : null;
        long? upload = null, download = null, total = null, expire = null;
        foreach (var part in (Value("subscription-userinfo") ?? "").Split(';', StringSplitOptions.TrimEntries))
        {
            var equals = part.IndexOf('=');
            if (equals <= 0 || !long.TryParse(part[(equals + 1)..].Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var number)) continue;
            switch (part[..equals].Trim().ToLowerInvariant())
            {
                case "upload": upload = number; break;
                case "download": download = number; break;
                case "total": total = number; break;
                case "expire": expire = number; break;
            }
        }
        return new SubscriptionEnvelope
        {
            Content = string.Join('\n', content).Trim(),
            ProviderName = NormalizeName(Value("profile-title")),
            ProviderMessage = NormalizeMessage(Value("announce")),
            SupportUrl = NormalizeSupportUrl(Value("support-url")),
            ChannelUrl = NormalizeSupportUrl(Value("channel-url")),
            WebsiteUrl = NormalizeProviderUrl(Value("profile-web-page-url")),
            LogoUrl = NormalizeProviderUrl(Value("logo-url")),
            // Used traffic is upload plus download; a total or expiry of 0 means unlimited.
            UsedBytes = upload is null && download is null ? null : (long)Math.Min((decimal)(upload ?? 0) + (download ?? 0), long.MaxValue),
            TotalBytes = total is > 0 ? total : null,
            ExpiresAt = expire is > 0 and < 253402300800 ? DateTimeOffset.FromUnixTimeSeconds(expire.Value) : null,
        };
    }

    /// <summary>A provider, subscription or preset name on one line, at most 64 characters; null when nothing is left.</summary>
    public static string? NormalizeName(string? value) => Clean(value, 64) is { Length: > 0 } name ? name : null;

    /// <summary>The provider's announcement: line breaks kept, at most 500 characters.</summary>
    public static string? NormalizeMessage(string? value) => Clean(value, 500, true) is { Length: > 0 } message ? message : null;

    /// <summary>A link the program may open: absolute HTTPS without user info; null otherwise.</summary>
    public static string? NormalizeProviderUrl(string? value)
    {
        if (string.IsNullOrWhiteSpace(value) || value.Length > 2048) return null;
        return Uri.TryCreate(value.Trim(), UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps &&
            uri.Host.Length > 0 && uri.UserInfo.Length == 0 ? uri.AbsoluteUri : null;
    }

    /// <summary>Like NormalizeProviderUrl, and a Telegram contact (@name or tg://resolve?domain=name) becomes its t.me link.</summary>
    public static string? NormalizeSupportUrl(string? value)
    {
        var text = value?.Trim() ?? "";
        if (text.StartsWith("tg://resolve?domain=", StringComparison.OrdinalIgnoreCase)) text = "@" + text[20..].Split('&')[0];
        return Regex.IsMatch(text, "^@[A-Za-z0-9_]{4,32}$") ? "https://t.me/" + text[1..] : NormalizeProviderUrl(text);
    }

    /// <summary>
    /// Drops control, zero-width and text-direction characters, collapses white space (keeping single blank
    /// lines when <paramref name="lines"/>), trims and cuts to <paramref name="max"/> text elements.
    /// </summary>
    internal static string Clean(string? value, int max, bool lines = false)
    {
        if (string.IsNullOrEmpty(value)) return "";
        var builder = new StringBuilder(Math.Min(value.Length, 65536));
        foreach (var c in value.Length > 65536 ? value[..65536] : value)
            builder.Append(c == '\n' && lines ? '\n' : char.IsControl(c) || c is '\u200B' or '\u200E' or '\u200F' or '\u061C' or '\uFEFF' or >= '\u202A' and <= '\u202E' or >= '\u2066' and <= '\u2069' ? ' ' : c);
        var text = Regex.Replace(builder.ToString(), @"[^\S\n]+", " ");
        text = Regex.Replace(text, @" ?\n ?", "\n");
        text = Regex.Replace(text, @"\n{3,}", "\n\n").Trim();
        var elements = new StringInfo(text);
        return elements.LengthInTextElements > max ? elements.SubstringByTextElements(0, max).TrimEnd() : text;
    }
}
