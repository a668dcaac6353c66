/*
 * Holds either an IPv4 or an IPv6 socket address in the same memory.
 */
namespace Windows.Win32.Networking.WinSock
{
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.333+1404ffd3a1.RR")]
    [global::System.Runtime.InteropServices.StructLayout(global::System.Runtime.InteropServices.LayoutKind.Explicit)]
    internal struct SOCKADDR_INET
    {
        [global::System.Runtime.InteropServices.FieldOffset(0)]
        internal global::Windows.Win32.Networking.WinSock.SOCKADDR_IN Ipv4;
        [global::System.Runtime.InteropServices.FieldOffset(0)]
        internal global::Windows.Win32.Networking.WinSock.SOCKADDR_IN6 Ipv6;
        /// <summary>
        /// Overlaps the first field of both forms, so reading it tells which of Ipv4 or Ipv6 is
        /// valid.
        /// </summary>
        [global::System.Runtime.InteropServices.FieldOffset(0)]
        internal global::Windows.Win32.Networking.WinSock.ADDRESS_FAMILY si_family;
    }
}
