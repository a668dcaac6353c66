using System.Diagnostics;
using Avalonia.Controls;
using Dalneto.Core;

namespace Dalneto.Desktop.Services;

public static class Branding
{
    public static void Load() => throw new NotImplementedException();
    public static void ShowGuardResult(string message, bool error) => throw new NotImplementedException();
    public static void ShowInvalidBrand() => throw new NotImplementedException();
    public static string PublicKey => throw new NotImplementedException();
}
