using Microsoft.Win32;
using Dalneto.Core;

namespace Dalneto.Desktop.Services;

/// <summary>
/// What the Windows installer asks of the program: whether it may uninstall now (--uninstall-check),
/// removing what the program registered for this user (--uninstall-cleanup), and keeping the version in
/// the uninstall entry right after the update helper replaced the files.
/// </summary>
public static class WindowsInstallation
{
    private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";

    /// <summary>0 when uninstalling may go on (and, with cleanup, everything was removed); 2 while the program runs; 1 on a failure.</summary>
    public static int PrepareUninstall(bool cleanup)
    {
        if (!OperatingSystem.IsWindows()) return 1;
        // The running program holds this per-user mutex (Program.Main); its files cannot go while it runs.
        using (var instance = Program.InstanceMutex())
        {
            bool free;
            try { free = instance.WaitOne(0); }
            catch (AbandonedMutexException) { free = true; }
            if (!free) return 2;
            instance.ReleaseMutex();
        }
        if (!cleanup) return 0;
        int result = 0;
        void Step(Action step)
        {
            try { step(); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidOperationException
                or ProfileException or System.Security.SecurityException or PlatformNotSupportedException) { result = 1; }
        }
        Step(() => StartupRegistration.Set(false));
        Step(() => BrowserImport.Register(false, Environment.ProcessPath));
        Step(SystemProxyLease.RecoverAfterCrash);
        Step(() => UpdateStorage.DeleteTree(UpdateCoordinator.Bucket));
        return result;
    }

    /// <summary>Sets DisplayVersion of this user's uninstall entry that points at baseDirectory.</summary>
    public static void RefreshVersion(string baseDirectory, string version)
    {
        if (!OperatingSystem.IsWindows()) return;
        var folder = Path.TrimEndingDirectorySeparator(Path.GetFullPath(baseDirectory));
        try
        {
            using var entries = Registry.CurrentUser.OpenSubKey(UninstallKey);
            if (entries is null) return;
            foreach (var name in entries.GetSubKeyNames())
            {
                using var entry = entries.OpenSubKey(name, writable: true);
                if (entry?.GetValue("InstallLocation") is not string location || location.Length == 0
                    || !string.Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(location)), folder, StringComparison.OrdinalIgnoreCase)) continue;
                if (entry.GetValue("DisplayVersion") as string != version) entry.SetValue("DisplayVersion", version, RegistryValueKind.String);
            }
        }
        // A missing or locked entry only leaves the shown version behind; the program starts anyway.
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or System.Security.SecurityException or ArgumentException) { }
    }
}
