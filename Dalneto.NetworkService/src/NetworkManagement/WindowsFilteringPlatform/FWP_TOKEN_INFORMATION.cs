/*
 * Describes a token's group SIDs and restricted SIDs as two counted arrays.
 */
namespace Windows.Win32.NetworkManagement.WindowsFilteringPlatform
{
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.333+1404ffd3a1.RR")]
    [global::System.Runtime.InteropServices.StructLayout(global::System.Runtime.InteropServices.LayoutKind.Sequential)]
    internal unsafe struct FWP_TOKEN_INFORMATION
    {
        /// <summary>
        /// Number of SID_AND_ATTRIBUTES entries laid out contiguously at sids.
        /// </summary>
        internal uint sidCount;
        internal global::Windows.Win32.Security.SID_AND_ATTRIBUTES* sids;
        /// <summary>
        /// Number of entries at restrictedSids, following the same pattern.
        /// </summary>
        internal uint restrictedSidCount;
        internal global::Windows.Win32.Security.SID_AND_ATTRIBUTES* restrictedSids;
    }
}
