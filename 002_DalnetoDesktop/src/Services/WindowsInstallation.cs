using System.Diagnostics;
using Avalonia.Controls;
using Dalneto.Core;

namespace Dalneto.Desktop.Services;

public static class WindowsInstallation
{
    public static int PrepareUninstall(bool cleanup) => throw new NotImplementedException();
    public static void RefreshVersion(string baseDirectory, string version) => throw new NotImplementedException();
}
