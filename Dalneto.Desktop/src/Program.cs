/*
 * Starts the desktop app or, for certain argument patterns, runs a one-shot helper task and exits
 * without any UI. Helper modes for proxy watching and update recovery run before branding is
 * loaded, and the remaining helper modes run after it. A normal launch takes a per-user named
 * mutex, so a second copy only hands its import link to the owner and quits. The owner listens for
 * further import links and keeps them in PendingImport until the UI sets ImportReceiver. It then
 * opens the diagnostic journal, recovers proxy state and runs the Avalonia app, stopping the
 * listener and releasing the mutex on exit.
 */
using Avalonia;
using Avalonia.Logging;
using Dalneto.Core;
using Dalneto.Desktop.Services;
using System.Diagnostics;

namespace Dalneto.Desktop;

internal static class Program
{
    /// <summary>
    /// True only when both --elevated and --connect-once were passed; it is set once in Run, before
    /// the UI starts.
    /// </summary>
    internal static bool ConnectAfterElevation { get; private set; }
    /// <summary>
    /// Holds an import link that arrived before any receiver was registered. A link from the
    /// command line has already passed BrowserImport.Parse.
    /// </summary>
    internal static string? PendingImport { get; set; }
    /// <summary>
    /// When set, the import listener calls it for each new link instead of overwriting
    /// PendingImport. It is cleared on shutdown so that no link reaches a closed UI.
    /// </summary>
    internal static Action<string>? ImportReceiver { get; set; }
    private static string DiagnosticsDirectory => Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify),
        ProductIdentity.StorageName, "diagnostics");

    /// <summary>
    /// Flags are checked in a fixed priority order, so an argument list holding both --startup and
    /// --import counts as Startup. Anything else, including no arguments, is Normal.
    /// </summary>
    internal static DiagnosticLaunch LaunchKind(string[] args) => args.Contains("--startup") ? DiagnosticLaunch.Startup :
        args.Contains("--updated") ? DiagnosticLaunch.Updated : args.Contains("--import") ? DiagnosticLaunch.Import :
        args.Contains("--elevated") ? DiagnosticLaunch.Elevated : DiagnosticLaunch.Normal;

    [STAThread]
    public static void Main(string[] args)
    {
        // Only plain launches and the listed flags are journaled, so helper modes such as
        // --apply-update or --proxy-watch skip it. The Success entry is written before Run; if Run
        // throws, a second entry with the exception is added and the exception is rethrown
        // unchanged.
        var recordLaunch = args.Length == 0 || args.Contains("--startup") || args.Contains("--updated") ||
            args.Contains("--import") || args.Contains("--elevated");
        if (recordLaunch)
            DiagnosticJournal.RecordLaunch(DiagnosticsDirectory, LaunchKind(args), DiagnosticCode.Success);
        try
        {
            Run(args);
        }
        catch (Exception error)
        {
            if (recordLaunch)
                DiagnosticJournal.RecordLaunch(DiagnosticsDirectory, LaunchKind(args), DiagnosticCode.UnhandledFailure, error);
            throw;
        }
    }

    private static void Run(string[] args)
    {
        // Helper modes match on the exact argument count as well as the flag, so --proxy-watch
        // with no value falls through to the later checks.
        if (args.Length == 2 && args[0] == "--linux-proxy-watch")
        {
            LinuxProxyLease.Watch(args[1]);
            return;
        }
        if (args.Length == 2 && args[0] == "--proxy-watch")
        {
            SystemProxyLease.Watch(args[1]);
            return;
        }
        if (args.Length == 2 && args[0] == "--recover-update")
        {
            try { UpdateCoordinator.RecoverFromHelperAsync(args[1]).GetAwaiter().GetResult(); }
            catch
            {
                Environment.ExitCode = 1;
                // The error dialog is shown only when recovery.json exists in the parent of the
                // base directory. Otherwise the failure shows only as exit code 1.
                if (File.Exists(Path.Combine(AppContext.BaseDirectory, "..", "recovery.json")))
                    Branding.ShowHelperResult(L10n.Text("Не удалось восстановить приложение. Повторно установите Welvifen с сайта издателя."), true);
            }
            return;
        }
        // Every Windows launch except the update applier first checks for an unfinished recovery.
        // A true result means that call has handled this launch, so startup stops here.
        if (OperatingSystem.IsWindows() && !(args.Length == 2 && args[0] == "--apply-update"))
        {
            try
            {
                if (UpdateCoordinator.ResumePendingRecovery(AppContext.BaseDirectory))
                    return;
            }
            catch (Exception error)
            {
                DiagnosticJournal.RecordLaunch(DiagnosticsDirectory, LaunchKind(args), DiagnosticCode.UnhandledFailure, error);
                Environment.ExitCode = 1;
                Branding.ShowHelperResult(L10n.Text("Не удалось восстановить приложение. Повторно установите Welvifen с сайта издателя."), true);
                return;
            }
        }
        try
        {
            // Branding loads before the remaining helper modes, which can show localized dialogs.
            // A load failure is journaled and ends the process after the invalid-brand message.
            Branding.Load();
        }
        catch (Exception error)
        {
            DiagnosticJournal.RecordLaunch(DiagnosticsDirectory, LaunchKind(args), DiagnosticCode.UnhandledFailure, error);
            Branding.ShowInvalidBrand();
            return;
        }
        if (args.Length == 1 && args[0] == "--remove-startup")
        {
            try { StartupRegistration.Set(false); }
            catch { Environment.ExitCode = 1; }
            return;
        }
        if (args.Length == 1 && (args[0] == "--uninstall-check" || args[0] == "--uninstall-cleanup"))
        {
            // The helper's return value becomes the process exit code: --uninstall-cleanup passes
            // true and --uninstall-check passes false.
            Environment.ExitCode = WindowsInstallation.PrepareUninstall(args[0] == "--uninstall-cleanup");
            return;
        }
        if (args.Length == 2 && args[0] == "--apply-update")
        {
            try { UpdateCoordinator.ApplyFromHelperAsync(args[1]).GetAwaiter().GetResult(); } catch { Environment.ExitCode = 1; }
            return;
        }
        if (args.Length == 1 && args[0] == "--disable-guard")
        {
            try
            {
                new WindowsGuard(null!, null!).Disable();
                Branding.ShowHelperResult(L10n.Text("Kill Switch выключен."), false);
            }
            catch
            {
                Environment.ExitCode = 1;
                Branding.ShowHelperResult(L10n.Text("Не удалось отключить защиту. Нужны права администратора."), true);
            }
            return;
        }
        ConnectAfterElevation = args.Contains("--elevated") && args.Contains("--connect-once");
        string? pendingImport = null;
        // A link that fails to parse ends the launch silently, before the mutex is touched, so it
        // never starts the app or reaches a running copy.
        if (args.Length == 2 && args[0] == "--import")
        {
            try { BrowserImport.Parse(args[1]); pendingImport = args[1]; }
            catch { return; }
        }
        using var appMutex = InstanceMutex();
        bool owns;
        // An elevated relaunch waits up to 15 seconds for the current owner to release the mutex,
        // while other launches test it once without waiting. An abandoned mutex, left by a process
        // that exited while holding it, is taken over as owned.
        try { owns = appMutex.WaitOne(TimeSpan.FromSeconds(args.Contains("--elevated") ? 15 : 0)); }
        catch (AbandonedMutexException) { owns = true; }
        if (!owns)
        {
            DiagnosticJournal.RecordLaunch(DiagnosticsDirectory, LaunchKind(args), DiagnosticCode.SingletonAlreadyRunning);
            // A second instance forwards its validated link to the running one. Send errors are
            // ignored because this process exits either way.
            if (pendingImport is not null)
            {
                try { BrowserImport.SendAsync(pendingImport, CancellationToken.None).GetAwaiter().GetResult(); }
                catch { }
            }
            return;
        }
        PendingImport = pendingImport;
        using var importStop = new CancellationTokenSource();
        var importListener = BrowserImport.ListenAsync(link =>
        {
            // The receiver is read once into a local, so a reset to null between the check and the
            // call cannot cause a null invocation.
            var receiver = ImportReceiver;
            if (receiver is null) PendingImport = link;
            else receiver(link);
        }, importStop.Token);
        DiagnosticJournal.Initialize(DiagnosticsDirectory, LaunchKind(args));
        DiagnosticJournal.Current.Record(DiagnosticCode.CleanStartup, component: DiagnosticComponent.Lifecycle);
        if (LaunchKind(args) == DiagnosticLaunch.Updated)
            DiagnosticJournal.Current.Record(DiagnosticCode.UpdateSucceeded, component: DiagnosticComponent.Update);
        // Pruning failures of the listed kinds are ignored so startup continues, while other
        // exceptions propagate to Main.
        try { UpdateCoordinator.PruneAtStartup(); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or ProfileException) { }
        WindowsInstallation.RefreshVersion(AppContext.BaseDirectory, UpdateCoordinator.CurrentVersion);
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            DiagnosticJournal.Current.Record(DiagnosticCode.UnhandledException, e.ExceptionObject as Exception, component: DiagnosticComponent.Application);
        try
        {
            try
            {
                // A failed proxy recovery is journaled but does not stop the UI from starting.
                if (OperatingSystem.IsWindows()) SystemProxyLease.RecoverAfterCrash();
                else LinuxProxyLease.Recover();
            }
            catch (Exception error)
            {
                DiagnosticJournal.Current.Record(DiagnosticCode.RecoveryFailed, error, component: DiagnosticComponent.Application);
            }
            BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
        }
        finally
        {
            // Shutdown runs in this order: stop the listener, detach the receiver, wait for the
            // listener task while swallowing its errors, journal the shutdown, then release the
            // mutex. ReleaseMutex must run on the thread that acquired the mutex.
            importStop.Cancel();
            ImportReceiver = null;
            try { importListener.GetAwaiter().GetResult(); } catch { }
            DiagnosticJournal.Current.Record(DiagnosticCode.Shutdown, component: DiagnosticComponent.Application);
            appMutex.ReleaseMutex();
        }
    }

    /// <summary>
    /// One instance per user. On Windows the Local\ prefix scopes the mutex to the current session
    /// and the user name makes it per user. On Linux .NET would scope a plain name to the Unix
    /// session (a terminal, setsid, autostart), so the name is made per user across sessions.
    /// </summary>
    internal static Mutex InstanceMutex() => OperatingSystem.IsWindows()
        ? new Mutex(false, "Local\\" + ProductIdentity.StorageName + "-" + Environment.UserName)
        : new Mutex(false, ProductIdentity.StorageName + "-" + Environment.UserName, new NamedWaitHandleOptions { CurrentUserOnly = true, CurrentSessionOnly = false });

    /// <summary>
    /// StartWithClassicDesktopLifetime in Run blocks on this STA main thread until the app shuts
    /// down, and only then does the finally block run.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>()
        .UsePlatformDetect()
        .WithInterFont()
        .LogToTrace(LogEventLevel.Warning);
}
