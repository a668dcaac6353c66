/*
 * An IPv4 address in 4 bytes with three overlapping views: four single bytes, two 16-bit words, or
 * one 32-bit value. The address bytes are stored in network order, so the byte view matches dotted
 * notation while the word and whole-value views depend on the host's byte order.
 */
namespace Windows.Win32.Networking.WinSock
{
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.333+1404ffd3a1.RR")]
    [global::System.Runtime.InteropServices.StructLayout(global::System.Runtime.InteropServices.LayoutKind.Explicit)]
    internal struct IN_ADDR
    {
        [global::System.Runtime.InteropServices.FieldOffset(0)]
        internal _S_un_e__Union S_un;
        [global::System.Runtime.InteropServices.StructLayout(global::System.Runtime.InteropServices.LayoutKind.Explicit)]
        [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.333+1404ffd3a1.RR")]
        internal struct _S_un_e__Union
        {
            [global::System.Runtime.InteropServices.FieldOffset(0)]
            internal _S_un_b_e__Struct S_un_b;
            [global::System.Runtime.InteropServices.FieldOffset(0)]
            internal _S_un_w_e__Struct S_un_w;
            [global::System.Runtime.InteropServices.FieldOffset(0)]
            internal uint S_addr;
            [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.333+1404ffd3a1.RR")]
            [global::System.Runtime.InteropServices.StructLayout(global::System.Runtime.InteropServices.LayoutKind.Sequential)]
            internal struct _S_un_b_e__Struct
            {
                /// <summary>
                /// s_b1 is the first byte in memory, which is 192 in 192.168.1.10.
                /// </summary>
                internal byte s_b1;
                internal byte s_b2;
                internal byte s_b3;
                internal byte s_b4;
            }
            [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.333+1404ffd3a1.RR")]
            [global::System.Runtime.InteropServices.StructLayout(global::System.Runtime.InteropServices.LayoutKind.Sequential)]
            internal struct _S_un_w_e__Struct
            {
                /// <summary>
                /// s_w1 spans the first two bytes, and s_w2 spans the last two.
                /// </summary>
                internal ushort s_w1;
                internal ushort s_w2;
            }
        }
    }
}
