/*
 * Link-local address modes; -1 asks to leave the setting as it is.
 */
namespace Windows.Win32.Networking.WinSock
{
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.333+1404ffd3a1.RR")]
    internal enum NL_LINK_LOCAL_ADDRESS_BEHAVIOR : int
    {
        LinkLocalAlwaysOff = 0,
        LinkLocalDelayed = 1,
        LinkLocalAlwaysOn = 2,
        /// <summary>
        /// Negative, which the int base type allows.
        /// </summary>
        LinkLocalUnchanged = -1,
    }
}
