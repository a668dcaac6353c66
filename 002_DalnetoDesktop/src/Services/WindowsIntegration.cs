using System.Diagnostics;
using Avalonia.Controls;
using Dalneto.Core;

namespace Dalneto.Desktop.Services;

public class WindowsIntegration : IDisposable
{
    public WindowsIntegration(Window window, Action toggleConnection, Action showWindow, Action systemColorsChanged) => throw new NotImplementedException();
    public static bool IsHighContrast() => throw new NotImplementedException();
    public bool SetHotkeys(bool enabled) => throw new NotImplementedException();
    public bool Notify(string title, string text) => throw new NotImplementedException();
    public void Dispose() => throw new NotImplementedException();
}
