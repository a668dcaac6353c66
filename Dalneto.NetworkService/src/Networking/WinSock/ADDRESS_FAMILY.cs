/*
 * Address family codes that begin every socket address; here AF_INET6 is 0x17, which is 23.
 */
namespace Windows.Win32.Networking.WinSock
{
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.333+1404ffd3a1.RR")]
    internal enum ADDRESS_FAMILY : ushort
    {
        AF_INET = 0x0002,
        AF_INET6 = 0x0017,
        AF_UNSPEC = 0x0000,
    }
}
