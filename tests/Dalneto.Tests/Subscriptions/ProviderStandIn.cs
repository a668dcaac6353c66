/*
 * Starts subscription.py with python3 over a temporary links file holding a vless and a trojan
 * share link, and reads its port from the first output line. Url builds https addresses on that
 * port. Dispose stops the process and deletes the links file; each instance is a separate process.
 */
using System.Diagnostics;

namespace Dalneto.Tests.Subscriptions;

/// <summary>Runs stubs/provider/subscription.py over a links file written here (HTTPS trust comes from tests/run.sh).</summary>
sealed class ProviderStandIn : IDisposable
{
    public const string Uuid = "6f1e3c1a-2b7d-4e1f-9a51-0c2b8d4f7e10";
    readonly Process process;
    readonly string links = Path.GetTempFileName();
    public int Port { get; }

    public ProviderStandIn()
    {
        File.WriteAllLines(links, [
            $"vless://{Uuid}@127.0.0.1:10443?security=none&type=tcp#%F0%9F%87%A9%F0%9F%87%AA%20Berlin",
            "trojan://secret@127.0.0.1:10445?security=tls&sni=localhost&type=ws&path=%2Fws#Trojan",
        ]);
        // WELVIFEN_STUBS, when set, replaces the search upward for stubs/common.py.
        var stubs = Environment.GetEnvironmentVariable("WELVIFEN_STUBS") ?? FindStubs();
        var start = new ProcessStartInfo("python3") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var argument in new[] { Path.Combine(stubs, "provider", "subscription.py"), "--links", links }) start.ArgumentList.Add(argument);
        process = Process.Start(start)!;
        // If the script prints nothing, its error output becomes the exception message.
        var line = process.StandardOutput.ReadLine() ?? throw new InvalidOperationException(process.StandardError.ReadToEnd());
        // The line starts with "PORT "; "PORT 8443" gives 8443.
        Port = int.Parse(line["PORT ".Length..]);
    }

    public string Url(string path) => $"https://127.0.0.1:{Port}{path}";

    static string FindStubs()
    {
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir is not null; dir = dir.Parent)
            if (File.Exists(Path.Combine(dir.FullName, "stubs", "common.py"))) return Path.Combine(dir.FullName, "stubs");
        throw new DirectoryNotFoundException("stubs");
    }

    public void Dispose()
    {
        // An InvalidOperationException from Kill or WaitForExit is ignored, so the links file is
        // still deleted.
        try { process.Kill(); process.WaitForExit(); } catch (InvalidOperationException) { }
        process.Dispose();
        File.Delete(links);
    }
}
