/*
 * A length-prefixed byte buffer: size counts the bytes at data.
 */
namespace Windows.Win32.NetworkManagement.WindowsFilteringPlatform
{
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.333+1404ffd3a1.RR")]
    [global::System.Runtime.InteropServices.StructLayout(global::System.Runtime.InteropServices.LayoutKind.Sequential)]
    internal unsafe struct FWP_BYTE_BLOB
    {
        internal uint size;
        /// <summary>
        /// Raw pointer, so the buffer must stay alive and unmoved while native code reads it.
        /// </summary>
        internal byte* data;
    }
}
