#if WINDOWS
using System.ComponentModel;
using System.Diagnostics;
using System.IO.Pipes;
using System.Security.Principal;
using Windows.Win32;

namespace Dalneto.NetworkService;

/// <summary>Who is at the other end of a pipe connection: the user the client connected as, the
/// folder of the program it runs, and the brand app id it states.</summary>
internal sealed record ClientIdentity(string Sid, string Root, string AppId)
{
    internal static unsafe ClientIdentity Of(NamedPipeServerStream pipe, string appId)
    {
        // The client connects allowing identification, so its token names the user; nothing the
        // request says is taken for that.
        string? sid = null;
        pipe.RunAsClient(() =>
        {
            using var identity = WindowsIdentity.GetCurrent(TokenAccessLevels.Query);
            sid = identity.User?.Value;
        });
        uint processId;
        if (!PInvoke.GetNamedPipeClientProcessId(new(pipe.SafePipeHandle.DangerousGetHandle()), &processId)) throw new Win32Exception();
        using var process = Process.GetProcessById(checked((int)processId));
        var image = process.MainModule?.FileName ?? throw new UnauthorizedAccessException("The client program is unknown.");
        if (!Path.GetFileName(image).Equals("Welvifen.exe", StringComparison.OrdinalIgnoreCase))
            throw new UnauthorizedAccessException("The client is not the Welvifen program.");
        var root = Path.GetDirectoryName(Path.GetFullPath(image))!;
        // The client's xray is let through the kill switch and named in the engine's
        // configuration, so it must be the pinned one.
        ServiceTrust.Verify(root, ServiceTrust.Pins.Client);
        return new(sid ?? throw new UnauthorizedAccessException("The client's user is unknown."), root, ServiceTrust.Identity(appId));
    }
}
#endif
