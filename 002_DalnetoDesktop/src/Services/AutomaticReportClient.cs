using System.Diagnostics;
using Avalonia.Controls;
using Dalneto.Core;

namespace Dalneto.Desktop.Services;

public class AutomaticReportClient : IDisposable
{
    public Task SendAsync(string endpoint, DiagnosticReport report, CancellationToken ct) => throw new NotImplementedException();
    public void Dispose() => throw new NotImplementedException();
}
