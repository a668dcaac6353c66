/*
 * Sources an address suffix can come from, with two names per value.
 */
namespace Windows.Win32.Networking.WinSock
{
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.333+1404ffd3a1.RR")]
    internal enum NL_SUFFIX_ORIGIN : int
    {
        NlsoOther = 0,
        NlsoManual = 1,
        NlsoWellKnown = 2,
        NlsoDhcp = 3,
        NlsoLinkLayerAddress = 4,
        NlsoRandom = 5,
        /// <summary>
        /// The Ip-prefixed names alias the Nlso values, so a switch can use only one name for each
        /// value.
        /// </summary>
        IpSuffixOriginOther = 0,
        IpSuffixOriginManual = 1,
        IpSuffixOriginWellKnown = 2,
        IpSuffixOriginDhcp = 3,
        IpSuffixOriginLinkLayerAddress = 4,
        IpSuffixOriginRandom = 5,
        /// <summary>
        /// Only the Ip-prefixed naming has an Unchanged value, 16.
        /// </summary>
        IpSuffixOriginUnchanged = 16,
    }
}
