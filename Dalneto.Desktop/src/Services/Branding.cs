/*
 * Reads the optional brand file at startup and turns it into ProductIdentity.Current, or the
 * built-in identity when no file exists. Parse validates every field and throws a ProfileException
 * through Invalid on the first bad value, so a brand file is taken whole or not at all.
 * ShowInvalidBrand and ShowHelperResult report such failures without a window.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using Dalneto.Core;

namespace Dalneto.Desktop.Services;

/// <summary>
/// The brand file (brand.json beside the program, or the file WELVIFEN_BRAND_FILE names) replaces
/// the built-in identity: name, app id, accent, logo, support and report addresses, the update feed
/// and the publisher key that signs it.
/// </summary>
public static partial class Branding
{
    public const string FileVariable = "WELVIFEN_BRAND_FILE";

    public static string PublicKey => ProductIdentity.Current.PublicKey;

    private sealed record BrandFile(string? Name, string? AppId, string? Accent, string? LogoPng, string? SupportUrl,
        string? ReportUrl, string? UpdateUrl, string? PublicKey);

    public static void Load()
    {
        // A non-empty environment variable wins; an empty one falls back to brand.json in the
        // program folder.
        var path = Environment.GetEnvironmentVariable(FileVariable) is { Length: > 0 } named ? named : Path.Combine(AppContext.BaseDirectory, "brand.json");
        if (!File.Exists(path)) { ProductIdentity.Current = new(); return; }
        ProductIdentity.Current = Parse(File.ReadAllText(path));
    }

    internal static ProductIdentity Parse(string json)
    {
        BrandFile brand;
        // Web defaults read camelCase names case-insensitively; a JSON null document also ends in
        // the damaged-file message.
        try { brand = JsonSerializer.Deserialize<BrandFile>(json, new JsonSerializerOptions(JsonSerializerDefaults.Web)) ?? throw new JsonException(); }
        catch (JsonException) { throw new ProfileException(L10n.Text("Файл оформления повреждён.")); }
        var builtIn = new ProductIdentity();
        // Name and AppId are required: a missing name, or one that is empty after trimming or
        // longer than 40 characters, is rejected.
        var name = brand.Name?.Trim() is { Length: > 0 and <= 40 } n ? n : Invalid();
        var appId = brand.AppId is { } id && AppIdPattern().IsMatch(id) ? id : Invalid();
        var accent = brand.Accent is null ? builtIn.Accent : AccentPattern().IsMatch(brand.Accent) ? brand.Accent : Invalid();
        if (brand.LogoPng is not null)
        {
            // The buffer is as long as the Base64 text, more than the decoded bytes can need; the
            // logo must decode and start with the eight bytes of PngSignature.
            var bytes = new byte[brand.LogoPng.Length];
            if (!Convert.TryFromBase64String(brand.LogoPng, bytes, out var length) || length < 8 || !bytes.AsSpan(0, 8).SequenceEqual(PngSignature)) Invalid();
        }
        if (brand.PublicKey is not null)
        {
            // The key only has to import as an ECDSA SubjectPublicKeyInfo; a missing key keeps the
            // built-in one.
            try { using var key = System.Security.Cryptography.ECDsa.Create(); key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(brand.PublicKey), out _); }
            catch (Exception error) when (error is FormatException or System.Security.Cryptography.CryptographicException) { Invalid(); }
        }
        return new ProductIdentity
        {
            Name = name, AppId = appId, Accent = accent, LogoPng = brand.LogoPng,
            SupportUrl = Https(brand.SupportUrl), ReportUrl = Https(brand.ReportUrl), UpdateUrl = Https(brand.UpdateUrl),
            PublicKey = brand.PublicKey ?? builtIn.PublicKey,
        };
    }

    private static readonly byte[] PngSignature = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A];

    /// <summary>
    /// Missing addresses stay null rather than falling back to built-in ones; a present one must be
    /// absolute HTTPS without user info and is stored in its normalized form.
    /// </summary>
    private static string? Https(string? value) => value is null ? null
        : Uri.TryCreate(value, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps && uri.UserInfo.Length == 0 ? uri.AbsoluteUri : Invalid();

    private static string Invalid() => throw new ProfileException(L10n.Text("Файл оформления содержит недопустимые значения."));

    /// <summary>
    /// Lowercase letters and digits, then one or more dot segments that may hold hyphens:
    /// org.sample-app matches, a single word does not.
    /// </summary>
    [GeneratedRegex("^[a-z0-9]+(\\.[a-z0-9-]+)+$")]
    private static partial Regex AppIdPattern();

    [GeneratedRegex("^#[0-9A-Fa-f]{6}$")]
    private static partial Regex AccentPattern();

    public static void ShowInvalidBrand()
    {
        Environment.ExitCode = 1;
        ShowHelperResult(L10n.Text("Файл оформления повреждён. Повторно установите приложение с сайта издателя."), true);
    }

    /// <summary>Shows the outcome of a helper mode that runs without the window: a message box on Windows, a desktop notification and stderr elsewhere.</summary>
    public static void ShowHelperResult(string message, bool error)
    {
        var title = ProductIdentity.Current.Name;
        if (OperatingSystem.IsWindows())
        {
            MessageBox(IntPtr.Zero, message, title, error ? 0x10u : 0x40u);
            return;
        }
        (error ? Console.Error : Console.Out).WriteLine(message);
        // The message already went to the console, so a missing or failing notify-send is ignored.
        try { LinuxPlatform.Run("notify-send", ["--app-name=" + title, error ? "--urgency=critical" : "--urgency=normal", title, message]); }
        catch (Exception failure) when (failure is IOException or System.ComponentModel.Win32Exception or InvalidOperationException) { }
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "MessageBoxW")]
    private static extern int MessageBox(IntPtr owner, string text, string caption, uint type);
}
