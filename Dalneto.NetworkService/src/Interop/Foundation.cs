// Hand-written in the CsWin32 shape: the helper types that the checked-in Win32 structs and
// WindowsTunnelAddress refer to, and the IP Helper functions they call.
namespace Windows.Win32.Foundation
{
    /// <summary>
    /// Win32 BOOL is four bytes wide. Any nonzero value reads as true, and true is always written
    /// back as 1. Using this type keeps native return values and struct fields at their native
    /// size, where a C# bool would default to a different marshalling.
    /// </summary>
    internal readonly struct BOOL
    {
        internal readonly int Value;
        internal BOOL(bool value) => Value = value ? 1 : 0;
        public static implicit operator bool(BOOL value) => value.Value != 0;
        public static implicit operator BOOL(bool value) => new(value);
    }

    /// <summary>
    /// The one-byte counterpart of BOOL. Each flag in MIB_IPINTERFACE_ROW occupies exactly one
    /// byte, so using BOOL or bool there would shift every field that follows.
    /// </summary>
    internal readonly struct BOOLEAN
    {
        internal readonly byte Value;
        internal BOOLEAN(bool value) => Value = value ? (byte)1 : (byte)0;
        public static implicit operator bool(BOOLEAN value) => value.Value != 0;
        public static implicit operator BOOLEAN(bool value) => new(value);
    }

    internal struct CHAR
    {
        internal byte Value;
    }

    /// <summary>
    /// Eight CHAR bytes laid end to end, so a struct that embeds this field gets the full
    /// fixed-size buffer inline rather than a reference.
    /// </summary>
    [global::System.Runtime.CompilerServices.InlineArray(8)]
    internal struct __CHAR_8
    {
        private CHAR element;
    }

    /// <summary>
    /// The IP Helper imports below return these codes directly as their result. That is why those
    /// imports do not set SetLastError. A caller compares the result with NO_ERROR and can treat
    /// any other listed value, or an unlisted one, as a failure.
    /// </summary>
    internal enum WIN32_ERROR : uint
    {
        NO_ERROR = 0,
        ERROR_ACCESS_DENIED = 5,
        ERROR_INVALID_PARAMETER = 87,
        ERROR_NOT_FOUND = 1168,
    }
}

namespace Windows.Win32
{
    /// <summary>
    /// Fixed-size inline buffers carried by value. The element count is part of the native layout,
    /// so changing it would move every later field of any struct that embeds one.
    /// </summary>
    [global::System.Runtime.CompilerServices.InlineArray(16)]
    internal struct __byte_16
    {
        private byte element;
    }

    [global::System.Runtime.CompilerServices.InlineArray(6)]
    internal struct __byte_6
    {
        private byte element;
    }

    [global::System.Runtime.CompilerServices.InlineArray(8)]
    internal struct __ushort_8
    {
        private ushort element;
    }

    /// <summary>A trailing array whose length the native record states; only its first element is laid out here.</summary>
    internal struct VariableLengthInlineArray<T> where T : unmanaged
    {
        /// <summary>
        /// Only this first element is declared. Any further elements sit in memory directly after
        /// it, inside the native buffer.
        /// </summary>
        internal T e0;

        /// <summary>
        /// Steps past e0 with Unsafe.Add and performs no bounds check. This is only meaningful
        /// while the struct sits inside the native buffer, because a copied struct holds e0 alone.
        /// The index must also stay below the count that the record states.
        /// </summary>
        internal unsafe ref T this[int index] => ref global::System.Runtime.CompilerServices.Unsafe.Add(ref e0, index);
    }

    internal static partial class PInvoke
    {
        /// <summary>
        /// Passed by ref because the call reads the key fields the caller has set and then fills in
        /// the rest of the same row.
        /// </summary>
        [global::System.Runtime.InteropServices.DllImport("iphlpapi.dll", ExactSpelling = true)]
        internal static extern Foundation.WIN32_ERROR GetUnicastIpAddressEntry(ref NetworkManagement.IpHelper.MIB_UNICASTIPADDRESS_ROW Row);

        /// <summary>
        /// Passed with in, so the row goes by reference and is never copied back. The result code
        /// is the only output.
        /// </summary>
        [global::System.Runtime.InteropServices.DllImport("iphlpapi.dll", ExactSpelling = true)]
        internal static extern Foundation.WIN32_ERROR CreateUnicastIpAddressEntry(in NetworkManagement.IpHelper.MIB_UNICASTIPADDRESS_ROW Row);

        [global::System.Runtime.InteropServices.DllImport("iphlpapi.dll", ExactSpelling = true)]
        internal static extern Foundation.WIN32_ERROR DeleteUnicastIpAddressEntry(in NetworkManagement.IpHelper.MIB_UNICASTIPADDRESS_ROW Row);

        /// <summary>
        /// GetIpInterfaceEntry fills a row whose Family and interface key the caller has set.
        /// SetIpInterfaceEntry then takes that row back after changes, so it is normally read,
        /// edited and written in that order rather than built from zero.
        /// </summary>
        [global::System.Runtime.InteropServices.DllImport("iphlpapi.dll", ExactSpelling = true)]
        internal static extern Foundation.WIN32_ERROR GetIpInterfaceEntry(ref NetworkManagement.IpHelper.MIB_IPINTERFACE_ROW Row);

        [global::System.Runtime.InteropServices.DllImport("iphlpapi.dll", ExactSpelling = true)]
        internal static extern Foundation.WIN32_ERROR SetIpInterfaceEntry(ref NetworkManagement.IpHelper.MIB_IPINTERFACE_ROW Row);
    }
}

namespace Windows.Win32.NetworkManagement.Ndis
{
    /// <summary>
    /// A LUID is one 64-bit value at offset 0. Keeping the struct eight bytes wide matches the
    /// native union it stands for.
    /// </summary>
    [global::System.Runtime.InteropServices.StructLayout(global::System.Runtime.InteropServices.LayoutKind.Explicit)]
    internal struct NET_LUID_LH
    {
        [global::System.Runtime.InteropServices.FieldOffset(0)]
        internal ulong Value;
    }
}

namespace Windows.Win32.NetworkManagement.IpHelper
{
    /// <summary>
    /// Fields follow the native declaration order under sequential layout. The one-byte BOOLEAN
    /// runs and the enums between them decide where padding falls, so fields must not be reordered,
    /// removed or given other types.
    /// </summary>
    internal struct MIB_IPINTERFACE_ROW
    {
        internal global::Windows.Win32.Networking.WinSock.ADDRESS_FAMILY Family;
        internal global::Windows.Win32.NetworkManagement.Ndis.NET_LUID_LH InterfaceLuid;
        internal uint InterfaceIndex;
        internal uint MaxReassemblySize;
        internal ulong InterfaceIdentifier;
        internal uint MinRouterAdvertisementInterval;
        internal uint MaxRouterAdvertisementInterval;
        internal global::Windows.Win32.Foundation.BOOLEAN AdvertisingEnabled;
        internal global::Windows.Win32.Foundation.BOOLEAN ForwardingEnabled;
        internal global::Windows.Win32.Foundation.BOOLEAN WeakHostSend;
        internal global::Windows.Win32.Foundation.BOOLEAN WeakHostReceive;
        internal global::Windows.Win32.Foundation.BOOLEAN UseAutomaticMetric;
        internal global::Windows.Win32.Foundation.BOOLEAN UseNeighborUnreachabilityDetection;
        internal global::Windows.Win32.Foundation.BOOLEAN ManagedAddressConfigurationSupported;
        internal global::Windows.Win32.Foundation.BOOLEAN OtherStatefulConfigurationSupported;
        internal global::Windows.Win32.Foundation.BOOLEAN AdvertiseDefaultRoute;
        internal global::Windows.Win32.Networking.WinSock.NL_ROUTER_DISCOVERY_BEHAVIOR RouterDiscoveryBehavior;
        internal uint DadTransmits;
        internal uint BaseReachableTime;
        internal uint RetransmitTime;
        internal uint PathMtuDiscoveryTimeout;
        internal global::Windows.Win32.Networking.WinSock.NL_LINK_LOCAL_ADDRESS_BEHAVIOR LinkLocalAddressBehavior;
        internal uint LinkLocalAddressTimeout;
        /// <summary>
        /// Sixteen zone indices held inline as part of the row.
        /// </summary>
        internal __uint_16 ZoneIndices;
        internal uint SitePrefixLength;
        internal uint Metric;
        internal uint NlMtu;
        internal global::Windows.Win32.Foundation.BOOLEAN Connected;
        internal global::Windows.Win32.Foundation.BOOLEAN SupportsWakeUpPatterns;
        internal global::Windows.Win32.Foundation.BOOLEAN SupportsNeighborDiscovery;
        internal global::Windows.Win32.Foundation.BOOLEAN SupportsRouterDiscovery;
        internal uint ReachableTime;
        internal global::Windows.Win32.Networking.WinSock.NL_INTERFACE_OFFLOAD_ROD TransmitOffload;
        internal global::Windows.Win32.Networking.WinSock.NL_INTERFACE_OFFLOAD_ROD ReceiveOffload;
        internal global::Windows.Win32.Foundation.BOOLEAN DisableDefaultRoutes;

        [global::System.Runtime.CompilerServices.InlineArray(16)]
        internal struct __uint_16
        {
            private uint element;
        }
    }
}

namespace Windows.Win32.NetworkManagement.WindowsFilteringPlatform
{
    /// <summary>
    /// Bit values that can be combined with bitwise OR. FWPM_FILTER_FLAG_NONE, which is 0, means no
    /// flag is set.
    /// </summary>
    [global::System.Flags]
    internal enum FWPM_FILTER_FLAGS : uint
    {
        FWPM_FILTER_FLAG_NONE = 0x00000000,
        FWPM_FILTER_FLAG_PERSISTENT = 0x00000001,
        FWPM_FILTER_FLAG_BOOTTIME = 0x00000002,
        FWPM_FILTER_FLAG_HAS_PROVIDER_CONTEXT = 0x00000004,
        FWPM_FILTER_FLAG_CLEAR_ACTION_RIGHT = 0x00000008,
        FWPM_FILTER_FLAG_PERMIT_IF_CALLOUT_UNREGISTERED = 0x00000010,
        FWPM_FILTER_FLAG_DISABLED = 0x00000020,
        FWPM_FILTER_FLAG_INDEXED = 0x00000040,
    }
}

namespace Windows.Win32.Networking.WinSock
{
    /// <summary>
    /// The family field comes first, the two-byte port second and the flow info third. The address
    /// is embedded by value, so the struct size covers the whole socket address.
    /// </summary>
    internal struct SOCKADDR_IN6
    {
        internal ADDRESS_FAMILY sin6_family;
        internal ushort sin6_port;
        internal uint sin6_flowinfo;
        internal IN6_ADDR sin6_addr;
        internal uint sin6_scope_id;
    }
}
