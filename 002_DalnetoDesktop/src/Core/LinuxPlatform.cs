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

    /// <summary>TUN needs CAP_NET_ADMIN: true when this process holds it in its effective set (root does).</summary>
    public static bool CanUseTun
    {
        get
        {
            if (!OperatingSystem.IsLinux()) return false;
            try
            {
                var line = File.ReadLines("/proc/self/status").FirstOrDefault(l => l.StartsWith("CapEff:", StringComparison.Ordinal));
                return line is not null && (Convert.ToUInt64(line[7..].Trim(), 16) & (1UL << 12)) != 0;
            }
            catch (IOException) { return false; }
        }
    }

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
        if (!enabled) { File.Delete(path); return; }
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
