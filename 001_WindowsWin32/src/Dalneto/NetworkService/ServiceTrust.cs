namespace Dalneto.Desktop.Services;

public static class ServiceTrust
{
    public static string Root => throw new NotImplementedException();
    public static string StateRoot => throw new NotImplementedException();
    public static ServicePins Pins => throw new NotImplementedException();
    public static void Verify(string root, IReadOnlyDictionary<string, string> pins) => throw new NotImplementedException();
    public static void NoLinks(string path) => throw new NotImplementedException();
    public static void ProtectDirectory(string path) => throw new NotImplementedException();
    public static object Identity(string appId) => throw new NotImplementedException();
}
