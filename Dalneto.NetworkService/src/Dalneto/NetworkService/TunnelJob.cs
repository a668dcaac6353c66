#if WINDOWS
using System.ComponentModel;
using System.Diagnostics;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.System.JobObjects;

namespace Dalneto.NetworkService;

/// <summary>A job object that ends the tunnel's engine when it is closed, also when the service
/// itself dies and Windows closes the handle.</summary>
internal sealed unsafe class TunnelJob : IDisposable
{
    private HANDLE handle;

    internal TunnelJob()
    {
        handle = PInvoke.CreateJobObjectW(null, default);
        if (handle.IsNull) throw new Win32Exception();
        var limits = new JOBOBJECT_EXTENDED_LIMIT_INFORMATION();
        limits.BasicLimitInformation.LimitFlags = JOB_OBJECT_LIMIT.JOB_OBJECT_LIMIT_KILL_ON_JOB_CLOSE;
        if (!PInvoke.SetInformationJobObject(handle, JOBOBJECTINFOCLASS.JobObjectExtendedLimitInformation, &limits, (uint)sizeof(JOBOBJECT_EXTENDED_LIMIT_INFORMATION)))
        {
            var error = new Win32Exception();
            Dispose();
            throw error;
        }
    }

    internal void Add(Process process)
    {
        if (!PInvoke.AssignProcessToJobObject(handle, new HANDLE(process.Handle))) throw new Win32Exception();
    }

    public void Dispose()
    {
        var closing = handle;
        handle = default;
        if (!closing.IsNull) PInvoke.CloseHandle(closing);
    }
}
#endif
