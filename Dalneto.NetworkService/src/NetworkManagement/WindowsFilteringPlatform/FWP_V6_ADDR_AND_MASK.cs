/*
 * An IPv6 address with a prefix length, used for subnet conditions.
 */
namespace Windows.Win32.NetworkManagement.WindowsFilteringPlatform
{
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.333+1404ffd3a1.RR")]
    [global::System.Runtime.InteropServices.StructLayout(global::System.Runtime.InteropServices.LayoutKind.Sequential)]
    internal struct FWP_V6_ADDR_AND_MASK
    {
        internal __byte_16 addr;
        /// <summary>
        /// Count of leading bits that must match, from 0 to 128; for example, 64 compares the first
        /// 8 bytes.
        /// </summary>
        internal byte prefixLength;
    }
}
