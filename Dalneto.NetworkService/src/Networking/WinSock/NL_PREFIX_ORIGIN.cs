/*
 * Sources an address prefix can come from.
 */
namespace Windows.Win32.Networking.WinSock
{
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.333+1404ffd3a1.RR")]
    internal enum NL_PREFIX_ORIGIN : int
    {
        IpPrefixOriginOther = 0,
        IpPrefixOriginManual = 1,
        IpPrefixOriginWellKnown = 2,
        IpPrefixOriginDhcp = 3,
        IpPrefixOriginRouterAdvertisement = 4,
        /// <summary>
        /// Unchanged is 16, set apart from the real origins 0 to 4.
        /// </summary>
        IpPrefixOriginUnchanged = 16,
    }
}
