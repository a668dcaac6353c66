/*
 * Holds the low and high bounds of a range as two full tagged values, reached from a condition
 * value's rangeValue pointer.
 */
namespace Windows.Win32.NetworkManagement.WindowsFilteringPlatform
{
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.333+1404ffd3a1.RR")]
    [global::System.Runtime.InteropServices.StructLayout(global::System.Runtime.InteropServices.LayoutKind.Sequential)]
    internal struct FWP_RANGE0
    {
        internal FWP_VALUE0 valueLow;
        internal FWP_VALUE0 valueHigh;
    }
}
