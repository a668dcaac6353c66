using System.Diagnostics;
using Avalonia.Controls;
using Dalneto.Core;

namespace Dalneto.Desktop.Services;

public class ProcessGuard : IDisposable
{
    public void Add(Process process) => throw new NotImplementedException();
    public void Dispose() => throw new NotImplementedException();
}
