using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Dalneto.Core;

public class DiagnosticJournal
{
    public static void RecordLaunch(string directory, DiagnosticLaunch launch, DiagnosticCode code, Exception? error = null) => throw new NotImplementedException();
    public static void Initialize(string directory, DiagnosticLaunch launch) => throw new NotImplementedException();
    public static DiagnosticJournal Current => throw new NotImplementedException();
    public void Record(DiagnosticCode code, Exception? error = null, string? detail = null, DiagnosticComponent? component = null, int? exitCode = null) => throw new NotImplementedException();
    public DiagnosticReport Create(DiagnosticContext context) => throw new NotImplementedException();
    public static string Preview(DiagnosticReport report) => throw new NotImplementedException();
    public static byte[] Export(DiagnosticReport report) => throw new NotImplementedException();
    public bool StorageAvailable => throw new NotImplementedException();
    public void Clear() => throw new NotImplementedException();
}
