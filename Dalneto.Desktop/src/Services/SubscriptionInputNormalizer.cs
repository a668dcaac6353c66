using Dalneto.Core;

namespace Dalneto.Desktop.Services;

public static class SubscriptionInputNormalizer
{
    public static string Normalize(string value)
    {
        value = value.Trim().Trim('\uFEFF', '\u200B', '\u200E', '\u200F').Trim();
        // Inputs over 2 MiB are only trimmed.
        if (value.Length > 2 * 1024 * 1024) return value;
        if (value.StartsWith('<') && value.EndsWith('>') && !value.Contains('\n')) value = value[1..^1].Trim();
        // For "[a](u)" the separator is at index 2, so the target starts at 4 and the final
        // parenthesis is dropped.
        if (value.StartsWith('[') && value.EndsWith(')') && value.IndexOf("](", StringComparison.Ordinal) is > 0 and var split && Uri.TryCreate(value[(split + 2)..^1], UriKind.Absolute, out var markdownLink) && markdownLink.Scheme == Uri.UriSchemeHttps)
            value = markdownLink.AbsoluteUri;
        if (value.StartsWith("happ://add/", StringComparison.OrdinalIgnoreCase))
            value = Uri.UnescapeDataString(value["happ://add/".Length..]);
        if (value.StartsWith(ProductIdentity.Protocol + "://", StringComparison.OrdinalIgnoreCase) || value.StartsWith("luma://", StringComparison.OrdinalIgnoreCase))
            try { value = BrowserImport.Parse(value); }
            catch (ProfileException) { }
        return value.Trim();
    }
}
