/*
 * Holds one test a filter applies: which field to inspect, how to compare it, and the value to
 * compare against.
 */
namespace Windows.Win32.NetworkManagement.WindowsFilteringPlatform
{
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.333+1404ffd3a1.RR")]
    [global::System.Runtime.InteropServices.StructLayout(global::System.Runtime.InteropServices.LayoutKind.Sequential)]
    internal struct FWPM_FILTER_CONDITION0
    {
        internal global::System.Guid fieldKey;
        internal FWP_MATCH_TYPE matchType;
        /// <summary>
        /// Its type tag must agree with the union member that was written.
        /// </summary>
        internal FWP_CONDITION_VALUE0 conditionValue;
    }
}
