using System.Diagnostics;
using Avalonia.Controls;
using Dalneto.Core;

namespace Dalneto.Desktop.Services;

public static class BrowserProxyInspection
{
    public static BrowserProxyInspection.Result Read(int port, CancellationToken ct) => throw new NotImplementedException();

    public sealed record Result(IReadOnlyList<string> Findings, bool Complete);
}
