/*
 * Describes what a filter does when it matches: a tagged action whose type decides whether the
 * union beneath it carries anything meaningful.
 */
namespace Windows.Win32.NetworkManagement.WindowsFilteringPlatform
{
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.333+1404ffd3a1.RR")]
    [global::System.Runtime.InteropServices.StructLayout(global::System.Runtime.InteropServices.LayoutKind.Sequential)]
    internal struct FWPM_ACTION0
    {
        /// <summary>
        /// Each value sets the 0x4000 bit for the callout action types, which read the union's
        /// calloutKey.
        /// </summary>
        internal FWP_ACTION_TYPE type;
        internal _Anonymous_e__Union Anonymous;

        /// <summary>
        /// Both Guids start at offset 0 and share the same 16 bytes, so writing one overwrites the
        /// other.
        /// </summary>
        [global::System.Runtime.InteropServices.StructLayout(global::System.Runtime.InteropServices.LayoutKind.Explicit)]
        [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.333+1404ffd3a1.RR")]
        internal struct _Anonymous_e__Union
        {
            [global::System.Runtime.InteropServices.FieldOffset(0)]
            internal global::System.Guid filterType;
            [global::System.Runtime.InteropServices.FieldOffset(0)]
            internal global::System.Guid calloutKey;
        }
    }
}
