/*
 * Comparison operators a filter condition can apply between a field and its value.
 */
namespace Windows.Win32.NetworkManagement.WindowsFilteringPlatform
{
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.333+1404ffd3a1.RR")]
    internal enum FWP_MATCH_TYPE : int
    {
        FWP_MATCH_EQUAL = 0,
        FWP_MATCH_GREATER = 1,
        FWP_MATCH_LESS = 2,
        FWP_MATCH_GREATER_OR_EQUAL = 3,
        FWP_MATCH_LESS_OR_EQUAL = 4,
        /// <summary>
        /// Range matching pairs with a condition value tagged FWP_RANGE_TYPE.
        /// </summary>
        FWP_MATCH_RANGE = 5,
        FWP_MATCH_FLAGS_ALL_SET = 6,
        FWP_MATCH_FLAGS_ANY_SET = 7,
        FWP_MATCH_FLAGS_NONE_SET = 8,
        FWP_MATCH_EQUAL_CASE_INSENSITIVE = 9,
        FWP_MATCH_NOT_EQUAL = 10,
        FWP_MATCH_PREFIX = 11,
        FWP_MATCH_NOT_PREFIX = 12,
        /// <summary>
        /// A count bound, not an operator; its value equals the number of operators above it.
        /// </summary>
        FWP_MATCH_TYPE_MAX = 13,
    }
}
