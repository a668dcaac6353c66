using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Dalneto.Core;

public static class L10n
{
    public static string Text(string text) => throw new NotImplementedException();
    public static string Format(string format, params object?[] args) => throw new NotImplementedException();
    public static event Action? Changed;
    public static CultureInfo Culture => throw new NotImplementedException();
    public static void Configure(string language) => throw new NotImplementedException();
    public static IReadOnlyDictionary<string, string> Catalog => throw new NotImplementedException();
    public static string Key(string text) => throw new NotImplementedException();
    public static bool RightToLeft => throw new NotImplementedException();
    public static IReadOnlyList<LanguageInfo> Languages => throw new NotImplementedException();
    public static bool IsSupported(string language) => throw new NotImplementedException();
}
