/*
 * An IPv6 address as 16 bytes that can be read either as bytes or as eight 16-bit words sharing
 * the same memory.
 */
namespace Windows.Win32.Networking.WinSock
{
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.333+1404ffd3a1.RR")]
    [global::System.Runtime.InteropServices.StructLayout(global::System.Runtime.InteropServices.LayoutKind.Explicit)]
    internal struct IN6_ADDR
    {
        [global::System.Runtime.InteropServices.FieldOffset(0)]
        internal _u_e__Union u;
        [global::System.Runtime.InteropServices.StructLayout(global::System.Runtime.InteropServices.LayoutKind.Explicit)]
        [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.333+1404ffd3a1.RR")]
        internal struct _u_e__Union
        {
            [global::System.Runtime.InteropServices.FieldOffset(0)]
            internal __byte_16 Byte;
            /// <summary>
            /// Each word is read in the host's byte order, so on a little-endian machine the bytes
            /// 0x20, 0x01 read as the word 0x0120.
            /// </summary>
            [global::System.Runtime.InteropServices.FieldOffset(0)]
            internal __ushort_8 Word;
        }
    }
}
