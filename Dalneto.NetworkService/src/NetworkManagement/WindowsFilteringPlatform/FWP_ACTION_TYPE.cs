/*
 * Lists the verdicts or callout kinds a filter action can take.
 */
namespace Windows.Win32.NetworkManagement.WindowsFilteringPlatform
{
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.333+1404ffd3a1.RR")]
    internal enum FWP_ACTION_TYPE : uint
    {
        /// <summary>
        /// The 0x1000 bit is set for BLOCK, PERMIT and CALLOUT_TERMINATING (0x5003); the low byte
        /// is distinct for every member, 1 through 8.
        /// </summary>
        FWP_ACTION_BLOCK = 0x00001001,
        FWP_ACTION_PERMIT = 0x00001002,
        FWP_ACTION_CALLOUT_TERMINATING = 0x00005003,
        FWP_ACTION_CALLOUT_INSPECTION = 0x00006004,
        FWP_ACTION_CALLOUT_UNKNOWN = 0x00004005,
        FWP_ACTION_CONTINUE = 0x00002006,
        FWP_ACTION_NONE = 0x00000007,
        FWP_ACTION_NONE_NO_MATCH = 0x00000008,
    }
}
