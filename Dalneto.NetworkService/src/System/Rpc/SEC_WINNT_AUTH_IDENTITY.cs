/*
 * Tells whether the strings of an auth identity are ANSI or UTF-16.
 */
namespace Windows.Win32.System.Rpc
{
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.333+1404ffd3a1.RR")]
    internal enum SEC_WINNT_AUTH_IDENTITY : uint
    {
        SEC_WINNT_AUTH_IDENTITY_ANSI = 0x1,
        SEC_WINNT_AUTH_IDENTITY_UNICODE = 0x2,
    }
}
