/*
 * An IPv4 address with a full 32-bit mask, used for subnet conditions.
 */
namespace Windows.Win32.NetworkManagement.WindowsFilteringPlatform
{
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.333+1404ffd3a1.RR")]
    [global::System.Runtime.InteropServices.StructLayout(global::System.Runtime.InteropServices.LayoutKind.Sequential)]
    internal struct FWP_V4_ADDR_AND_MASK
    {
        internal uint addr;
        /// <summary>
        /// A whole mask, unlike the prefix length used in the IPv6 form.
        /// </summary>
        internal uint mask;
    }
}
