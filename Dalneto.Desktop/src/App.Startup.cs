using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml.XamlIl.Runtime;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using Dalneto.Core;

namespace Dalneto.Desktop;

public partial class App
{
    public override void Initialize() => Populate(XamlIlRuntimeHelpers.CreateRootServiceProviderV3(null!), this);

    /// <summary>
    /// Opens the main window with the real store, engines and subscription client (its public
    /// constructor), then joins the tray icon and the browser-import listener of Program to it.
    /// </summary>
    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var window = new MainWindow();
            desktop.ShutdownMode = ShutdownMode.OnMainWindowClose;
            desktop.MainWindow = window;
            var icon = BrandIcon();
            window.Icon = icon;
            JoinTray(window, icon);
            JoinImports(window);
        }
        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// Links that arrive from a second instance are handed to the window on the UI thread; a link
    /// that came with this launch (or before the window existed) is imported once the window opens.
    /// </summary>
    private static void JoinImports(MainWindow window)
    {
        Program.ImportReceiver = link => Dispatcher.UIThread.Post(() => window.ReceiveBrowserImport(link));
        window.Opened += (_, _) =>
        {
            if (Program.PendingImport is not { } link) return;
            Program.PendingImport = null;
            Dispatcher.UIThread.Post(() => window.ReceiveBrowserImport(link), DispatcherPriority.Background);
        };
    }

    /// <summary>
    /// The tray icon and its menu: the servers (favourites first), connect or disconnect, show the
    /// window, quit. Close-to-tray is enabled only where a tray host is actually present.
    /// </summary>
    private void JoinTray(MainWindow window, WindowIcon icon)
    {
        if (!TrayHostPresent()) return;
        var servers = new NativeMenu();
        var serversItem = new NativeMenuItem(L10n.Text("Серверы")) { Menu = servers };
        var toggle = new NativeMenuItem(L10n.Text("Подключить или отключить"));
        toggle.Click += (_, _) => window.ToggleFromTray();
        var show = new NativeMenuItem(L10n.Text("Открыть окно"));
        show.Click += (_, _) => window.ShowFromTray();
        var quit = new NativeMenuItem(L10n.Text("Выход"));
        quit.Click += (_, _) => window.QuitFromTray();
        var menu = new NativeMenu { Items = { serversItem, toggle, show, new NativeMenuItemSeparator(), quit } };
        // The server list is rebuilt whenever the window's servers, selection or favourites change,
        // and when the menu is about to show (the Linux tray exporter raises neither event).
        void Fill()
        {
            servers.Items.Clear();
            foreach (var (id, name, selected) in window.TrayServers())
            {
                var item = new NativeMenuItem(name) { ToggleType = MenuItemToggleType.Radio, IsChecked = selected, IsEnabled = window.CanUseTrayServers };
                item.Click += (_, _) => window.SelectFromTray(id);
                servers.Items.Add(item);
            }
            serversItem.IsEnabled = servers.Items.Count > 0;
        }
        menu.Opening += (_, _) => Fill();
        menu.NeedsUpdate += (_, _) => Fill();
        window.TrayServersChanged += Fill;
        Fill();
        var tray = new TrayIcon { Icon = icon, ToolTipText = ProductIdentity.Current.Name, Menu = menu, IsVisible = true };
        tray.Clicked += (_, _) => window.ShowFromTray();
        TrayIcon.SetIcons(this, new TrayIcons { tray });
        window.EnableTray();
    }

    /// <summary>
    /// Windows always has a notification area. On Linux the tray icon is a StatusNotifierItem, which
    /// shows only while a StatusNotifierWatcher owns its name on the session bus.
    /// </summary>
    private static bool TrayHostPresent()
    {
        if (OperatingSystem.IsWindows()) return true;
        if (!OperatingSystem.IsLinux() || string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DBUS_SESSION_BUS_ADDRESS"))) return false;
        try
        {
            var start = new ProcessStartInfo("gdbus") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
            foreach (var argument in new[] { "call", "--session", "--dest", "org.freedesktop.DBus", "--object-path", "/org/freedesktop/DBus",
                "--method", "org.freedesktop.DBus.NameHasOwner", "org.kde.StatusNotifierWatcher" })
                start.ArgumentList.Add(argument);
            using var process = Process.Start(start);
            if (process is null) return false;
            var output = process.StandardOutput.ReadToEndAsync();
            if (!process.WaitForExit(3000)) { process.Kill(); return false; }
            return process.ExitCode == 0 && output.Result.Contains("true", StringComparison.Ordinal);
        }
        catch (Exception error) when (error is System.ComponentModel.Win32Exception or IOException or InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>The brand's logo when it has one, else the built-in mark: a rounded square in the accent colour.</summary>
    private static WindowIcon BrandIcon()
    {
        var brand = ProductIdentity.Current;
        if (brand.LogoPng is not null)
        {
            try { return new WindowIcon(new MemoryStream(Convert.FromBase64String(brand.LogoPng))); }
            catch (Exception error) when (error is FormatException or ArgumentException or InvalidOperationException) { }
        }
        const int side = 64;
        var accent = Color.Parse(brand.Accent);
        var bitmap = new WriteableBitmap(new PixelSize(side, side), new Vector(96, 96), PixelFormat.Bgra8888, AlphaFormat.Premul);
        using (var buffer = bitmap.Lock())
        {
            var pixels = new int[side * side];
            const double radius = side / 4.0;
            for (var y = 0; y < side; y++)
                for (var x = 0; x < side; x++)
                {
                    // The distance outside the inner square decides whether a corner pixel is inside the rounding.
                    var dx = Math.Max(0, Math.Abs(x + 0.5 - side / 2.0) - (side / 2.0 - radius));
                    var dy = Math.Max(0, Math.Abs(y + 0.5 - side / 2.0) - (side / 2.0 - radius));
                    if (dx * dx + dy * dy <= radius * radius)
                        pixels[y * side + x] = unchecked((int)(0xFF000000u | (uint)accent.R << 16 | (uint)accent.G << 8 | accent.B));
                }
            for (var row = 0; row < side; row++)
                System.Runtime.InteropServices.Marshal.Copy(pixels, row * side, buffer.Address + row * buffer.RowBytes, side);
        }
        return new WindowIcon(bitmap);
    }
}
