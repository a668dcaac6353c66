using System.Diagnostics;
using System.Text.Json;
using Dalneto.Core;

namespace Dalneto.Desktop.Services;

/// <summary>
/// The GNOME system proxy, held while a proxy-mode connection runs. Acquire records the current
/// settings in a lease file, points the HTTP and HTTPS proxies at the local HTTP inbound through
/// gsettings and starts the watchdog (this program again, with --linux-proxy-watch and the lease
/// file), which puts the recorded settings back if the owner dies while holding them. Dispose puts
/// them back and removes the lease; Recover does the same at start for a lease a crash left behind.
/// A setting that was changed by someone else in the meantime is left as it is.
/// </summary>
public class LinuxProxyLease : IDisposable
{
    private const string Schema = "org.gnome.system.proxy";
    private static readonly string[] Keys =
    [
        Schema + " mode", Schema + " ignore-hosts", Schema + " use-same-proxy",
        Schema + ".http host", Schema + ".http port", Schema + ".https host", Schema + ".https port",
        Schema + ".socks host", Schema + ".socks port"
    ];

    /// <summary>The lease on disk: its owner, and the settings before (Previous) and as applied (Applied), by "schema key".</summary>
    internal sealed record Lease(int ProcessId, long StartedTicks, Dictionary<string, string> Previous, Dictionary<string, string> Applied);

    internal static string LeasePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData,
        Environment.SpecialFolderOption.DoNotVerify), ProductIdentity.StorageName, "linux-proxy-lease.json");

    private readonly Lease lease;
    private readonly Process? watchdog;
    private int released;

    private LinuxProxyLease(Lease lease, Process? watchdog) => (this.lease, this.watchdog) = (lease, watchdog);

    public static IDisposable Acquire(int port, bool bypassLan) => Acquire(port, bypassLan, Environment.ProcessId);

    internal static LinuxProxyLease Acquire(int port, bool bypassLan, int owner)
    {
        try
        {
            // A lease that a crash left behind is settled first, so the settings it recorded (the
            // user's own) are the ones this lease records as well.
            Recover();
            var lease = new Lease(owner, StartedTicks(owner) ?? throw new ArgumentException(null, nameof(owner)), Read(), []);
            // The lease is on disk before anything changes, so a crash half-way can still be undone.
            Save(lease);
            try
            {
                var hosts = bypassLan
                    ? "['localhost', '127.0.0.0/8', '::1', '10.0.0.0/8', '172.16.0.0/12', '192.168.0.0/16', '169.254.0.0/16', 'fc00::/7', 'fe80::/10', '*.local']"
                    : "['localhost', '127.0.0.0/8', '::1']";
                string[] desired =
                [
                    "'manual'", hosts, "false", "'127.0.0.1'", port.ToString(), "'127.0.0.1'", port.ToString(), "''", "0"
                ];
                for (var i = 0; i < Keys.Length; i++) Set(Keys[i], desired[i]);
                // The applied values are recorded as gsettings prints them, for exact comparison.
                var current = Read();
                lease = lease with { Applied = Keys.ToDictionary(k => k, k => current.GetValueOrDefault(k) ?? "") };
                Save(lease);
                return new LinuxProxyLease(lease, StartWatchdog());
            }
            catch
            {
                Settle(lease);
                throw;
            }
        }
        catch (Exception error) when (error is IOException or TimeoutException or System.ComponentModel.Win32Exception or UnauthorizedAccessException)
        {
            throw new ProfileException(L10n.Text("Не удалось включить системный прокси через gsettings (GNOME)."));
        }
    }

    /// <summary>True while the system proxy is still the one this lease applied.</summary>
    public bool MatchesCurrentSettings()
    {
        var current = Read();
        return lease.Applied.All(p => current.GetValueOrDefault(p.Key) == p.Value);
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref released, 1) != 0) return;
        try { Settle(lease); }
        finally
        {
            // With the lease gone the watchdog has nothing left to guard.
            try { watchdog?.Kill(); }
            catch (InvalidOperationException) { }
            watchdog?.Dispose();
        }
    }

    /// <summary>At start: puts back the settings of a lease whose owner is gone.</summary>
    public static void Recover()
    {
        if (ReadLease() is { } lease && !Alive(lease)) Settle(lease);
    }

    /// <summary>The watchdog (--linux-proxy-watch): waits while the lease's owner runs, then settles the lease if it is still there.</summary>
    public static void Watch(string argument)
    {
        if (!string.Equals(Path.GetFullPath(argument), LeasePath, StringComparison.Ordinal) || ReadLease() is not { } lease) return;
        while (File.Exists(LeasePath))
        {
            if (!Alive(lease))
            {
                if (ReadLease() is { } current && current.ProcessId == lease.ProcessId) Settle(current);
                return;
            }
            Thread.Sleep(500);
        }
    }

    private static void Settle(Lease lease)
    {
        var current = Read();
        foreach (var (key, previous) in lease.Previous)
        {
            var value = current.GetValueOrDefault(key);
            // A key is put back only while it still holds what the lease applied (or, when the
            // lease ended before it applied anything, in any case).
            if (lease.Applied.TryGetValue(key, out var applied) && value != applied) continue;
            if (value != previous) Set(key, previous);
        }
        File.Delete(LeasePath);
    }

    private static Process? StartWatchdog()
    {
        // This program again: the apphost beside this assembly, or the dotnet host with the assembly.
        var assembly = typeof(LinuxProxyLease).Assembly.Location;
        var apphost = assembly.Length == 0 ? Environment.ProcessPath! : Path.ChangeExtension(assembly, null);
        var start = new ProcessStartInfo(File.Exists(apphost) ? apphost : Environment.ProcessPath!)
        {
            UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true
        };
        if (!File.Exists(apphost)) start.ArgumentList.Add(assembly);
        start.ArgumentList.Add("--linux-proxy-watch");
        start.ArgumentList.Add(LeasePath);
        var process = Process.Start(start);
        process?.StandardInput.Close();
        return process;
    }

    /// <summary>The proxy keys' current values as gsettings prints them (GVariant text), by "schema key".</summary>
    private static Dictionary<string, string> Read()
    {
        var start = new ProcessStartInfo("gsettings") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add("list-recursively");
        start.ArgumentList.Add(Schema);
        using var process = Process.Start(start) ?? throw new IOException("gsettings");
        var output = process.StandardOutput.ReadToEndAsync();
        _ = process.StandardError.ReadToEndAsync();
        if (!process.WaitForExit(10000)) { process.Kill(); throw new TimeoutException("gsettings"); }
        if (process.ExitCode != 0) throw new IOException("gsettings exited with " + process.ExitCode);
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var line in output.Result.Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            var parts = line.Split(' ', 3);
            if (parts.Length == 3 && Keys.Contains(parts[0] + " " + parts[1])) values[parts[0] + " " + parts[1]] = parts[2].Trim();
        }
        return values;
    }

    private static void Set(string key, string value)
    {
        var (schema, name) = (key[..key.IndexOf(' ')], key[(key.IndexOf(' ') + 1)..]);
        LinuxPlatform.Run("gsettings", ["set", schema, name, value]);
    }

    private static void Save(Lease lease)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(LeasePath)!);
        var temporary = LeasePath + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(lease));
        File.Move(temporary, LeasePath, overwrite: true);
    }

    private static Lease? ReadLease()
    {
        try { return File.Exists(LeasePath) ? JsonSerializer.Deserialize<Lease>(File.ReadAllText(LeasePath)) : null; }
        catch (JsonException)
        {
            // A damaged lease holds nothing that could be put back.
            File.Delete(LeasePath);
            return null;
        }
    }

    private static bool Alive(Lease lease) =>
        StartedTicks(lease.ProcessId) is { } started && Math.Abs(started - lease.StartedTicks) < TimeSpan.TicksPerSecond;

    /// <summary>The process's start time, which tells it from a later process with the same id; null when none runs.</summary>
    private static long? StartedTicks(int processId)
    {
        try
        {
            using var process = Process.GetProcessById(processId);
            return process.HasExited ? null : process.StartTime.ToUniversalTime().Ticks;
        }
        catch (Exception error) when (error is ArgumentException or InvalidOperationException) { return null; }
    }
}
