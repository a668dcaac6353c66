/*
 * States of duplicate address detection for an address, each value having two names.
 */
namespace Windows.Win32.Networking.WinSock
{
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.333+1404ffd3a1.RR")]
    internal enum NL_DAD_STATE : int
    {
        NldsInvalid = 0,
        NldsTentative = 1,
        NldsDuplicate = 2,
        NldsDeprecated = 3,
        NldsPreferred = 4,
        /// <summary>
        /// The Ip-prefixed names alias the Nlds values, so a switch cannot list both names for the
        /// same value.
        /// </summary>
        IpDadStateInvalid = 0,
        IpDadStateTentative = 1,
        IpDadStateDuplicate = 2,
        IpDadStateDeprecated = 3,
        IpDadStatePreferred = 4,
    }
}
