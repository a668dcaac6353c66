// Hand-written in the CsWin32 shape: kernel handles, the job object that holds the network
// service's engine, the pipe client lookup, and GlobalFree for strings WinINet hands back.
namespace Windows.Win32.Foundation
{
    /// <summary>
    /// A kernel handle kept as a raw pointer. Equality compares pointer values only.
    /// </summary>
    [global::System.Diagnostics.DebuggerDisplay("{Value}")]
    internal readonly unsafe struct HANDLE : global::System.IEquatable<HANDLE>
    {
        internal readonly void* Value;

        internal HANDLE(void* value) => Value = value;

        internal HANDLE(nint value) : this((void*)value) { }

        internal static HANDLE Null => default;

        internal bool IsNull => Value == default;

        public static bool operator ==(HANDLE left, HANDLE right) => left.Value == right.Value;

        public static bool operator !=(HANDLE left, HANDLE right) => !(left == right);

        public bool Equals(HANDLE other) => Value == other.Value;

        public override bool Equals(object obj) => obj is HANDLE other && Equals(other);

        /// <summary>
        /// Casting to int keeps only the low 32 bits of a 64-bit pointer. Different handles can
        /// therefore hash alike, while Equals still tells them apart.
        /// </summary>
        public override int GetHashCode() => (int)Value;

        /// <summary>
        /// Lets a HANDLE be passed wherever an nint is expected without an explicit cast.
        /// </summary>
        public static implicit operator nint(HANDLE value) => (nint)value.Value;
    }

    internal readonly unsafe struct HGLOBAL
    {
        internal readonly void* Value;

        internal HGLOBAL(void* value) => Value = value;
    }
}

namespace Windows.Win32.Security
{
    /// <summary>
    /// nLength has to hold the struct's size. A null lpSecurityDescriptor means the default
    /// security descriptor applies.
    /// </summary>
    internal unsafe struct SECURITY_ATTRIBUTES
    {
        internal uint nLength;
        internal void* lpSecurityDescriptor;
        internal global::Windows.Win32.Foundation.BOOL bInheritHandle;
    }
}

namespace Windows.Win32.System.Threading
{
    /// <summary>
    /// Declared to keep JOBOBJECT_EXTENDED_LIMIT_INFORMATION at its native size and field offsets.
    /// </summary>
    internal struct IO_COUNTERS
    {
        internal ulong ReadOperationCount;
        internal ulong WriteOperationCount;
        internal ulong OtherOperationCount;
        internal ulong ReadTransferCount;
        internal ulong WriteTransferCount;
        internal ulong OtherTransferCount;
    }
}

namespace Windows.Win32.System.JobObjects
{
    internal enum JOBOBJECTINFOCLASS
    {
        /// <summary>
        /// The class value tells SetInformationJobObject to read a
        /// JOBOBJECT_EXTENDED_LIMIT_INFORMATION, and the length passed has to equal that struct's
        /// size.
        /// </summary>
        JobObjectExtendedLimitInformation = 9,
    }

    [global::System.Flags]
    internal enum JOB_OBJECT_LIMIT : uint
    {
        JOB_OBJECT_LIMIT_DIE_ON_UNHANDLED_EXCEPTION = 0x00000400,
        JOB_OBJECT_LIMIT_KILL_ON_JOB_CLOSE = 0x00002000,
    }

    internal struct JOBOBJECT_BASIC_LIMIT_INFORMATION
    {
        /// <summary>
        /// Windows reads these limits only when their bit is set in LimitFlags. A struct that sets
        /// just KILL_ON_JOB_CLOSE can leave every other field at zero.
        /// </summary>
        internal long PerProcessUserTimeLimit;
        internal long PerJobUserTimeLimit;
        internal JOB_OBJECT_LIMIT LimitFlags;
        internal nuint MinimumWorkingSetSize;
        internal nuint MaximumWorkingSetSize;
        internal uint ActiveProcessLimit;
        internal nuint Affinity;
        internal uint PriorityClass;
        internal uint SchedulingClass;
    }

    internal struct JOBOBJECT_EXTENDED_LIMIT_INFORMATION
    {
        internal JOBOBJECT_BASIC_LIMIT_INFORMATION BasicLimitInformation;
        internal global::Windows.Win32.System.Threading.IO_COUNTERS IoInfo;
        internal nuint ProcessMemoryLimit;
        internal nuint JobMemoryLimit;
        internal nuint PeakProcessMemoryUsed;
        internal nuint PeakJobMemoryUsed;
    }
}

namespace Windows.Win32
{
    internal static partial class PInvoke
    {
        [global::System.Runtime.InteropServices.DllImport("kernel32.dll", ExactSpelling = true, SetLastError = true)]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        internal static extern Foundation.BOOL CloseHandle(Foundation.HANDLE hObject);

        /// <summary>
        /// Null attributes give default security with an uninheritable handle, and a default name
        /// gives an unnamed job. A null handle means failure, with the reason in the last error.
        /// </summary>
        [global::System.Runtime.InteropServices.DllImport("kernel32.dll", ExactSpelling = true, SetLastError = true)]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        internal static extern unsafe Foundation.HANDLE CreateJobObjectW([global::System.Runtime.InteropServices.Optional] Security.SECURITY_ATTRIBUTES* lpJobAttributes, Foundation.PCWSTR lpName);

        [global::System.Runtime.InteropServices.DllImport("kernel32.dll", ExactSpelling = true, SetLastError = true)]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        internal static extern unsafe Foundation.BOOL SetInformationJobObject(Foundation.HANDLE hJob, System.JobObjects.JOBOBJECTINFOCLASS JobObjectInformationClass, void* lpJobObjectInformation, uint cbJobObjectInformationLength);

        /// <summary>
        /// The process handle needs rights that allow it to be assigned. A false return leaves the
        /// process outside the job.
        /// </summary>
        [global::System.Runtime.InteropServices.DllImport("kernel32.dll", ExactSpelling = true, SetLastError = true)]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        internal static extern Foundation.BOOL AssignProcessToJobObject(Foundation.HANDLE hJob, Foundation.HANDLE hProcess);

        /// <summary>
        /// Writes the client's process id through the pointer and returns false on failure.
        /// </summary>
        [global::System.Runtime.InteropServices.DllImport("kernel32.dll", ExactSpelling = true, SetLastError = true)]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        internal static extern unsafe Foundation.BOOL GetNamedPipeClientProcessId(Foundation.HANDLE Pipe, uint* ClientProcessId);

        /// <summary>
        /// Returns null when the memory was freed. On failure it returns the same handle back.
        /// </summary>
        [global::System.Runtime.InteropServices.DllImport("kernel32.dll", ExactSpelling = true, SetLastError = true)]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        internal static extern Foundation.HGLOBAL GlobalFree(Foundation.HGLOBAL hMem);
    }
}
