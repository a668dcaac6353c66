using System.Text.RegularExpressions;
using Dalneto.Core;

namespace Dalneto.Desktop.Services;

/// <summary>The optional support control agent that a device is paired with (SavedState.Control*).</summary>
public partial class ControlClient
{
    /// <summary>
    /// Checks the agent's base address: HTTPS, or plain HTTP to this machine only, since the device
    /// token travels with every request; no user info, query or fragment.
    /// </summary>
    public static void ValidateEndpoint(string endpoint)
    {
        if (endpoint is { Length: <= 2048 } && Uri.TryCreate(endpoint, UriKind.Absolute, out var uri)
            && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback)
            && uri.UserInfo.Length == 0 && uri.Query.Length == 0 && uri.Fragment.Length == 0)
            return;
        throw new ProfileException(L10n.Text("Некорректные настройки поддержки."));
    }

    /// <summary>A device token: 32 to 256 characters of the URL-safe base64 alphabet.</summary>
    public static bool IsToken(string token) => token is not null && TokenPattern().IsMatch(token);

    [GeneratedRegex("^[A-Za-z0-9_-]{32,256}\\z")]
    private static partial Regex TokenPattern();
}
