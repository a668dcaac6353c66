#if WINDOWS
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Dalneto.Core;
using Dalneto.Desktop.Services;

namespace Dalneto.NetworkService;

internal static class Program
{
    public static int Main(string[] args)
    {
        try
        {
            if (args.Length == 1 && args[0] == "install") { ServiceInstallation.Install(); return 0; }
            if (args.Length == 1 && args[0] == "uninstall") { ServiceInstallation.Uninstall(); return 0; }
            if (args.Length != 0) return 2;
            if (!System.IO.Path.GetFullPath(System.AppContext.BaseDirectory).TrimEnd('\\').Equals(ServiceTrust.Root, StringComparison.OrdinalIgnoreCase)) return 3;
            ServiceBase.Run(new NetworkWindowsService());
            return 0;
        }
        catch (Exception e)
        {
            Console.Error.WriteLine($"Welvifen network service operation failed: {e.GetType().Name} (0x{e.HResult:X8}): {e.Message}");
            return 1;
        }
    }
}

internal sealed class NetworkWindowsService : ServiceBase
{
    private CancellationTokenSource? stop;
    private Task? worker;
    internal NetworkWindowsService()
    {
        ServiceName = "WelvifenNetworkService";
        CanShutdown = true;
    }
    protected override void OnStart(string[] args)
    {
        ServiceTrust.Verify(ServiceTrust.Root, ServiceTrust.Pins.Engines);
        stop = new CancellationTokenSource();
        worker = new ServiceHost().RunAsync(stop.Token);
        if (worker.IsFaulted) worker.GetAwaiter().GetResult();
    }
    protected override void OnStop()
    {
        stop?.Cancel();
        try { worker?.Wait(TimeSpan.FromSeconds(20)); } catch { }
        stop?.Dispose();
    }
    protected override void OnShutdown() => OnStop();
}

internal sealed record GuardOwner(string Sid, string Root, string AppId = "example.vpn");

internal sealed partial class ServiceHost
{
    private readonly SemaphoreSlim state = new(1, 1);
    private readonly SemaphoreSlim clients = new(8, 8);
    private object? active;

    internal static GuardOwner? LoadOwner()
    {
        var path = System.IO.Path.Combine(ServiceTrust.StateRoot, "guard.json");
        ServiceTrust.NoLinks(path);
        return File.Exists(path) ? JsonSerializer.Deserialize<GuardOwner>(File.ReadAllText(path)) : null;
    }
    private static void SaveOwner(ClientIdentity client)
    {
        var path = System.IO.Path.Combine(ServiceTrust.StateRoot, "guard.json");
        var temporary = path + ".tmp"; ServiceTrust.NoLinks(temporary);
        File.WriteAllText(temporary, JsonSerializer.Serialize(new GuardOwner(client.Sid, client.Root, client.AppId)));
        File.Move(temporary, path, true);
    }

    private static PipeSecurity Security()
    {
        var security = new PipeSecurity();
        security.SetAccessRuleProtection(true, false);
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.NetworkSid, null), PipeAccessRights.FullControl, System.Security.AccessControl.AccessControlType.Deny));
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), PipeAccessRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.InteractiveSid, null), PipeAccessRights.ReadData | PipeAccessRights.WriteData | PipeAccessRights.ReadExtendedAttributes | PipeAccessRights.WriteExtendedAttributes | PipeAccessRights.ReadAttributes | PipeAccessRights.WriteAttributes | PipeAccessRights.ReadPermissions | PipeAccessRights.Synchronize, System.Security.AccessControl.AccessControlType.Allow));
        return security;
    }
    internal async Task RunAsync(CancellationToken ct)
    {
        ServiceTrust.Verify(ServiceTrust.Root, ServiceTrust.Pins.Engines);
        var workers = new List<Task>();
        var first = true;
        try
        {
            while (!ct.IsCancellationRequested)
            {
                await clients.WaitAsync(ct);
                var options = PipeOptions.Asynchronous | (first ? PipeOptions.FirstPipeInstance : 0);
                first = false;
                var pipe = NamedPipeServerStreamAcl.Create(ServicePipe.Name, PipeDirection.InOut, 16, PipeTransmissionMode.Byte, options, ServicePipe.MaximumMessage, ServicePipe.MaximumMessage, Security());
                try { await pipe.WaitForConnectionAsync(ct); }
                catch { pipe.Dispose(); clients.Release(); throw; }
                workers.RemoveAll(t => t.IsCompleted); workers.Add(ServeAsync(pipe, ct));
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { return; }
        finally { await Task.WhenAll(workers); }
    }

    private static async Task Drain(StreamReader reader)
    {
        var buffer = new char[2048];
        try { while (await reader.ReadAsync(buffer) > 0) { } }
        catch (IOException) { }
        catch (ObjectDisposedException) { }
    }
    private static async Task StopTunnel(Process? process, TunnelJob? job, WindowsGuard? guard)
    {
        var adapter = WindowsTunnelAddress.CaptureAdapterId();
        job?.Dispose();
        if (process is not null)
        {
            try
            {
                if (!process.HasExited) process.Kill(entireProcessTree: true);
                await process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(5));
            }
            catch (Exception ex) when (ex is InvalidOperationException or System.TimeoutException) { }
            finally { process.Dispose(); }
        }
        if (guard is not null && guard.ReadState() != TunnelPhase.Idle)
            guard.DetachTunnel();
        await WindowsTunnelAddress.WaitForReleaseAsync(adapter, TimeSpan.FromSeconds(3));
    }
}
#endif
