/*
 * Starts a Python script from the repository's stubs folder and reads the port it reports on its
 * first line of output. Stderr is drained into an empty handler so the child never blocks on a
 * full pipe. Dispose kills the whole process tree and waits at most 5 s for it to end.
 */
using System.Diagnostics;

namespace Dalneto.Tests.Tunnel;

/// <summary>A stand-in from stubs/ started for one test; it prints "PORT n" first and ends with Dispose.</summary>
internal sealed class StandIn : IDisposable
{
    private readonly Process process;
    public int Port { get; }

    public StandIn(string script, params string[] arguments)
    {
        var start = new ProcessStartInfo("python3") { RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Path.Combine(Stubs, script));
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        process = Process.Start(start)!;
        process.ErrorDataReceived += (_, _) => { };
        process.BeginErrorReadLine();
        // A null line means the script exited before printing anything.
        var line = process.StandardOutput.ReadLine() ?? throw new InvalidOperationException(script + " did not start");
        // The port is the second space-separated token of the first output line.
        Port = int.Parse(line.Split(' ')[1]);
    }

    private static string Stubs => Path.Combine(Engine.ProviderFixture.Repository, "stubs");

    public void Dispose()
    {
        // The catch covers a process that is already gone by the time Kill runs.
        try { process.Kill(true); process.WaitForExit(5000); } catch (InvalidOperationException) { }
        process.Dispose();
    }
}
