/*
 * Holds one unicast IP address entry in the field order the IP Helper API expects, so it can be
 * passed to native calls or read back from them; reordering or retyping any field breaks that
 * layout.
 */
namespace Windows.Win32.NetworkManagement.IpHelper
{
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.333+1404ffd3a1.RR")]
    internal struct MIB_UNICASTIPADDRESS_ROW
    {
        /// <summary>
        /// Address is a union of IPv4 and IPv6 forms; read its si_family first to know which form
        /// is valid.
        /// </summary>
        internal global::Windows.Win32.Networking.WinSock.SOCKADDR_INET Address;
        internal global::Windows.Win32.NetworkManagement.Ndis.NET_LUID_LH InterfaceLuid;
        internal uint InterfaceIndex;
        internal global::Windows.Win32.Networking.WinSock.NL_PREFIX_ORIGIN PrefixOrigin;
        internal global::Windows.Win32.Networking.WinSock.NL_SUFFIX_ORIGIN SuffixOrigin;
        internal uint ValidLifetime;
        internal uint PreferredLifetime;
        internal byte OnLinkPrefixLength;
        internal global::Windows.Win32.Foundation.BOOLEAN SkipAsSource;
        /// <summary>
        /// Duplicate address detection state of the entry, from NL_DAD_STATE.
        /// </summary>
        internal global::Windows.Win32.Networking.WinSock.NL_DAD_STATE DadState;
        internal global::Windows.Win32.Networking.WinSock.SCOPE_ID ScopeId;
        internal long CreationTimeStamp;
    }
}
