/*
 * Tags that tell which member of a value or condition-value union is in use.
 */
namespace Windows.Win32.NetworkManagement.WindowsFilteringPlatform
{
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.333+1404ffd3a1.RR")]
    internal enum FWP_DATA_TYPE : int
    {
        FWP_EMPTY = 0,
        FWP_UINT8 = 1,
        FWP_UINT16 = 2,
        FWP_UINT32 = 3,
        FWP_UINT64 = 4,
        FWP_INT8 = 5,
        FWP_INT16 = 6,
        FWP_INT32 = 7,
        FWP_INT64 = 8,
        FWP_FLOAT = 9,
        FWP_DOUBLE = 10,
        FWP_BYTE_ARRAY16_TYPE = 11,
        FWP_BYTE_BLOB_TYPE = 12,
        FWP_SID = 13,
        FWP_SECURITY_DESCRIPTOR_TYPE = 14,
        FWP_TOKEN_INFORMATION_TYPE = 15,
        FWP_TOKEN_ACCESS_INFORMATION_TYPE = 16,
        FWP_UNICODE_STRING_TYPE = 17,
        FWP_BYTE_ARRAY6_TYPE = 18,
        /// <summary>
        /// Marks the end of the single-value tags (0 to 18); FWP_VALUE0 has members only for these.
        /// </summary>
        FWP_SINGLE_DATA_TYPE_MAX = 0xff,
        /// <summary>
        /// Tags from 0x100 upward name condition-only data, which FWP_CONDITION_VALUE0 alone can
        /// carry.
        /// </summary>
        FWP_V4_ADDR_MASK = 0x100,
        FWP_V6_ADDR_MASK = 0x101,
        FWP_RANGE_TYPE = 0x102,
        /// <summary>
        /// One past the last tag; it is a bound, not a data type.
        /// </summary>
        FWP_DATA_TYPE_MAX = 0x103,
    }
}
