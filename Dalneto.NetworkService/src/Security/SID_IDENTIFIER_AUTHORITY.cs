/*
 * The six-byte authority value that forms part of a SID.
 */
namespace Windows.Win32.Security
{
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.333+1404ffd3a1.RR")]
    [global::System.Runtime.InteropServices.StructLayout(global::System.Runtime.InteropServices.LayoutKind.Sequential)]
    internal struct SID_IDENTIFIER_AUTHORITY
    {
        internal __byte_6 Value;
    }
}
