// Hand-written in the CsWin32 shape: the user32 and shell32 calls of WindowsIntegration (global
// hotkeys, the notification-area balloon, the high-contrast query) and the window messages it reads.
namespace Windows.Win32.Foundation
{
    /// <summary>
    /// A window handle held as a raw pointer, so it is pointer-sized on both 32-bit and 64-bit
    /// processes. The default value is the null handle.
    /// </summary>
    internal readonly unsafe struct HWND
    {
        internal readonly void* Value;

        internal HWND(nint value) => Value = (void*)value;

        internal bool IsNull => Value == default;
    }

    /// <summary>
    /// Left at its default it is a null instance, which LoadIconW treats as a request for a system
    /// icon rather than one from a module.
    /// </summary>
    internal readonly unsafe struct HINSTANCE
    {
        internal readonly void* Value;
    }
}

namespace Windows.Win32.UI.WindowsAndMessaging
{
    internal readonly unsafe struct HICON
    {
        internal readonly void* Value;

        internal bool IsNull => Value == default;
    }

    /// <summary>
    /// SPI_GETHIGHCONTRAST fills a HIGHCONTRASTW passed through pvParam. uiParam carries that
    /// struct's size.
    /// </summary>
    internal enum SYSTEM_PARAMETERS_INFO_ACTION : uint
    {
        SPI_GETHIGHCONTRAST = 0x0042,
        SPI_SETHIGHCONTRAST = 0x0043,
    }

    [global::System.Flags]
    internal enum SYSTEM_PARAMETERS_INFO_UPDATE_FLAGS : uint
    {
        /// <summary>
        /// With SPIF_NONE a call neither writes the user profile nor broadcasts a change, which is
        /// all a query needs.
        /// </summary>
        SPIF_NONE = 0,
    }
}

namespace Windows.Win32.UI.Accessibility
{
    [global::System.Flags]
    internal enum HIGHCONTRASTW_FLAGS : uint
    {
        /// <summary>
        /// A bit inside HIGHCONTRASTW.dwFlags. High contrast is on when this bit is set, whatever
        /// the other bits hold.
        /// </summary>
        HCF_HIGHCONTRASTON = 0x00000001,
    }

    internal struct HIGHCONTRASTW
    {
        /// <summary>
        /// Must be set to the size of this struct before the call, or the query fails.
        /// </summary>
        internal uint cbSize;
        internal HIGHCONTRASTW_FLAGS dwFlags;
        internal global::Windows.Win32.Foundation.PWSTR lpszDefaultScheme;
    }
}

namespace Windows.Win32.UI.Input.KeyboardAndMouse
{
    [global::System.Flags]
    internal enum HOT_KEY_MODIFIERS : uint
    {
        /// <summary>
        /// MOD_NOREPEAT can be combined with the key modifiers so that holding the combination down
        /// sends one WM_HOTKEY rather than a stream of them.
        /// </summary>
        MOD_ALT = 0x0001,
        MOD_CONTROL = 0x0002,
        MOD_SHIFT = 0x0004,
        MOD_WIN = 0x0008,
        MOD_NOREPEAT = 0x4000,
    }
}

namespace Windows.Win32.UI.Shell
{
    internal enum NOTIFY_ICON_MESSAGE : uint
    {
        NIM_ADD = 0x00000000,
        NIM_MODIFY = 0x00000001,
        NIM_DELETE = 0x00000002,
        NIM_SETVERSION = 0x00000004,
    }

    /// <summary>
    /// Each bit tells the shell which NOTIFYICONDATAW fields to read. A field whose bit is clear is
    /// ignored even when it holds data.
    /// </summary>
    [global::System.Flags]
    internal enum NOTIFY_ICON_DATA_FLAGS : uint
    {
        NIF_MESSAGE = 0x00000001,
        NIF_ICON = 0x00000002,
        NIF_TIP = 0x00000004,
        NIF_INFO = 0x00000010,
        NIF_SHOWTIP = 0x00000080,
    }

    [global::System.Flags]
    internal enum NOTIFY_ICON_INFOTIP_FLAGS : uint
    {
        NIIF_NONE = 0x00000000,
        NIIF_INFO = 0x00000001,
        /// <summary>
        /// Lets Windows hold back or drop a balloon while the user is in quiet time, instead of
        /// showing it right away.
        /// </summary>
        NIIF_RESPECT_QUIET_TIME = 0x00000080,
    }

    /// <summary>Laid out for 64-bit processes, where shellapi.h packs this record to 8 bytes.</summary>
    internal struct NOTIFYICONDATAW
    {
        /// <summary>
        /// Must hold the size of this whole record, so the shell reads the later fields such as
        /// guidItem and hBalloonIcon.
        /// </summary>
        internal uint cbSize;
        internal global::Windows.Win32.Foundation.HWND hWnd;
        internal uint uID;
        internal NOTIFY_ICON_DATA_FLAGS uFlags;
        internal uint uCallbackMessage;
        internal global::Windows.Win32.UI.WindowsAndMessaging.HICON hIcon;
        /// <summary>
        /// Fixed UTF-16 buffers: 128, 256 and 64 chars. Each size counts chars, not bytes, and
        /// includes the terminating null, so the text that fits is one char shorter.
        /// </summary>
        internal global::Windows.Win32.__char_128 szTip;
        internal uint dwState;
        internal uint dwStateMask;
        internal global::Windows.Win32.__char_256 szInfo;
        /// <summary>
        /// uTimeout and uVersion share offset 0. NIM_SETVERSION reads this slot as uVersion, for
        /// example NOTIFYICON_VERSION_4, so one record cannot carry both values at once.
        /// </summary>
        internal _Anonymous_e__Union Anonymous;
        internal global::Windows.Win32.__char_64 szInfoTitle;
        internal NOTIFY_ICON_INFOTIP_FLAGS dwInfoFlags;
        internal global::System.Guid guidItem;
        internal global::Windows.Win32.UI.WindowsAndMessaging.HICON hBalloonIcon;

        [global::System.Runtime.InteropServices.StructLayout(global::System.Runtime.InteropServices.LayoutKind.Explicit)]
        internal struct _Anonymous_e__Union
        {
            [global::System.Runtime.InteropServices.FieldOffset(0)]
            internal uint uTimeout;
            [global::System.Runtime.InteropServices.FieldOffset(0)]
            internal uint uVersion;
        }
    }
}

namespace Windows.Win32
{
    /// <summary>
    /// InlineArray sizes are counted in C# chars, which are two bytes each. __char_64 is therefore
    /// 128 bytes, matching a native WCHAR[64].
    /// </summary>
    [global::System.Runtime.CompilerServices.InlineArray(64)]
    internal struct __char_64
    {
        private char element;
    }

    [global::System.Runtime.CompilerServices.InlineArray(128)]
    internal struct __char_128
    {
        private char element;
    }

    [global::System.Runtime.CompilerServices.InlineArray(256)]
    internal struct __char_256
    {
        private char element;
    }

    internal static partial class PInvoke
    {
        internal const uint WM_SYSCOLORCHANGE = 0x0015;
        internal const uint WM_SETTINGCHANGE = 0x001A;
        internal const uint WM_LBUTTONUP = 0x0202;
        internal const uint WM_HOTKEY = 0x0312;
        internal const uint WM_THEMECHANGED = 0x031A;
        /// <summary>
        /// WM_APP is the first message id free for a program's own use. A value from WM_APP upward
        /// suits uCallbackMessage without clashing with system messages.
        /// </summary>
        internal const uint WM_APP = 0x8000;
        /// <summary>
        /// Balloon events that the shell reports through the icon's callback message once version 4
        /// behaviour has been set.
        /// </summary>
        internal const uint NIN_BALLOONHIDE = 0x0403;
        internal const uint NIN_BALLOONTIMEOUT = 0x0404;
        internal const uint NIN_BALLOONUSERCLICK = 0x0405;
        internal const uint NOTIFYICON_VERSION_4 = 4;
        /// <summary>
        /// An integer resource id rather than text. It has to reach LoadIconW as a pointer-valued
        /// id, not as a pointer to a string.
        /// </summary>
        internal const ushort IDI_APPLICATION = 32512;

        /// <summary>
        /// SetLastError is on, so the reason for a false return can be read after the call, for
        /// instance through a Win32Exception. With a null hWnd, WM_HOTKEY goes to the calling
        /// thread's message queue.
        /// </summary>
        [global::System.Runtime.InteropServices.DllImport("user32.dll", ExactSpelling = true, SetLastError = true)]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        internal static extern Foundation.BOOL RegisterHotKey([global::System.Runtime.InteropServices.Optional] Foundation.HWND hWnd, int id, UI.Input.KeyboardAndMouse.HOT_KEY_MODIFIERS fsModifiers, uint vk);

        /// <summary>
        /// Must receive the same hWnd and id that RegisterHotKey got, otherwise the registration
        /// stays in place.
        /// </summary>
        [global::System.Runtime.InteropServices.DllImport("user32.dll", ExactSpelling = true, SetLastError = true)]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        internal static extern Foundation.BOOL UnregisterHotKey([global::System.Runtime.InteropServices.Optional] Foundation.HWND hWnd, int id);

        [global::System.Runtime.InteropServices.DllImport("user32.dll", ExactSpelling = true, SetLastError = true)]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        internal static extern unsafe Foundation.BOOL SystemParametersInfoW(UI.WindowsAndMessaging.SYSTEM_PARAMETERS_INFO_ACTION uiAction, uint uiParam, [global::System.Runtime.InteropServices.Optional] void* pvParam, UI.WindowsAndMessaging.SYSTEM_PARAMETERS_INFO_UPDATE_FLAGS fWinIni);

        [global::System.Runtime.InteropServices.DllImport("user32.dll", ExactSpelling = true, SetLastError = true)]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        internal static extern UI.WindowsAndMessaging.HICON LoadIconW([global::System.Runtime.InteropServices.Optional] Foundation.HINSTANCE hInstance, Foundation.PCWSTR lpIconName);

        /// <summary>
        /// Icons returned by ExtractIconExW belong to the caller and are released here. Shared
        /// system icons from LoadIconW are not.
        /// </summary>
        [global::System.Runtime.InteropServices.DllImport("user32.dll", ExactSpelling = true, SetLastError = true)]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        internal static extern Foundation.BOOL DestroyIcon(UI.WindowsAndMessaging.HICON hIcon);

        /// <summary>
        /// Returns a count and does not set the last error. The HICON pointers receive the icons
        /// and may be null when that size is not wanted.
        /// </summary>
        [global::System.Runtime.InteropServices.DllImport("shell32.dll", ExactSpelling = true)]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        internal static extern unsafe uint ExtractIconExW(Foundation.PCWSTR lpszFile, int nIconIndex, [global::System.Runtime.InteropServices.Optional] UI.WindowsAndMessaging.HICON* phiconLarge, [global::System.Runtime.InteropServices.Optional] UI.WindowsAndMessaging.HICON* phiconSmall, uint nIcons);

        /// <summary>
        /// Takes a pointer to the record, so the record must stay in place and be fully prepared,
        /// including cbSize and uFlags, for the duration of the call.
        /// </summary>
        [global::System.Runtime.InteropServices.DllImport("shell32.dll", ExactSpelling = true)]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        internal static extern unsafe Foundation.BOOL Shell_NotifyIconW(UI.Shell.NOTIFY_ICON_MESSAGE dwMessage, UI.Shell.NOTIFYICONDATAW* lpData);
    }
}
