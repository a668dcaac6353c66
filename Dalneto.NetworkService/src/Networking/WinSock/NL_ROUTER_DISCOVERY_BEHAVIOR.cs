/*
 * Router discovery modes; -1 asks to leave the setting as it is.
 */
namespace Windows.Win32.Networking.WinSock
{
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.333+1404ffd3a1.RR")]
    internal enum NL_ROUTER_DISCOVERY_BEHAVIOR : int
    {
        RouterDiscoveryDisabled = 0,
        RouterDiscoveryEnabled = 1,
        RouterDiscoveryDhcp = 2,
        /// <summary>
        /// Negative, which the int base type allows.
        /// </summary>
        RouterDiscoveryUnchanged = -1,
    }
}
