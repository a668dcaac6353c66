namespace Dalneto.Core;

public sealed partial class DiagnosticJournal
{
    public DiagnosticReport Create(DiagnosticContext context) => throw new NotImplementedException();
    public static string Preview(DiagnosticReport report) => throw new NotImplementedException();
    public static byte[] Export(DiagnosticReport report) => throw new NotImplementedException();
    public bool StorageAvailable => throw new NotImplementedException();
    public void Clear() => throw new NotImplementedException();
}
