/*
 * Defines one filtering rule as the native filtering API lays it out: identity and display text,
 * the layer and sublayer it sits in, a weight, an array of conditions and the action to take.
 * Embedded structs and pointers link it to the other types here, so every pointed-to value must
 * stay valid while the filter is in use.
 */
namespace Windows.Win32.NetworkManagement.WindowsFilteringPlatform
{
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.333+1404ffd3a1.RR")]
    [global::System.Runtime.InteropServices.StructLayout(global::System.Runtime.InteropServices.LayoutKind.Sequential)]
    internal unsafe struct FWPM_FILTER0
    {
        internal global::System.Guid filterKey;
        internal FWPM_DISPLAY_DATA0 displayData;
        internal FWPM_FILTER_FLAGS flags;
        /// <summary>
        /// Pointer rather than inline Guid, so it can be null or must point to memory that outlives
        /// the native call.
        /// </summary>
        internal global::System.Guid* providerKey;
        internal FWP_BYTE_BLOB providerData;
        internal global::System.Guid layerKey;
        internal global::System.Guid subLayerKey;
        /// <summary>
        /// A tagged FWP_VALUE0; its type field decides which union member holds the weight.
        /// </summary>
        internal FWP_VALUE0 weight;
        /// <summary>
        /// Number of FWPM_FILTER_CONDITION0 elements laid out contiguously at filterCondition; zero
        /// means the array is empty.
        /// </summary>
        internal uint numFilterConditions;
        internal FWPM_FILTER_CONDITION0* filterCondition;
        internal FWPM_ACTION0 action;
        /// <summary>
        /// rawContext and providerContextKey overlap at offset 0, so a written Guid replaces the
        /// first 8 bytes read as rawContext.
        /// </summary>
        internal _Anonymous_e__Union Anonymous;
        internal global::System.Guid* reserved;
        internal ulong filterId;
        internal FWP_VALUE0 effectiveWeight;

        [global::System.Runtime.InteropServices.StructLayout(global::System.Runtime.InteropServices.LayoutKind.Explicit)]
        [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.333+1404ffd3a1.RR")]
        internal struct _Anonymous_e__Union
        {
            [global::System.Runtime.InteropServices.FieldOffset(0)]
            internal ulong rawContext;
            [global::System.Runtime.InteropServices.FieldOffset(0)]
            internal global::System.Guid providerContextKey;
        }
    }
}
