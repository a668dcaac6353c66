/*
 * Scans the user's Firefox and Chromium-family profiles for proxy settings that would bypass the
 * local HTTP inbound on the given port. Profiles yields each profile's settings file, Read picks
 * the Firefox or Chromium parser by the browser name it carries, and each parser returns a finding
 * text, or null when the browser still goes through the local proxy. Unreadable profiles are
 * skipped and show up only as Result.Complete being false.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Dalneto.Core;

namespace Dalneto.Desktop.Services;

/// <summary>
/// Looks at the browsers' own proxy settings while the system proxy points at the local HTTP
/// inbound: a browser set to no proxy or to another proxy goes around the VPN. Firefox keeps its
/// choice in each profile's prefs.js (network.proxy.type 0 none, 1 manual, 2 PAC script,
/// 4 auto-detect, 5 system, the default); Chromium-family browsers follow the system unless an
/// extension or a policy left a "proxy" entry in a profile's Preferences.
/// </summary>
public static partial class BrowserProxyInspection
{
    /// <summary>
    /// The public overload takes the home folder from the user profile; the other lets a caller
    /// choose it, though on Windows Profiles reads the AppData folders instead.
    /// </summary>
    public static BrowserProxyInspection.Result Read(int port, CancellationToken ct) =>
        Read(port, Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ct);

    /// <summary>Findings name the browser and profile; Complete is false when a profile could not be read.</summary>
    internal static Result Read(int port, string home, CancellationToken ct)
    {
        var findings = new List<string>();
        var complete = true;
        foreach (var (browser, file) in Profiles(home))
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                // Only the name Firefox selects the prefs.js parser; every other name comes from a
                // Chromium root.
                var problem = browser == "Firefox" ? Firefox(File.ReadAllText(file), port) : Chromium(File.ReadAllText(file), port);
                if (problem is not null)
                    findings.Add(L10n.Format("{0} (профиль {1}): {2}", browser, Path.GetFileName(Path.GetDirectoryName(file)), problem));
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException) { complete = false; }
        }
        return new(findings, complete);
    }

    private static string? Firefox(string prefs, int port)
    {
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        // Later lines of the same preference overwrite earlier ones, and values lose surrounding
        // spaces and quotes, so the quoted host and the bare port compare as plain text.
        foreach (Match match in Preference().Matches(prefs)) values[match.Groups[1].Value] = match.Groups[2].Value.Trim().Trim('"');
        string Value(string name) => values.GetValueOrDefault("network.proxy." + name) ?? "";
        bool Local(string prefix) => Value(prefix) is "127.0.0.1" or "localhost" && Value(prefix + "_port") == port.ToString();
        return Value("type") switch
        {
            "" or "5" => null,
            "0" => L10n.Text("прокси выключен, браузер идёт мимо VPN"),
            "1" when Local("http") && (Value("share_proxy_settings") == "true" || Local("ssl")) => null,
            "1" => L10n.Text("указан другой прокси-сервер"),
            "2" => L10n.Text("прокси задан PAC-скриптом"),
            "4" => L10n.Text("включено автоопределение прокси"),
            _ => L10n.Text("неизвестная настройка прокси")
        };
    }

    private static string? Chromium(string preferences, int port)
    {
        using var document = JsonDocument.Parse(preferences);
        if (!document.RootElement.TryGetProperty("proxy", out var proxy) || proxy.ValueKind != JsonValueKind.Object
            || !proxy.TryGetProperty("mode", out var mode)) return null;
        var server = proxy.TryGetProperty("server", out var value) ? value.GetString() ?? "" : "";
        return mode.GetString() switch
        {
            "system" => null,
            "direct" => L10n.Text("прокси выключен, браузер идёт мимо VPN"),
            "fixed_servers" when server.Split(';').All(s => s.EndsWith("127.0.0.1:" + port) || s.EndsWith("localhost:" + port)) => null,
            "fixed_servers" => L10n.Text("указан другой прокси-сервер"),
            "pac_script" => L10n.Text("прокси задан PAC-скриптом"),
            "auto_detect" => L10n.Text("включено автоопределение прокси"),
            _ => L10n.Text("неизвестная настройка прокси")
        };
    }

    private static IEnumerable<(string Browser, string File)> Profiles(string home)
    {
        string[] firefox, chromium;
        if (OperatingSystem.IsWindows())
        {
            var roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            firefox = [Path.Combine(roaming, "Mozilla", "Firefox", "Profiles")];
            chromium = [.. new[] { @"Google\Chrome", @"Microsoft\Edge", @"BraveSoftware\Brave-Browser", "Chromium" }
                .Select(b => Path.Combine(local, b, "User Data"))];
        }
        else
        {
            firefox = [Path.Combine(home, ".mozilla", "firefox"), Path.Combine(home, "snap", "firefox", "common", ".mozilla", "firefox"),
                Path.Combine(home, ".var", "app", "org.mozilla.firefox", ".mozilla", "firefox")];
            chromium = [.. new[] { "google-chrome", "chromium", "BraveSoftware/Brave-Browser", "microsoft-edge", "vivaldi" }
                .Select(b => Path.Combine(home, ".config", b))];
        }
        // Each direct subfolder of an existing root that holds the settings file is one profile,
        // visited in ordinal name order so the findings come out in a stable order.
        foreach (var (browser, roots, name) in new[] { ("Firefox", firefox, "prefs.js"), ("Chromium", chromium, "Preferences") })
            foreach (var root in roots.Where(Directory.Exists))
                foreach (var profile in Directory.EnumerateDirectories(root).Order(StringComparer.Ordinal))
                    if (File.Exists(Path.Combine(profile, name)))
                        yield return (browser == "Chromium" ? BrowserName(root) : browser, Path.Combine(profile, name));
    }

    /// <summary>
    /// Edge, Brave and Vivaldi are matched before chrome; a root named chromium contains no chrome
    /// and keeps the name Chromium.
    /// </summary>
    private static string BrowserName(string root) => root.Contains("Edge", StringComparison.OrdinalIgnoreCase) ? "Edge"
        : root.Contains("Brave", StringComparison.OrdinalIgnoreCase) ? "Brave"
        : root.Contains("vivaldi", StringComparison.OrdinalIgnoreCase) ? "Vivaldi"
        : root.Contains("chrome", StringComparison.OrdinalIgnoreCase) ? "Chrome" : "Chromium";

    /// <summary>
    /// Captures the network.proxy name and the raw value up to the first closing parenthesis and
    /// semicolon, which the caller then trims.
    /// </summary>
    [GeneratedRegex(@"user_pref\(""(network\.proxy\.[a-z_]+)""\s*,\s*(.+?)\);")]
    private static partial Regex Preference();

    public sealed record Result(IReadOnlyList<string> Findings, bool Complete);
}
