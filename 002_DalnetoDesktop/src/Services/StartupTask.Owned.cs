namespace Dalneto.Desktop.Services;

internal static partial class StartupTask
{
    private static bool Owned(string taskXml, string userSid) => throw new NotImplementedException();
}
