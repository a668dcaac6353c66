/*
 * Wraps exactly 16 bytes stored inline, reached through the byteArray16 pointers of the value
 * unions.
 */
namespace Windows.Win32.NetworkManagement.WindowsFilteringPlatform
{
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.333+1404ffd3a1.RR")]
    [global::System.Runtime.InteropServices.StructLayout(global::System.Runtime.InteropServices.LayoutKind.Sequential)]
    internal struct FWP_BYTE_ARRAY16
    {
        internal __byte_16 byteArray16;
    }
}
