/*
 * Registers a Windows suspend/resume callback and forwards each event to the supplied action:
 * false on suspend, true on resume or wake. Registration happens in the constructor and only on
 * Windows; on other platforms Registered stays false and the action is never called. Dispose
 * unregisters once, and the delegate stays referenced until then because native code holds only a
 * function pointer to it.
 */
using System.Runtime.InteropServices;

namespace Dalneto.Desktop.Services;

/// <summary>Native OS power notification; polling alone can miss wake before traffic moves.</summary>
internal sealed class PowerNotifications : IDisposable
{
    public bool Registered => registration != nint.Zero;
    // Keep the native callback alive; Windows may invoke it after registration returns.
    private readonly Callback callback;
    private nint registration;

    public PowerNotifications(Action<bool> onPower)
    {
        // Exceptions thrown by onPower are swallowed here, and zero is returned for every event
        // type.
        callback = (_, type, _) =>
        {
            try
            {
                if (type == 4) onPower(false); // suspend
                else if (type is 6 or 7 or 18) onPower(true); // resume/wake
            }
            catch { /* native callback must not unwind */ }
            return 0;
        };
        var parameters = new Parameters { Callback = Marshal.GetFunctionPointerForDelegate(callback) };
        // Success is judged by Registered, which checks for a non-zero handle, not by the
        // function's return code.
        if (OperatingSystem.IsWindows())
            PowerRegisterSuspendResumeNotification(2 /* callback */, ref parameters, out registration);
    }

    public void Dispose()
    {
        if (registration != nint.Zero)
        {
            PowerUnregisterSuspendResumeNotification(registration);
            // Clearing the handle makes a second Dispose skip the unregister call.
            registration = nint.Zero;
        }
        // Keeps the delegate reachable up to this point, even when registration never happened.
        GC.KeepAlive(callback);
    }

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate uint Callback(nint context, uint type, nint setting);

    /// <summary>
    /// The sequential layout is the callback pointer followed by the context; Context stays zero,
    /// which is why the callback ignores its first argument.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Parameters { public nint Callback; public nint Context; }
    [DllImport("powrprof.dll")]
    private static extern uint PowerRegisterSuspendResumeNotification(uint flags, ref Parameters recipient, out nint registration);
    [DllImport("powrprof.dll")]
    private static extern uint PowerUnregisterSuspendResumeNotification(nint registration);
}
