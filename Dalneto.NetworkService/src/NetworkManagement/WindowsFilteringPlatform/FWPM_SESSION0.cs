/*
 * Describes a session with the filtering engine: its key, display text, behaviour flags,
 * transaction wait limit and the caller's process and identity details.
 */
namespace Windows.Win32.NetworkManagement.WindowsFilteringPlatform
{
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.333+1404ffd3a1.RR")]
    [global::System.Runtime.InteropServices.StructLayout(global::System.Runtime.InteropServices.LayoutKind.Sequential)]
    internal unsafe struct FWPM_SESSION0
    {
        internal global::System.Guid sessionKey;
        internal FWPM_DISPLAY_DATA0 displayData;
        /// <summary>
        /// Raw flag bits with no enum here, so any combination can be stored.
        /// </summary>
        internal uint flags;
        /// <summary>
        /// Wait limit for transactions, in milliseconds.
        /// </summary>
        internal uint txnWaitTimeoutInMSec;
        internal uint processId;
        /// <summary>
        /// Pointer to a SID; the memory must stay valid while native code reads it.
        /// </summary>
        internal global::Windows.Win32.Security.SID* sid;
        internal global::Windows.Win32.Foundation.PWSTR username;
        internal global::Windows.Win32.Foundation.BOOL kernelMode;
    }
}
