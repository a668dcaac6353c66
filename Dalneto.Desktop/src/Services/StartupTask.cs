/*
 * Creates, updates or removes a per-user Windows Task Scheduler logon task that starts
 * Welvifen.exe with --startup. Set reaches the scheduler through late-bound COM and reads any task
 * that already has the same name. It refuses to touch a task that Owned rejects for the current
 * user's SID. It then either deletes the task or registers XML built by Xml, and checks the stored
 * result with Owned again.
 */
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Xml.Linq;
using Dalneto.Core;

namespace Dalneto.Desktop.Services;

internal static partial class StartupTask
{
    /// <summary>
    /// The app id and the current user's SID together give each user on the machine a separate task
    /// name.
    /// </summary>
    internal static string Name
    {
        get
        {
            if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
            using var identity = WindowsIdentity.GetCurrent();
            return "Welvifen-Startup-" + ProductIdentity.Current.AppId + "-" + identity.User!.Value;
        }
    }

    /// <summary>
    /// Every element built by E and every lookup in Set must use this namespace, or Element queries
    /// return null.
    /// </summary>
    private static readonly XNamespace Ns = "http://schemas.microsoft.com/windows/2004/02/mit/task";

    internal static XElement E(string name, params object[] content) => new(Ns + name, content);

    internal static string Xml(string executable, string sid, bool enabled = true)
    {
        // The path is written into the task XML and run at logon, so it must be fully qualified,
        // name Welvifen.exe, and contain no quotes or control characters.
        if (!Path.IsPathFullyQualified(executable) || !Path.GetFileName(executable).Equals("Welvifen.exe", StringComparison.OrdinalIgnoreCase) || executable.Any(char.IsControl) || executable.Contains('"')) throw new InvalidOperationException();
        // The trigger and principal both use the SID, and the task starts 3 seconds after logon
        // with no time limit. The enabled argument only sets the Settings flag, so a disabled task
        // keeps its trigger.
        return E("Task", new XAttribute("version", "1.2"),
            E("RegistrationInfo", E("Description", "Welvifen per-user startup"), E("Source", ProductIdentity.Current.AppId)),
            E("Triggers", E("LogonTrigger", E("Enabled", true), E("UserId", sid), E("Delay", "PT3S"))),
            E("Principals", E("Principal", new XAttribute("id", "User"), E("UserId", sid), E("LogonType", "InteractiveToken"), E("RunLevel", "LeastPrivilege"))),
            E("Settings", E("MultipleInstancesPolicy", "IgnoreNew"), E("DisallowStartIfOnBatteries", false), E("StopIfGoingOnBatteries", false), E("AllowHardTerminate", false), E("StartWhenAvailable", false), E("RunOnlyIfNetworkAvailable", false), E("Enabled", enabled), E("ExecutionTimeLimit", "PT0S")),
            E("Actions", new XAttribute("Context", "User"), E("Exec", E("Command", executable), E("Arguments", "--startup"), E("WorkingDirectory", Path.GetDirectoryName(executable)!))))
            .ToString();
    }

    /// <summary>
    /// An exact match returns true. Otherwise the SID is translated to an account name and compared
    /// case-insensitively, and an unmappable or malformed SID gives false.
    /// </summary>
    private static bool SameUser(string value, string sid)
    {
        if (value == sid) return true;
        if (value is null || !OperatingSystem.IsWindows()) return false;
        try { return string.Equals(value, new SecurityIdentifier(sid).Translate(typeof(NTAccount)).Value, StringComparison.OrdinalIgnoreCase); }
        catch (IdentityNotMappedException) { return false; }
        catch (ArgumentException) { return false; }
    }

    /// <summary>
    /// Returns whether the task ends up enabled, which is false when removing or when
    /// preserveDisabled keeps an existing disabled task off.
    /// </summary>
    internal static bool Set(bool enabled, string executable, bool preserveDisabled = false, string? testName = null)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
        using var identity = WindowsIdentity.GetCurrent();
        var sid = identity.User!.Value;
        var taskName = testName ?? Name;
        object service = null!;
        object root = null!;
        object? existing = null;
        object registered = null!;
        try
        {
            service = Activator.CreateInstance(Type.GetTypeFromProgID("Schedule.Service")!)!;
            dynamic scheduler = service;
            scheduler.Connect();
            root = scheduler.GetFolder("\\");
            dynamic folder = root;
            // The not-found HRESULT leaves existing null, and any other error propagates.
            try { existing = folder.GetTask(taskName); }
            catch (Exception exception) when (exception.HResult == unchecked((int)0x80070002)) { }

            string? current = existing is null ? null : (string)((dynamic)existing).Xml;
            if (current is not null && !Owned(current, sid)) throw new InvalidOperationException("Another application owns this startup task.");

            if (!enabled)
            {
                // The task is deleted only if its command matches this executable, so disabling
                // from another install path leaves it in place.
                if (current is not null && XElement.Parse(current).Element(Ns + "Actions")?.Element(Ns + "Exec")?.Element(Ns + "Command")?.Value.Equals(executable, StringComparison.OrdinalIgnoreCase) == true)
                    folder.DeleteTask(taskName, 0);
                return false;
            }

            bool disabled = preserveDisabled && existing is not null && !(bool)((dynamic)existing).Enabled;
            registered = folder.RegisterTask(taskName, Xml(executable, sid, !disabled), 6, sid, null, 3, null);
            // If the check fails, the previous XML is restored or the new task is removed before
            // throwing.
            if (!Owned((string)((dynamic)registered).Xml, sid))
            {
                if (current is null) folder.DeleteTask(taskName, 0);
                else Marshal.FinalReleaseComObject((object)folder.RegisterTask(taskName, current, 6, sid, null, 3, null));
                throw new InvalidOperationException("Startup task verification failed.");
            }
            return enabled && !disabled;
        }
        finally
        {
            // Objects not yet created are still null and are skipped.
            foreach (var item in new[] { registered, existing, root, service })
                if (item is not null && Marshal.IsComObject(item)) Marshal.FinalReleaseComObject(item);
        }
    }
}
