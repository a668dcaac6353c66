/*
 * Keeps engine processes from outliving this program. On Windows the constructor creates an
 * unnamed job object with the kill-on-close limit, and Add puts each process into it. Closing the
 * job handle, on Dispose or when the process dies, ends them all. Elsewhere there is no job, so
 * Add only records processes and Dispose kills each recorded process tree. One lock over the
 * process list serializes Add and Dispose, so no process is added after disposal.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Dalneto.Desktop.Services;

/// <summary>
/// Ties engine processes to this program. On Windows the processes join a job object that kills
/// them when its last handle closes, so they end even if this program is killed; elsewhere (where
/// welvifen-engine-guard watches this program) Dispose ends the added processes and their children.
/// </summary>
public class ProcessGuard : IDisposable
{
    /// <summary>
    /// Win32 JOBOBJECTINFOCLASS value for extended limit information, matching the struct passed to
    /// SetInformationJobObject.
    /// </summary>
    private const int JobObjectExtendedLimitInformation = 9;
    /// <summary>
    /// Win32 JOB_OBJECT_LIMIT_KILL_ON_JOB_CLOSE flag.
    /// </summary>
    private const uint KillOnJobClose = 0x2000;
    /// <summary>
    /// Doubles as the lock object for Add and Dispose.
    /// </summary>
    private readonly List<Process> processes = [];
    private readonly SafeFileHandle? job;
    private bool disposed;

    public ProcessGuard()
    {
        if (!OperatingSystem.IsWindows()) return;
        job = CreateJobObjectW(IntPtr.Zero, null);
        if (job.IsInvalid) throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
        // Only the kill-on-close flag is set; every other limit stays zero and so unused.
        var limits = new ExtendedLimitInformation { BasicLimitInformation = { LimitFlags = KillOnJobClose } };
        if (!SetInformationJobObject(job, JobObjectExtendedLimitInformation, ref limits, Marshal.SizeOf<ExtendedLimitInformation>()))
        {
            // Read before Dispose, which could overwrite the thread's last error.
            var error = Marshal.GetLastWin32Error();
            job.Dispose();
            throw new System.ComponentModel.Win32Exception(error);
        }
    }

    public void Add(Process process)
    {
        lock (processes)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            // Off Windows job is null, so the process is only tracked.
            if (job is not null && !AssignProcessToJobObject(job, process.Handle))
                throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
            processes.Add(process);
        }
    }

    public void Dispose()
    {
        lock (processes)
        {
            // A second Dispose does nothing.
            if (disposed) return;
            disposed = true;
            // Closing the job kills its processes on Windows; elsewhere each process tree is ended.
            job?.Dispose();
            // On Windows the job already ended the processes, so the list is not walked.
            if (job is not null) return;
            foreach (var process in processes)
            {
                // A process that exits between the check and Kill raises
                // InvalidOperationException, which is ignored.
                try { if (!process.HasExited) process.Kill(entireProcessTree: true); }
                catch (Exception error) when (error is InvalidOperationException or System.ComponentModel.Win32Exception) { }
            }
        }
    }

    /// <summary>
    /// Must match the native JOBOBJECT_BASIC_LIMIT_INFORMATION field for field, since the size and
    /// offsets go to Windows as they are.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct BasicLimitInformation
    {
        public long PerProcessUserTimeLimit, PerJobUserTimeLimit;
        public uint LimitFlags;
        public UIntPtr MinimumWorkingSetSize, MaximumWorkingSetSize;
        public uint ActiveProcessLimit;
        public UIntPtr Affinity;
        public uint PriorityClass, SchedulingClass;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct IoCounters
    {
        public ulong ReadOperationCount, WriteOperationCount, OtherOperationCount, ReadTransferCount, WriteTransferCount, OtherTransferCount;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct ExtendedLimitInformation
    {
        public BasicLimitInformation BasicLimitInformation;
        public IoCounters IoInfo;
        public UIntPtr ProcessMemoryLimit, JobMemoryLimit, PeakProcessMemoryUsed, PeakJobMemoryUsed;
    }

    /// <summary>
    /// On failure this returns an invalid handle, which the constructor checks.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateJobObjectW(IntPtr attributes, string? name);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool SetInformationJobObject(SafeFileHandle job, int informationClass, ref ExtendedLimitInformation information, int length);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool AssignProcessToJobObject(SafeFileHandle job, IntPtr process);
}
