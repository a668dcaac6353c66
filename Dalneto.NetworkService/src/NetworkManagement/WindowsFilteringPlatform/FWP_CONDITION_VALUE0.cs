/*
 * A tagged union for the value a filter condition compares against. type names the active member,
 * and every member of the union starts at offset 0, so only that one has meaning. Values of up to
 * 32 bits, and float, sit inline; 64-bit numbers, doubles and all larger or variable data are held
 * by pointer, which keeps the union pointer-sized. Beyond what FWP_VALUE0 offers, it adds
 * address-mask and range members for condition-only data types.
 */
namespace Windows.Win32.NetworkManagement.WindowsFilteringPlatform
{
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.333+1404ffd3a1.RR")]
    [global::System.Runtime.InteropServices.StructLayout(global::System.Runtime.InteropServices.LayoutKind.Sequential)]
    internal unsafe struct FWP_CONDITION_VALUE0
    {
        /// <summary>
        /// Must be set to the tag that matches the member written; for example, FWP_UINT32 pairs
        /// with uint32, and FWP_V4_ADDR_MASK pairs with v4AddrMask.
        /// </summary>
        internal FWP_DATA_TYPE type;
        internal _Anonymous_e__Union Anonymous;

        /// <summary>
        /// Overlapping members: writing uint8 changes only the first byte, and the rest keep
        /// whatever they held before. Reading a member other than the one named by type
        /// reinterprets those bits.
        /// </summary>
        [global::System.Runtime.InteropServices.StructLayout(global::System.Runtime.InteropServices.LayoutKind.Explicit)]
        [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.333+1404ffd3a1.RR")]
        internal struct _Anonymous_e__Union
        {
            [global::System.Runtime.InteropServices.FieldOffset(0)]
            internal byte uint8;
            [global::System.Runtime.InteropServices.FieldOffset(0)]
            internal ushort uint16;
            [global::System.Runtime.InteropServices.FieldOffset(0)]
            internal uint uint32;
            /// <summary>
            /// A 64-bit value is held through a pointer, so the ulong it addresses must outlive any
            /// native use of this struct.
            /// </summary>
            [global::System.Runtime.InteropServices.FieldOffset(0)]
            internal ulong* uint64;
            [global::System.Runtime.InteropServices.FieldOffset(0)]
            internal sbyte int8;
            [global::System.Runtime.InteropServices.FieldOffset(0)]
            internal short int16;
            [global::System.Runtime.InteropServices.FieldOffset(0)]
            internal int int32;
            /// <summary>
            /// Like uint64, a signed 64-bit value is reached through a pointer, not stored inline.
            /// </summary>
            [global::System.Runtime.InteropServices.FieldOffset(0)]
            internal long* int64;
            /// <summary>
            /// A float fits in 4 bytes and is stored inline; a double is not.
            /// </summary>
            [global::System.Runtime.InteropServices.FieldOffset(0)]
            internal float float32;
            [global::System.Runtime.InteropServices.FieldOffset(0)]
            internal double* double64;
            [global::System.Runtime.InteropServices.FieldOffset(0)]
            internal global::Windows.Win32.NetworkManagement.WindowsFilteringPlatform.FWP_BYTE_ARRAY16* byteArray16;
            [global::System.Runtime.InteropServices.FieldOffset(0)]
            internal global::Windows.Win32.NetworkManagement.WindowsFilteringPlatform.FWP_BYTE_BLOB* byteBlob;
            [global::System.Runtime.InteropServices.FieldOffset(0)]
            internal global::Windows.Win32.Security.SID* sid;
            /// <summary>
            /// A security descriptor is carried as a plain byte blob, not as a typed structure.
            /// </summary>
            [global::System.Runtime.InteropServices.FieldOffset(0)]
            internal global::Windows.Win32.NetworkManagement.WindowsFilteringPlatform.FWP_BYTE_BLOB* sd;
            [global::System.Runtime.InteropServices.FieldOffset(0)]
            internal global::Windows.Win32.NetworkManagement.WindowsFilteringPlatform.FWP_TOKEN_INFORMATION* tokenInformation;
            /// <summary>
            /// Token access information is also an opaque byte blob.
            /// </summary>
            [global::System.Runtime.InteropServices.FieldOffset(0)]
            internal global::Windows.Win32.NetworkManagement.WindowsFilteringPlatform.FWP_BYTE_BLOB* tokenAccessInformation;
            /// <summary>
            /// A UTF-16 string pointer whose text must stay valid while in use.
            /// </summary>
            [global::System.Runtime.InteropServices.FieldOffset(0)]
            internal global::Windows.Win32.Foundation.PWSTR unicodeString;
            [global::System.Runtime.InteropServices.FieldOffset(0)]
            internal global::Windows.Win32.NetworkManagement.WindowsFilteringPlatform.FWP_BYTE_ARRAY6* byteArray6;
            /// <summary>
            /// Address-with-mask pairs with the FWP_V4_ADDR_MASK tag.
            /// </summary>
            [global::System.Runtime.InteropServices.FieldOffset(0)]
            internal global::Windows.Win32.NetworkManagement.WindowsFilteringPlatform.FWP_V4_ADDR_AND_MASK* v4AddrMask;
            /// <summary>
            /// Address-with-prefix pairs with the FWP_V6_ADDR_MASK tag.
            /// </summary>
            [global::System.Runtime.InteropServices.FieldOffset(0)]
            internal global::Windows.Win32.NetworkManagement.WindowsFilteringPlatform.FWP_V6_ADDR_AND_MASK* v6AddrMask;
            /// <summary>
            /// Points to low and high bounds and pairs with the FWP_RANGE_TYPE tag.
            /// </summary>
            [global::System.Runtime.InteropServices.FieldOffset(0)]
            internal global::Windows.Win32.NetworkManagement.WindowsFilteringPlatform.FWP_RANGE0* rangeValue;
        }
    }
}
