/*
 * The socket address for IPv4: family, port, address and padding, in the sockets layout.
 */
namespace Windows.Win32.Networking.WinSock
{
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.333+1404ffd3a1.RR")]
    [global::System.Runtime.InteropServices.StructLayout(global::System.Runtime.InteropServices.LayoutKind.Sequential)]
    internal struct SOCKADDR_IN
    {
        internal global::Windows.Win32.Networking.WinSock.ADDRESS_FAMILY sin_family;
        /// <summary>
        /// The port in network byte order; port 80 reads as 0x5000 on a little-endian host.
        /// </summary>
        internal ushort sin_port;
        internal global::Windows.Win32.Networking.WinSock.IN_ADDR sin_addr;
        /// <summary>
        /// Eight bytes of padding that keep the size equal to the generic socket address.
        /// </summary>
        internal global::Windows.Win32.Foundation.__CHAR_8 sin_zero;
    }
}
