// Hand-written in the CsWin32 shape: the Windows Filtering Platform functions and constants that
// WindowsGuard calls, and the interface conversion it uses to name the tunnel adapter.
namespace Windows.Win32.NetworkManagement.WindowsFilteringPlatform
{
    internal static class FWPM_SUBLAYER_FLAGS
    {
        internal const uint FWPM_SUBLAYER_FLAG_PERSISTENT = 0x00000001;
    }

    internal static class FWP_CONDITION_FLAGS
    {
        internal const uint FWP_CONDITION_FLAG_IS_LOOPBACK = 0x00000001;
    }

    /// <summary>The FWP_E_* results the guard tells apart from other failures.</summary>
    internal static class FWP_E
    {
        internal const uint FWP_E_FILTER_NOT_FOUND = 0x80320003;
        internal const uint FWP_E_SUBLAYER_NOT_FOUND = 0x80320007;
        internal const uint FWP_E_ALREADY_EXISTS = 0x80320009;
    }
}

namespace Windows.Win32
{
    internal static partial class PInvoke
    {
        internal const uint RPC_C_AUTHN_WINNT = 10;

        internal static readonly global::System.Guid FWPM_LAYER_ALE_AUTH_CONNECT_V4 = new(0xc38d57d1, 0x05a7, 0x4c33, 0x90, 0x4f, 0x7f, 0xbc, 0xee, 0xe6, 0x0e, 0x82);
        internal static readonly global::System.Guid FWPM_LAYER_ALE_AUTH_CONNECT_V6 = new(0x4a72393b, 0x319f, 0x44bc, 0x84, 0xc3, 0xba, 0x54, 0xdc, 0xb3, 0xb6, 0xb4);
        internal static readonly global::System.Guid FWPM_LAYER_ALE_AUTH_RECV_ACCEPT_V4 = new(0xe1cd9fe7, 0xf4b5, 0x4273, 0x96, 0xc0, 0x59, 0x2e, 0x48, 0x7b, 0x86, 0x50);
        internal static readonly global::System.Guid FWPM_LAYER_ALE_AUTH_RECV_ACCEPT_V6 = new(0xa3b42c97, 0x9f04, 0x4672, 0xb8, 0x7e, 0xce, 0xe9, 0xc4, 0x83, 0x25, 0x7f);
        internal static readonly global::System.Guid FWPM_CONDITION_ALE_APP_ID = new(0xd78e1e87, 0x8644, 0x4ea5, 0x94, 0x37, 0xd8, 0x09, 0xec, 0xef, 0xc9, 0x71);
        internal static readonly global::System.Guid FWPM_CONDITION_FLAGS = new(0x632ce23b, 0x5167, 0x435c, 0x86, 0xd7, 0xe9, 0x03, 0x68, 0x4a, 0xa8, 0x0c);
        internal static readonly global::System.Guid FWPM_CONDITION_IP_LOCAL_INTERFACE = new(0x4cd62a49, 0x59c3, 0x4969, 0xb7, 0xf3, 0xbd, 0xa5, 0xd3, 0x28, 0x90, 0xa4);
        internal static readonly global::System.Guid FWPM_CONDITION_IP_PROTOCOL = new(0x3971ef2b, 0x623e, 0x4f9a, 0x8c, 0xb1, 0x6e, 0x79, 0xb8, 0x06, 0xb9, 0xa7);
        internal static readonly global::System.Guid FWPM_CONDITION_IP_LOCAL_PORT = new(0x0c1ba1af, 0x5765, 0x453f, 0xaf, 0x22, 0xa8, 0xf7, 0x91, 0xac, 0x77, 0x5b);
        internal static readonly global::System.Guid FWPM_CONDITION_IP_REMOTE_PORT = new(0xc35a604d, 0xd22b, 0x4e1a, 0x91, 0xb4, 0x68, 0xf6, 0x74, 0xee, 0x67, 0x4b);

        [global::System.Runtime.InteropServices.DllImport("fwpuclnt.dll", ExactSpelling = true)]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        internal static extern unsafe uint FwpmEngineOpen0(Foundation.PCWSTR serverName, uint authnService, [global::System.Runtime.InteropServices.Optional] System.Rpc.SEC_WINNT_AUTH_IDENTITY_W* authIdentity, [global::System.Runtime.InteropServices.Optional] NetworkManagement.WindowsFilteringPlatform.FWPM_SESSION0* session, NetworkManagement.WindowsFilteringPlatform.FWPM_ENGINE_HANDLE* engineHandle);

        [global::System.Runtime.InteropServices.DllImport("fwpuclnt.dll", ExactSpelling = true)]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        internal static extern uint FwpmEngineClose0(NetworkManagement.WindowsFilteringPlatform.FWPM_ENGINE_HANDLE engineHandle);

        [global::System.Runtime.InteropServices.DllImport("fwpuclnt.dll", ExactSpelling = true)]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        internal static extern uint FwpmTransactionBegin0(NetworkManagement.WindowsFilteringPlatform.FWPM_ENGINE_HANDLE engineHandle, uint flags);

        [global::System.Runtime.InteropServices.DllImport("fwpuclnt.dll", ExactSpelling = true)]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        internal static extern uint FwpmTransactionCommit0(NetworkManagement.WindowsFilteringPlatform.FWPM_ENGINE_HANDLE engineHandle);

        [global::System.Runtime.InteropServices.DllImport("fwpuclnt.dll", ExactSpelling = true)]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        internal static extern uint FwpmTransactionAbort0(NetworkManagement.WindowsFilteringPlatform.FWPM_ENGINE_HANDLE engineHandle);

        [global::System.Runtime.InteropServices.DllImport("fwpuclnt.dll", ExactSpelling = true)]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        internal static extern unsafe uint FwpmSubLayerAdd0(NetworkManagement.WindowsFilteringPlatform.FWPM_ENGINE_HANDLE engineHandle, NetworkManagement.WindowsFilteringPlatform.FWPM_SUBLAYER0* subLayer, [global::System.Runtime.InteropServices.Optional] Security.PSECURITY_DESCRIPTOR sd);

        [global::System.Runtime.InteropServices.DllImport("fwpuclnt.dll", ExactSpelling = true)]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        internal static extern unsafe uint FwpmSubLayerDeleteByKey0(NetworkManagement.WindowsFilteringPlatform.FWPM_ENGINE_HANDLE engineHandle, global::System.Guid* key);

        [global::System.Runtime.InteropServices.DllImport("fwpuclnt.dll", ExactSpelling = true)]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        internal static extern unsafe uint FwpmFilterAdd0(NetworkManagement.WindowsFilteringPlatform.FWPM_ENGINE_HANDLE engineHandle, NetworkManagement.WindowsFilteringPlatform.FWPM_FILTER0* filter, [global::System.Runtime.InteropServices.Optional] Security.PSECURITY_DESCRIPTOR sd, [global::System.Runtime.InteropServices.Optional] ulong* id);

        [global::System.Runtime.InteropServices.DllImport("fwpuclnt.dll", ExactSpelling = true)]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        internal static extern uint FwpmFilterDeleteById0(NetworkManagement.WindowsFilteringPlatform.FWPM_ENGINE_HANDLE engineHandle, ulong id);

        /// <summary>The guard passes no template (null enumerates every filter), so the template type is left opaque here.</summary>
        [global::System.Runtime.InteropServices.DllImport("fwpuclnt.dll", ExactSpelling = true)]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        internal static extern unsafe uint FwpmFilterCreateEnumHandle0(NetworkManagement.WindowsFilteringPlatform.FWPM_ENGINE_HANDLE engineHandle, [global::System.Runtime.InteropServices.Optional] void* enumTemplate, Foundation.HANDLE* enumHandle);

        [global::System.Runtime.InteropServices.DllImport("fwpuclnt.dll", ExactSpelling = true)]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        internal static extern unsafe uint FwpmFilterEnum0(NetworkManagement.WindowsFilteringPlatform.FWPM_ENGINE_HANDLE engineHandle, Foundation.HANDLE enumHandle, uint numEntriesRequested, NetworkManagement.WindowsFilteringPlatform.FWPM_FILTER0*** entries, uint* numEntriesReturned);

        [global::System.Runtime.InteropServices.DllImport("fwpuclnt.dll", ExactSpelling = true)]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        internal static extern uint FwpmFilterDestroyEnumHandle0(NetworkManagement.WindowsFilteringPlatform.FWPM_ENGINE_HANDLE engineHandle, Foundation.HANDLE enumHandle);

        [global::System.Runtime.InteropServices.DllImport("fwpuclnt.dll", ExactSpelling = true)]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        internal static extern unsafe uint FwpmGetAppIdFromFileName0(Foundation.PCWSTR fileName, NetworkManagement.WindowsFilteringPlatform.FWP_BYTE_BLOB** appId);

        [global::System.Runtime.InteropServices.DllImport("fwpuclnt.dll", ExactSpelling = true)]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        internal static extern unsafe void FwpmFreeMemory0(void** p);

        [global::System.Runtime.InteropServices.DllImport("iphlpapi.dll", ExactSpelling = true)]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        internal static extern unsafe Foundation.WIN32_ERROR ConvertInterfaceGuidToLuid(global::System.Guid* InterfaceGuid, NetworkManagement.Ndis.NET_LUID_LH* InterfaceLuid);
    }
}
