/*
 * Pairs a SID with its attribute bits.
 */
namespace Windows.Win32.Security
{
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.333+1404ffd3a1.RR")]
    [global::System.Runtime.InteropServices.StructLayout(global::System.Runtime.InteropServices.LayoutKind.Sequential)]
    internal unsafe struct SID_AND_ATTRIBUTES
    {
        internal PSID Sid;
        /// <summary>
        /// A raw bit mask with no enum here.
        /// </summary>
        internal uint Attributes;
    }
}
