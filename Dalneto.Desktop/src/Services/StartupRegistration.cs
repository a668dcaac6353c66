/*
 * Turns launch at login on or off. On Linux it hands the job to the desktop registration; on
 * Windows it writes a quoted-path --startup value under the current user's Run key and pairs it
 * with a startup task. If the task step fails, the Run value is rolled back, and it is removed
 * when the task ends up inactive.
 */
using System.IO;
using Microsoft.Win32;
using Dalneto.Core;

namespace Dalneto.Desktop.Services;
internal static class StartupRegistration
{
    const string Run = @"Software\Microsoft\Windows\CurrentVersion\Run"; static string Name => ProductIdentity.StorageName;
    /// <summary>
    /// Matches only the form "&lt;fully qualified path&gt;" --startup, with file name Welvifen.exe
    /// or Dalneto.exe, or LumaVPN.exe in legacy mode; e.g. "C:\Apps\Welvifen.exe" --startup
    /// matches.
    /// </summary>
    internal static bool IsOwnedCommand(string? command, bool legacy = false) { const string suffix = "\" --startup"; if (command is not { } value || !value.StartsWith('"') || !value.EndsWith(suffix, StringComparison.Ordinal)) return false; var path = value[1..^suffix.Length]; return Path.IsPathFullyQualified(path) && !path.Contains('"') && (Path.GetFileName(path).Equals(legacy ? "LumaVPN.exe" : "Welvifen.exe", StringComparison.OrdinalIgnoreCase) || !legacy && Path.GetFileName(path).Equals("Dalneto.exe", StringComparison.OrdinalIgnoreCase)); }
    public static void Set(bool enabled) => Set(enabled, false);
    internal static bool Ensure() => Set(true, true);
    static bool Set(bool enabled, bool preserveDisabled)
    {
        var path = Environment.ProcessPath ?? throw new InvalidOperationException();
        // On Linux the reported result is simply the requested state.
        if (OperatingSystem.IsLinux()) { LinuxPlatform.RegisterDesktop(enabled, true, path); return enabled; }
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
        if (!Path.GetFileName(path).Equals("Welvifen.exe", StringComparison.OrdinalIgnoreCase) || path.Contains('"')) throw new InvalidOperationException("Use the packaged application.");
        var command = "\"" + Path.GetFullPath(path) + "\" --startup"; var valueName = ProductIdentity.StorageName.Replace("LumaVPN", "Dalneto", StringComparison.Ordinal);
        using var key = Registry.CurrentUser.CreateSubKey(Run, true)!;
        var previous = key.GetValue(valueName) as string;
        // A value that does not hold this program's command form is never overwritten.
        if (previous is not null && previous != command && !IsOwnedCommand(previous)) throw new InvalidOperationException("Another application owns the startup entry.");
        if (enabled) key.SetValue(valueName, command, RegistryValueKind.String);
        // If the task step throws while enabling, the Run value gets back its earlier content, or
        // is deleted if it had none, and the exception still propagates.
        bool effective; try { effective = StartupTask.Set(enabled, Path.GetFullPath(path), preserveDisabled); } catch { if (enabled) { if (previous is null) key.DeleteValue(valueName, false); else key.SetValue(valueName, previous, RegistryValueKind.String); } throw; }
        // When the task reports that startup is not in effect, the Run value is removed so the two
        // stay in step.
        if (!effective && (previous is null || IsOwnedCommand(previous))) key.DeleteValue(valueName, false);
        // Removes an entry under the unreplaced storage name only when it holds a legacy
        // LumaVPN.exe command.
        if (IsOwnedCommand(key.GetValue(Name) as string, true)) key.DeleteValue(Name, false);
        return effective;
    }
}
