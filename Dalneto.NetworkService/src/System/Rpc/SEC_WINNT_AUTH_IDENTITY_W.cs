/*
 * Holds user, domain and password as UTF-16 strings for RPC authentication, each pointer paired
 * with its length.
 */
namespace Windows.Win32.System.Rpc
{
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.333+1404ffd3a1.RR")]
    [global::System.Runtime.InteropServices.StructLayout(global::System.Runtime.InteropServices.LayoutKind.Sequential)]
    internal unsafe struct SEC_WINNT_AUTH_IDENTITY_W
    {
        internal ushort* User;
        /// <summary>
        /// Counts the UTF-16 units at User; Domain and Password pair with their lengths in the same
        /// way.
        /// </summary>
        internal uint UserLength;
        internal ushort* Domain;
        internal uint DomainLength;
        internal ushort* Password;
        internal uint PasswordLength;
        /// <summary>
        /// With these ushort* strings, set this to SEC_WINNT_AUTH_IDENTITY_UNICODE.
        /// </summary>
        internal global::Windows.Win32.System.Rpc.SEC_WINNT_AUTH_IDENTITY Flags;
    }
}
