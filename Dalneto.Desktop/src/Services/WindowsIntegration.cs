/*
 * Wraps one Avalonia window's native handle. The constructor needs the window to have a platform
 * handle already, picks an icon and hooks WndProc, which turns hotkey, colour-setting and
 * notification-icon messages into the three callbacks passed in. The hotkeys and iconShown flags
 * track what is registered with Windows, so SetHotkeys, RemoveIcon and Dispose undo exactly that.
 * Notify adds the icon only when none is shown, and WndProc deletes it once its balloon is
 * clicked, times out or hides, so a later Notify adds it again. Dispose unregisters everything
 * before unhooking and destroying an icon it extracted itself.
 */
using Avalonia.Controls;
using Dalneto.Core;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.UI.Accessibility;
using Windows.Win32.UI.Input.KeyboardAndMouse;
using Windows.Win32.UI.Shell;
using Windows.Win32.UI.WindowsAndMessaging;

namespace Dalneto.Desktop.Services;

/// <summary>
/// The main window's native Windows side: the global hotkeys Ctrl+Alt+L (connect or disconnect)
/// and Ctrl+Alt+W (show the window), balloon notifications from the notification area, and the
/// system's high-contrast setting. Window messages reach it through Avalonia's WndProc hook.
/// </summary>
public sealed unsafe class WindowsIntegration : IDisposable
{
    /// <summary>
    /// Hotkey ids passed to RegisterHotKey; WM_HOTKEY brings them back in wParam, where WndProc
    /// matches them.
    /// </summary>
    private const int ToggleHotkey = 1, ShowHotkey = 2;
    /// <summary>
    /// IconMessage lies in the WM_APP range kept for a program's own messages; the shell sends it
    /// for events on the icon with id IconId.
    /// </summary>
    private const uint IconId = 1, IconMessage = PInvoke.WM_APP + 1;
    /// <summary>
    /// MOD_NOREPEAT stops a held key combination from sending WM_HOTKEY over and over.
    /// </summary>
    private const HOT_KEY_MODIFIERS Modifiers = HOT_KEY_MODIFIERS.MOD_CONTROL | HOT_KEY_MODIFIERS.MOD_ALT | HOT_KEY_MODIFIERS.MOD_NOREPEAT;

    private readonly Window window;
    private readonly HWND handle;
    private readonly Action toggleConnection, showWindow, systemColorsChanged;
    /// <summary>
    /// Kept in a field so that Dispose can remove the same delegate instance that was added.
    /// </summary>
    private readonly Win32Properties.CustomWndProcHookCallback hook;
    private readonly HICON icon;
    /// <summary>
    /// True only when the icon came from ExtractIconExW; the shared system icon from LoadIconW is
    /// never destroyed.
    /// </summary>
    private readonly bool ownsIcon;
    private bool hotkeys, iconShown, disposed;

    public WindowsIntegration(Window window, Action toggleConnection, Action showWindow, Action systemColorsChanged)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
        // Throws before any field is set when the window has no platform handle yet, so
        // construction has to wait until one exists.
        handle = new HWND(window.TryGetPlatformHandle()?.Handle ?? throw new InvalidOperationException("The window has no native handle yet."));
        this.window = window;
        this.toggleConnection = toggleConnection;
        this.showWindow = showWindow;
        this.systemColorsChanged = systemColorsChanged;
        // The balloon's icon is the program's own; a program without one gets the system's.
        HICON small;
        // Asks for one small icon at index 0 of the executable; a count other than 1 or a null
        // handle means it has none.
        fixed (char* path = Environment.ProcessPath) ownsIcon = PInvoke.ExtractIconExW(path, 0, null, &small, 1) == 1 && !small.IsNull;
        icon = ownsIcon ? small : PInvoke.LoadIconW(default, (char*)PInvoke.IDI_APPLICATION);
        hook = WndProc;
        Win32Properties.AddWndProcHookCallback(window, hook);
    }

    public static bool IsHighContrast()
    {
        if (!OperatingSystem.IsWindows()) return false;
        // cbSize has to be set before the call, and the same size goes in as uiParam.
        var contrast = new HIGHCONTRASTW { cbSize = (uint)sizeof(HIGHCONTRASTW) };
        // A failed query counts as normal contrast.
        return PInvoke.SystemParametersInfoW(SYSTEM_PARAMETERS_INFO_ACTION.SPI_GETHIGHCONTRAST, contrast.cbSize, &contrast, SYSTEM_PARAMETERS_INFO_UPDATE_FLAGS.SPIF_NONE)
            && contrast.dwFlags.HasFlag(HIGHCONTRASTW_FLAGS.HCF_HIGHCONTRASTON);
    }

    /// <summary>Registers both hotkeys or neither; false when another program holds one.</summary>
    public bool SetHotkeys(bool enabled)
    {
        // Turning the hotkeys off can be repeated safely and reports true even when nothing was
        // registered.
        if (!enabled)
        {
            if (hotkeys)
            {
                PInvoke.UnregisterHotKey(handle, ToggleHotkey);
                PInvoke.UnregisterHotKey(handle, ShowHotkey);
                hotkeys = false;
            }
            return true;
        }
        if (hotkeys) return true;
        if (!PInvoke.RegisterHotKey(handle, ToggleHotkey, Modifiers, 'L')) return false;
        // If Ctrl+Alt+L registers but Ctrl+Alt+W is taken, L is unregistered again, so neither
        // stays registered and false is returned.
        if (!PInvoke.RegisterHotKey(handle, ShowHotkey, Modifiers, 'W'))
        {
            PInvoke.UnregisterHotKey(handle, ToggleHotkey);
            return false;
        }
        // The assignment sets the flag and returns true.
        return hotkeys = true;
    }

    /// <summary>Shows a balloon from an icon of its own that goes away with the balloon; clicking
    /// either brings the window forward.</summary>
    public bool Notify(string title, string text)
    {
        // After Dispose the hook is gone, so an icon added now could never be removed by a click
        // or timeout.
        if (disposed) return false;
        // Under version 4, NIF_SHOWTIP is needed for szTip to appear as the icon's tooltip.
        var data = Data(NOTIFY_ICON_DATA_FLAGS.NIF_MESSAGE | NOTIFY_ICON_DATA_FLAGS.NIF_ICON | NOTIFY_ICON_DATA_FLAGS.NIF_TIP | NOTIFY_ICON_DATA_FLAGS.NIF_SHOWTIP);
        Copy(ProductIdentity.Current.Name, data.szTip);
        if (!iconShown)
        {
            // The add and version step runs only while no icon is shown; later calls only modify
            // the existing icon with a new balloon.
            if (!PInvoke.Shell_NotifyIconW(NOTIFY_ICON_MESSAGE.NIM_ADD, &data)) return false;
            iconShown = true;
            // Version 4 puts the balloon events in the low word of lParam.
            data.Anonymous.uVersion = PInvoke.NOTIFYICON_VERSION_4;
            PInvoke.Shell_NotifyIconW(NOTIFY_ICON_MESSAGE.NIM_SETVERSION, &data);
        }
        // Balloon fields go out only with NIM_MODIFY, after the icon exists and its version is
        // set.
        data.uFlags |= NOTIFY_ICON_DATA_FLAGS.NIF_INFO;
        Copy(title, data.szInfoTitle);
        Copy(text, data.szInfo);
        // NIIF_RESPECT_QUIET_TIME lets the shell hold back the balloon during the user's quiet
        // time.
        data.dwInfoFlags = NOTIFY_ICON_INFOTIP_FLAGS.NIIF_INFO | NOTIFY_ICON_INFOTIP_FLAGS.NIIF_RESPECT_QUIET_TIME;
        // If this fails, the icon stays without a balloon until it is clicked or Dispose removes
        // it.
        return PInvoke.Shell_NotifyIconW(NOTIFY_ICON_MESSAGE.NIM_MODIFY, &data);
    }

    public void Dispose()
    {
        if (disposed) return;
        // Set first, so a repeated Dispose and any later Notify return early.
        disposed = true;
        // Hotkeys and the icon are removed while the hook is still attached; the icon handle is
        // destroyed last because the notification data still points at it.
        SetHotkeys(false);
        RemoveIcon();
        Win32Properties.RemoveWndProcHookCallback(window, hook);
        if (ownsIcon) PInvoke.DestroyIcon(icon);
    }

    private nint WndProc(nint hwnd, uint message, nint wParam, nint lParam, ref bool handled)
    {
        switch (message)
        {
            // Hotkey messages are marked handled so Avalonia does not process them further.
            case PInvoke.WM_HOTKEY when wParam == ToggleHotkey:
                handled = true;
                toggleConnection();
                break;
            case PInvoke.WM_HOTKEY when wParam == ShowHotkey:
                handled = true;
                showWindow();
                break;
            // A high-contrast switch arrives as WM_SETTINGCHANGE with SPI_SETHIGHCONTRAST in
            // wParam; these colour messages are not marked handled, so Avalonia still sees them.
            case PInvoke.WM_SETTINGCHANGE when wParam == (nint)SYSTEM_PARAMETERS_INFO_ACTION.SPI_SETHIGHCONTRAST:
            case PInvoke.WM_SYSCOLORCHANGE:
            case PInvoke.WM_THEMECHANGED:
                systemColorsChanged();
                break;
            case IconMessage:
                handled = true;
                // Under NOTIFYICON_VERSION_4 the event is in the low word, e.g. 0x12340202 masks
                // to 0x0202, which is WM_LBUTTONUP.
                switch ((uint)(lParam & 0xFFFF))
                {
                    // Clicking either the balloon or the icon removes the icon and brings the
                    // window forward.
                    case PInvoke.NIN_BALLOONUSERCLICK:
                    case PInvoke.WM_LBUTTONUP:
                        RemoveIcon();
                        showWindow();
                        break;
                    // A balloon that times out or is hidden takes its icon with it.
                    case PInvoke.NIN_BALLOONTIMEOUT:
                    case PInvoke.NIN_BALLOONHIDE:
                        RemoveIcon();
                        break;
                }
                break;
        }
        return 0;
    }

    private void RemoveIcon()
    {
        // Guards against a second NIM_DELETE, e.g. when the balloon hides after a click has
        // already removed the icon.
        if (!iconShown) return;
        // Delete needs only the window handle and the icon id to find the icon.
        var data = Data(0);
        PInvoke.Shell_NotifyIconW(NOTIFY_ICON_MESSAGE.NIM_DELETE, &data);
        iconShown = false;
    }

    /// <summary>
    /// Every call names the same icon by window handle plus IconId, so add, modify and delete all
    /// act on one entry.
    /// </summary>
    private NOTIFYICONDATAW Data(NOTIFY_ICON_DATA_FLAGS flags) => new()
    {
        cbSize = (uint)sizeof(NOTIFYICONDATAW),
        hWnd = handle,
        uID = IconId,
        uFlags = flags,
        uCallbackMessage = IconMessage,
        hIcon = icon,
    };

    private static void Copy(string text, Span<char> field)
    {
        // Leaves room for the terminating null: a 130-char text in a 128-char field copies 127
        // chars and writes '\0' at index 127.
        var length = Math.Min(text.Length, field.Length - 1);
        text.AsSpan(0, length).CopyTo(field);
        field[length] = '\0';
    }
}
