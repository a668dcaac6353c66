using System.Globalization;
using System.Text;

namespace Dalneto.Core;

/// <summary>
/// The program's texts are written in Russian, the source language, and looked up by that text.
/// A language other than the source one ships as a catalog (source text to translation); Russian is
/// the only language the project ships today, so its catalog is empty and Text returns the source.
/// </summary>
public static class L10n
{
    public const string System = "system";

    public sealed record LanguageInfo(string Code, string NativeName, IReadOnlyDictionary<string, string> Texts);

    public static IReadOnlyList<LanguageInfo> Languages { get; } =
    [
        new("ru", "Русский", new Dictionary<string, string>()),
    ];

    private static LanguageInfo active = Languages[0];

    public static event Action? Changed;

    public static CultureInfo Culture { get; private set; } = CultureInfo.GetCultureInfo("ru-RU");

    /// <summary>The active language's catalog: source text to translated text.</summary>
    public static IReadOnlyDictionary<string, string> Catalog => active.Texts;

    public static bool RightToLeft => Culture.TextInfo.IsRightToLeft;

    public static bool IsSupported(string language) => language == System || Languages.Any(l => l.Code == language);

    /// <summary>"system" follows the user's UI language when it is shipped, else the source language.</summary>
    public static void Configure(string language)
    {
        var code = language == System ? CultureInfo.CurrentUICulture.TwoLetterISOLanguageName : language;
        active = Languages.FirstOrDefault(l => l.Code == code) ?? Languages[0];
        Culture = CultureInfo.GetCultureInfo(active.Code);
        Changed?.Invoke();
    }

    public static string Text(string text) => active.Texts.TryGetValue(text, out var translated) ? translated : text;

    public static string Format(string format, params object?[] args) => string.Format(Culture, Text(format), args);

    /// <summary>The resource key under which a window holds a text: "Loc_" and 16 hex digits of the text's FNV-1a hash.</summary>
    public static string Key(string text)
    {
        var hash = 14695981039346656037UL;
        foreach (var b in Encoding.UTF8.GetBytes(text)) hash = (hash ^ b) * 1099511628211UL;
        return "Loc_" + hash.ToString("X16", CultureInfo.InvariantCulture);
    }
}
