using System.Diagnostics;
using Avalonia.Controls;
using Dalneto.Core;

namespace Dalneto.Desktop.Services;

public sealed record ConnectionVerification(bool? Reachable, bool? SystemProxyMatches, IReadOnlyList<string> BrowserFindings, bool BrowserInspectionComplete)
{
    public static ConnectionVerification Unknown => throw new NotImplementedException();
}
