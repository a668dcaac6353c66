using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using Dalneto.Core;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.Networking.WinInet;

namespace Dalneto.Desktop.Services;

/// <summary>
/// Points the current user's Windows proxy at the local HTTP inbound while a proxy-mode session
/// runs. The settings found before are kept in a lease file and put back on Dispose; a watchdog
/// process (--proxy-watch) puts them back if the program dies holding the lease, and the next start
/// does if both died. Settings someone else changed meanwhile are left as they are.
/// </summary>
public sealed class SystemProxyLease : IDisposable
{
    /// <summary>WinINet's INTERNET_PER_CONN_FLAGS: direct connections, a named proxy.</summary>
    internal const int Direct = 1, Proxy = 2;

    internal sealed record Lease(ProxySettings Previous, ProxySettings Applied, int ProcessId);

    private readonly IProxySettings settings;
    private readonly string file;
    private readonly Lease lease;
    private readonly Process? watchdog;
    private int disposed;

    private SystemProxyLease(IProxySettings settings, string file, Lease lease, Process? watchdog)
    {
        this.settings = settings;
        this.file = file;
        this.lease = lease;
        this.watchdog = watchdog;
    }

    private static string LeaseFile => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData,
        Environment.SpecialFolderOption.DoNotVerify), ProductIdentity.StorageName, "proxy-lease.json");

    public static IDisposable Acquire(int port, bool bypassLan)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
        return Acquire(port, bypassLan, new WinInetProxySettings(), LeaseFile, StartWatchdog);
    }

    internal static SystemProxyLease Acquire(int port, bool bypassLan, IProxySettings settings, string file, Func<Process?>? watch)
    {
        // A lease a crash left behind is settled first, so the settings it saved are not lost under
        // the new one.
        Settle(settings, file, _ => true);
        var lease = new Lease(settings.Read(), new ProxySettings(Direct | Proxy, "127.0.0.1:" + port.ToString(CultureInfo.InvariantCulture),
            Bypass(bypassLan), null), Environment.ProcessId);
        // Written before the settings change, so no crash leaves them changed without a record.
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, JsonSerializer.Serialize(lease));
        try { settings.Write(lease.Applied); }
        catch
        {
            File.Delete(file);
            throw;
        }
        return new SystemProxyLease(settings, file, lease, watch?.Invoke());
    }

    /// <summary>The --proxy-watch helper: waits for the program whose process id the argument
    /// gives, then settles a lease that program still holds.</summary>
    public static void Watch(string argument)
    {
        if (!OperatingSystem.IsWindows() || !int.TryParse(argument, NumberStyles.None, CultureInfo.InvariantCulture, out var processId)) return;
        try
        {
            using var owner = Process.GetProcessById(processId);
            owner.WaitForExit();
        }
        catch (ArgumentException) { }
        Settle(new WinInetProxySettings(), LeaseFile, lease => lease.ProcessId == processId);
    }

    /// <summary>At start, under the single-instance lock: any lease left is from a run that died.</summary>
    public static void RecoverAfterCrash()
    {
        if (OperatingSystem.IsWindows()) Settle(new WinInetProxySettings(), LeaseFile, _ => true);
    }

    public bool MatchesCurrentSettings() => settings.Read() == lease.Applied;

    public void Dispose()
    {
        if (Interlocked.Exchange(ref disposed, 1) != 0) return;
        // If putting the settings back fails, the file and the watchdog stay to try again when the
        // program ends.
        Settle(settings, file, held => held == lease);
        if (watchdog is null) return;
        try { watchdog.Kill(); }
        catch (Exception error) when (error is InvalidOperationException or Win32Exception) { }
        watchdog.Dispose();
    }

    /// <summary>Settles the lease in the file when <paramref name="which"/> accepts it: the earlier
    /// settings go back only while the applied ones are still in place, and the file goes.</summary>
    private static void Settle(IProxySettings settings, string file, Func<Lease, bool> which)
    {
        Lease? held;
        try { held = JsonSerializer.Deserialize<Lease>(File.ReadAllText(file)); }
        catch (Exception error) when (error is FileNotFoundException or DirectoryNotFoundException) { return; }
        catch (JsonException) { held = null; }
        if (held?.Previous is null || held.Applied is null)
        {
            // An unreadable lease names nothing that could be restored.
            File.Delete(file);
            return;
        }
        if (!which(held)) return;
        if (settings.Read() == held.Applied) settings.Write(held.Previous);
        File.Delete(file);
    }

    internal static string Bypass(bool bypassLan) => bypassLan
        ? string.Join(';', new[] { "localhost", "127.*", "10.*" }.Concat(Enumerable.Range(16, 16).Select(n => $"172.{n}.*"))
            .Concat(["192.168.*", "169.254.*", "<local>"]))
        : "localhost;127.*";

    private static Process? StartWatchdog()
    {
        var start = new ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = false, CreateNoWindow = true };
        start.ArgumentList.Add("--proxy-watch");
        start.ArgumentList.Add(Environment.ProcessId.ToString(CultureInfo.InvariantCulture));
        // Without a watchdog the lease still holds; the next start settles it after a crash.
        try { return Process.Start(start); }
        catch (Win32Exception) { return null; }
    }

    /// <summary>The LAN connection's WinINet per-connection options, which browsers and most
    /// programs follow.</summary>
    private sealed unsafe class WinInetProxySettings : IProxySettings
    {
        private static readonly INTERNET_PER_CONN[] Options =
        [
            INTERNET_PER_CONN.INTERNET_PER_CONN_FLAGS, INTERNET_PER_CONN.INTERNET_PER_CONN_PROXY_SERVER,
            INTERNET_PER_CONN.INTERNET_PER_CONN_PROXY_BYPASS, INTERNET_PER_CONN.INTERNET_PER_CONN_AUTOCONFIG_URL,
        ];

        public ProxySettings Read()
        {
            var options = stackalloc INTERNET_PER_CONN_OPTIONW[Options.Length];
            for (var i = 0; i < Options.Length; i++) options[i] = new INTERNET_PER_CONN_OPTIONW { dwOption = Options[i] };
            var list = new INTERNET_PER_CONN_OPTION_LISTW { dwSize = (uint)sizeof(INTERNET_PER_CONN_OPTION_LISTW), dwOptionCount = (uint)Options.Length, pOptions = options };
            var size = list.dwSize;
            if (!PInvoke.InternetQueryOptionW(null, PInvoke.INTERNET_OPTION_PER_CONNECTION_OPTION, &list, &size)) throw new Win32Exception();
            try
            {
                return new ProxySettings((int)options[0].Value.dwValue, options[1].Value.pszValue.ToString(),
                    options[2].Value.pszValue.ToString(), options[3].Value.pszValue.ToString());
            }
            finally
            {
                // WinINet hands the strings out from GlobalAlloc.
                for (var i = 1; i < Options.Length; i++)
                    if (options[i].Value.pszValue.Value != null) PInvoke.GlobalFree(new HGLOBAL(options[i].Value.pszValue.Value));
            }
        }

        public void Write(ProxySettings value)
        {
            fixed (char* server = value.Server, bypass = value.Bypass, url = value.AutoConfigUrl)
            {
                var options = stackalloc INTERNET_PER_CONN_OPTIONW[Options.Length];
                for (var i = 0; i < Options.Length; i++) options[i] = new INTERNET_PER_CONN_OPTIONW { dwOption = Options[i] };
                options[0].Value.dwValue = (uint)value.Flags;
                options[1].Value.pszValue = server;
                options[2].Value.pszValue = bypass;
                options[3].Value.pszValue = url;
                var list = new INTERNET_PER_CONN_OPTION_LISTW { dwSize = (uint)sizeof(INTERNET_PER_CONN_OPTION_LISTW), dwOptionCount = (uint)Options.Length, pOptions = options };
                if (!PInvoke.InternetSetOptionW(null, PInvoke.INTERNET_OPTION_PER_CONNECTION_OPTION, &list, list.dwSize)) throw new Win32Exception();
            }
            // Running programs are told to pick the change up.
            PInvoke.InternetSetOptionW(null, PInvoke.INTERNET_OPTION_SETTINGS_CHANGED, null, 0);
            PInvoke.InternetSetOptionW(null, PInvoke.INTERNET_OPTION_REFRESH, null, 0);
        }
    }
}
