using System.Diagnostics;
using Avalonia.Controls;
using Dalneto.Core;

namespace Dalneto.Desktop.Services;

public class LinuxProxyLease : IDisposable
{
    public static void Watch(string argument) => throw new NotImplementedException();
    public static void Recover() => throw new NotImplementedException();
    public static IDisposable Acquire(int port, bool bypassLan) => throw new NotImplementedException();
    public bool MatchesCurrentSettings() => throw new NotImplementedException();
    public void Dispose() => throw new NotImplementedException();
}
