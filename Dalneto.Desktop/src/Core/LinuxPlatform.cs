using System.Diagnostics;

namespace Dalneto.Core;

/// <summary>The Linux desktop's side of things: helper processes, engine file names, TUN access and xdg entries.</summary>
public static class LinuxPlatform
{
    /// <summary>Runs a helper program without a shell and waits up to ten seconds for it; a non-zero exit throws.</summary>
    public static void Run(string file, IReadOnlyList<string> arguments)
    {
        var start = new ProcessStartInfo(file) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        using var process = Process.Start(start) ?? throw new IOException(file);
        process.StandardOutput.ReadToEndAsync();
        process.StandardError.ReadToEndAsync();
        if (!process.WaitForExit(10000)) { try { process.Kill(true); } catch (InvalidOperationException) { } throw new TimeoutException(file); }
        if (process.ExitCode != 0) throw new IOException(file + " exited with " + process.ExitCode);
    }

    /// <summary>The file name of a bundled engine on this system.</summary>
    public static string Executable(string name) => OperatingSystem.IsWindows() ? name + ".exe" : name;

    /// <summary>
    /// TUN needs /dev/net/tun and CAP_NET_ADMIN: held by this process (root), or granted to the
    /// bundled sing-box file (setcap cap_net_admin+ep, see LINUX.md), which then opens the device.
    /// </summary>
    public static bool CanUseTun
    {
        get
        {
            if (!OperatingSystem.IsLinux() || !File.Exists("/dev/net/tun")) return false;
            try
            {
                var line = File.ReadLines("/proc/self/status").FirstOrDefault(l => l.StartsWith("CapEff:", StringComparison.Ordinal));
                if (line is not null && (Convert.ToUInt64(line[7..].Trim(), 16) & NetAdmin) != 0) return true;
            }
            catch (IOException) { }
            return FileGrantsNetAdmin(Path.Combine(AppContext.BaseDirectory, "engines", "sing-box", Executable("sing-box")));
        }
    }

    private const ulong NetAdmin = 1UL << 12;

    /// <summary>Reads the file's capability attribute (vfs_cap_data: magic, then the low 32 bits of the permitted set).</summary>
    internal static bool FileGrantsNetAdmin(string path)
    {
        var data = new byte[24];
        var length = getxattr(path, "security.capability", data, data.Length);
        return length >= 8 && (BitConverter.ToUInt32(data, 4) & NetAdmin) != 0;
    }

    [System.Runtime.InteropServices.DllImport("libc", SetLastError = true)]
    private static extern nint getxattr(string path, string name, byte[] value, nint size);

    /// <summary>
    /// Writes or removes the xdg desktop entry: with startup, the autostart entry that launches the
    /// program with --startup; else the application entry that handles welvifen:// links.
    /// </summary>
    public static void RegisterDesktop(bool enabled, bool startup, string executable)
    {
        var config = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME") is { Length: > 0 } c ? c : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config");
        var data = Environment.GetEnvironmentVariable("XDG_DATA_HOME") is { Length: > 0 } d ? d : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share");
        var path = startup
            ? Path.Combine(config, "autostart", ProductIdentity.StorageName.ToLowerInvariant() + ".desktop")
            : Path.Combine(data, "applications", ProductIdentity.StorageName.ToLowerInvariant() + "-import.desktop");
        // Removing an entry that is not there (nor its folder) is success.
        if (!enabled) { if (File.Exists(path)) File.Delete(path); return; }
        if (executable.Contains('"') || executable.Contains('\n')) throw new ArgumentException("Unsupported executable path.", nameof(executable));
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var name = ProductIdentity.Current.Name;
        var entry = startup
            ? $"[Desktop Entry]\nType=Application\nName={name}\nExec=\"{executable}\" --startup\nX-GNOME-Autostart-enabled=true\nNoDisplay=true\n"
            : $"[Desktop Entry]\nType=Application\nName={name}\nExec=\"{executable}\" --import %u\nMimeType=x-scheme-handler/{ProductIdentity.Protocol};\nNoDisplay=true\n";
        File.WriteAllText(path, entry);
        if (!startup)
        {
            try { Run("xdg-mime", ["default", Path.GetFileName(path), "x-scheme-handler/" + ProductIdentity.Protocol]); }
            catch (Exception error) when (error is IOException or System.ComponentModel.Win32Exception or TimeoutException) { }
        }
    }
}
