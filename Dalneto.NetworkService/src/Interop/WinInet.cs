// Hand-written in the CsWin32 shape: the WinINet per-connection options through which
// SystemProxyLease reads and sets the user's proxy.
namespace Windows.Win32.Foundation
{
    /// <summary>
    /// Two 32-bit halves instead of one ulong, so the union that contains it keeps 4-byte alignment
    /// the way the native FILETIME does.
    /// </summary>
    internal struct FILETIME
    {
        internal uint dwLowDateTime;
        internal uint dwHighDateTime;
    }
}

namespace Windows.Win32.Networking.WinInet
{
    /// <summary>
    /// Option ids within a per-connection option list. Each one decides which union member of its
    /// entry carries the value.
    /// </summary>
    internal enum INTERNET_PER_CONN : uint
    {
        INTERNET_PER_CONN_FLAGS = 1,
        INTERNET_PER_CONN_PROXY_SERVER = 2,
        INTERNET_PER_CONN_PROXY_BYPASS = 3,
        INTERNET_PER_CONN_AUTOCONFIG_URL = 4,
    }

    internal struct INTERNET_PER_CONN_OPTIONW
    {
        /// <summary>
        /// Selects which union member the value lives in: FLAGS uses dwValue, while PROXY_SERVER,
        /// PROXY_BYPASS and AUTOCONFIG_URL use pszValue.
        /// </summary>
        internal INTERNET_PER_CONN dwOption;
        internal _Value_e__Union Value;

        [global::System.Runtime.InteropServices.StructLayout(global::System.Runtime.InteropServices.LayoutKind.Explicit)]
        internal struct _Value_e__Union
        {
            [global::System.Runtime.InteropServices.FieldOffset(0)]
            internal uint dwValue;
            [global::System.Runtime.InteropServices.FieldOffset(0)]
            internal global::Windows.Win32.Foundation.PWSTR pszValue;
            [global::System.Runtime.InteropServices.FieldOffset(0)]
            internal global::Windows.Win32.Foundation.FILETIME ftValue;
        }
    }

    internal unsafe struct INTERNET_PER_CONN_OPTION_LISTW
    {
        /// <summary>
        /// Must equal this struct's size. A null pszConnection addresses the LAN settings rather
        /// than a named dial-up connection.
        /// </summary>
        internal uint dwSize;
        internal global::Windows.Win32.Foundation.PWSTR pszConnection;
        internal uint dwOptionCount;
        /// <summary>
        /// When a call fails, WinINet reports here which option in the array caused the failure.
        /// </summary>
        internal uint dwOptionError;
        internal INTERNET_PER_CONN_OPTIONW* pOptions;
    }
}

namespace Windows.Win32
{
    internal static partial class PInvoke
    {
        /// <summary>
        /// These are sent after a proxy change so that WinINet picks up the new settings, with
        /// SETTINGS_CHANGED first and REFRESH after it.
        /// </summary>
        internal const uint INTERNET_OPTION_REFRESH = 37;
        internal const uint INTERNET_OPTION_SETTINGS_CHANGED = 39;
        internal const uint INTERNET_OPTION_PER_CONNECTION_OPTION = 75;

        /// <summary>
        /// lpdwBufferLength is in/out and passes the buffer size both ways. For a per-connection
        /// query, the string values WinINet returns are allocated on the caller's behalf.
        /// </summary>
        [global::System.Runtime.InteropServices.DllImport("wininet.dll", ExactSpelling = true, SetLastError = true)]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        internal static extern unsafe Foundation.BOOL InternetQueryOptionW([global::System.Runtime.InteropServices.Optional] void* hInternet, uint dwOption, [global::System.Runtime.InteropServices.Optional] void* lpBuffer, uint* lpdwBufferLength);

        [global::System.Runtime.InteropServices.DllImport("wininet.dll", ExactSpelling = true, SetLastError = true)]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        internal static extern unsafe Foundation.BOOL InternetSetOptionW([global::System.Runtime.InteropServices.Optional] void* hInternet, uint dwOption, [global::System.Runtime.InteropServices.Optional] void* lpBuffer, uint dwBufferLength);
    }
}
