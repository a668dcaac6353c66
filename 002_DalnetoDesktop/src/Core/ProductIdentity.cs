using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Dalneto.Core;

public class ProductIdentity
{
    public static string StorageName => throw new NotImplementedException();
    public static string TunnelName => throw new NotImplementedException();
    public static string Protocol => throw new NotImplementedException();
    public static ProductIdentity Current => throw new NotImplementedException();
    public string Accent => throw new NotImplementedException();
    public string AppId => throw new NotImplementedException();
    public string Name => throw new NotImplementedException();
    public string? LogoPng => throw new NotImplementedException();
    public string? ReportUrl => throw new NotImplementedException();
    public string? SupportUrl => throw new NotImplementedException();
}
