#if WINDOWS
using System.Diagnostics;
using System.IO.Pipes;
using System.Text.Json;
using Dalneto.Desktop.Services;

namespace Dalneto.NetworkService;

/// <summary>The pipe protocol NetworkServiceClient speaks: requests answered in order on each
/// connection, one tunnel for the whole machine that lives as long as the connection that started
/// it, and the kill switch.</summary>
internal sealed partial class ServiceHost
{
    /// <summary>What active holds while a tunnel runs.</summary>
    private sealed record Tunnel(Process Process, TunnelJob Job, ClientIdentity Owner, Connection Connection);

    /// <summary>One client connection. Writes take turns because the exit notice can come while a
    /// reply is being written.</summary>
    private sealed class Connection(NamedPipeServerStream pipe)
    {
        private readonly SemaphoreSlim writing = new(1, 1);

        internal async Task SendAsync(ServiceResponse response)
        {
            await writing.WaitAsync();
            try { await ServicePipe.WriteAsync(pipe, response, CancellationToken.None).WaitAsync(TimeSpan.FromSeconds(5)); }
            // A client that stopped reading is cut off rather than left holding a half-written reply.
            catch (TimeoutException) { pipe.Dispose(); }
            catch (Exception error) when (error is IOException or ObjectDisposedException) { }
            finally { writing.Release(); }
        }
    }

    private sealed class BusyException() : Exception("Another user's tunnel is running.");

    internal async Task ServeAsync(NamedPipeServerStream pipe, CancellationToken ct)
    {
        var connection = new Connection(pipe);
        ClientIdentity? client = null;
        try
        {
            while (await ServicePipe.ReadAsync<ServiceRequest>(pipe, ct) is { } request)
            {
                ServiceResponse response;
                try
                {
                    // Taken once, from the connection itself.
                    client ??= ClientIdentity.Of(pipe, request.AppId);
                    response = await HandleAsync(request, client, connection, ct);
                }
                catch (Exception error) when (error is not OperationCanceledException)
                {
                    RecordError(request.Command, error);
                    response = new ServiceResponse { Error = Code(error) };
                }
                await connection.SendAsync(response);
            }
        }
        catch (Exception error) when (error is IOException or InvalidDataException or JsonException or ObjectDisposedException or OperationCanceledException) { }
        finally
        {
            // A client that quits or crashes leaves no engine running.
            await state.WaitAsync(CancellationToken.None);
            try
            {
                if (active is Tunnel tunnel && tunnel.Connection == connection)
                {
                    active = null;
                    await EndAsync(tunnel);
                }
            }
            finally { state.Release(); }
            await pipe.DisposeAsync();
            clients.Release();
        }
    }

    private async Task<ServiceResponse> HandleAsync(ServiceRequest request, ClientIdentity client, Connection connection, CancellationToken ct)
    {
        await state.WaitAsync(ct);
        try
        {
            var own = active is Tunnel current && current.Connection == connection ? current : null;
            var guard = new WindowsGuard(client.Root, ServiceTrust.Root);
            switch (request.Command)
            {
                case ServiceRequest.Start:
                    var start = request.Tunnel ?? throw new InvalidDataException("The request names no tunnel.");
                    if (active is Tunnel running)
                    {
                        // The adapter name is fixed, so one session runs at a time; only the user
                        // who started it can replace it, and its connection is told it ended.
                        if (running.Owner.Sid != client.Sid) throw new BusyException();
                        active = null;
                        await EndAsync(running);
                        if (running.Connection != connection) _ = running.Connection.SendAsync(new ServiceResponse { Exited = true });
                    }
                    active = await StartAsync(start, client, connection);
                    return new ServiceResponse();
                case ServiceRequest.Ready:
                    return new ServiceResponse { Ready = own is not null && !own.Process.HasExited && WindowsTunnelAddress.EnsureReady() };
                case ServiceRequest.Stop:
                    if (own is not null)
                    {
                        active = null;
                        await EndAsync(own);
                    }
                    return new ServiceResponse();
                case ServiceRequest.GuardState:
                    return new ServiceResponse { Guard = guard.ReadState() };
                case ServiceRequest.GuardEnable:
                    SaveOwner(client);
                    guard.Enable();
                    return new ServiceResponse { Guard = guard.ReadState() };
                case ServiceRequest.GuardDisable:
                    guard.Disable();
                    var ownerFile = Path.Combine(ServiceTrust.StateRoot, "guard.json");
                    ServiceTrust.NoLinks(ownerFile);
                    if (File.Exists(ownerFile)) File.Delete(ownerFile);
                    return new ServiceResponse { Guard = guard.ReadState() };
                case ServiceRequest.GuardRefresh:
                    if (guard.ReadState() != TunnelPhase.Idle) guard.RefreshTunnel();
                    return new ServiceResponse { Guard = guard.ReadState() };
                default:
                    throw new InvalidDataException("Unknown command.");
            }
        }
        finally { state.Release(); }
    }

    private async Task<Tunnel> StartAsync(TunnelStartRequest request, ClientIdentity client, Connection connection)
    {
        var config = request.Configuration(Path.Combine(client.Root, "engines", "xray", "xray.exe"));
        // The engine runs as SYSTEM, so its files are checked again right before it starts.
        ServiceTrust.Verify(ServiceTrust.Root, ServiceTrust.Pins.Engines);
        var binary = Path.Combine(ServiceTrust.Root, "engines", "sing-box", "sing-box.exe");
        var start = new ProcessStartInfo(binary)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            WorkingDirectory = Path.GetDirectoryName(binary)!,
        };
        foreach (var argument in new[] { "run", "-c", "stdin" }) start.ArgumentList.Add(argument);
        var job = new TunnelJob();
        Process? process = null;
        try
        {
            process = Process.Start(start) ?? throw new IOException("The engine did not start.");
            job.Add(process);
            _ = Drain(process.StandardOutput);
            _ = Drain(process.StandardError);
            await process.StandardInput.WriteAsync(config);
            process.StandardInput.Close();
        }
        catch
        {
            try { await StopTunnel(process, job, null); } catch (TimeoutException) { }
            throw;
        }
        var tunnel = new Tunnel(process, job, client, connection);
        _ = WatchAsync(tunnel);
        return tunnel;
    }

    /// <summary>An engine that ends by itself ends the session: its connection is told so.</summary>
    private async Task WatchAsync(Tunnel tunnel)
    {
        try { await tunnel.Process.WaitForExitAsync(); }
        catch (InvalidOperationException) { }
        await state.WaitAsync();
        try
        {
            if (!ReferenceEquals(active, tunnel)) return;
            active = null;
            await EndAsync(tunnel);
        }
        finally { state.Release(); }
        await tunnel.Connection.SendAsync(new ServiceResponse { Exited = true });
    }

    private static async Task EndAsync(Tunnel tunnel)
    {
        // Teardown goes on whatever fails: the engine is ended, the guard's tunnel permits withdrawn.
        try { await StopTunnel(tunnel.Process, tunnel.Job, new WindowsGuard(tunnel.Owner.Root, ServiceTrust.Root)); }
        catch (Exception error) { RecordError(ServiceRequest.Stop, error); }
    }

    private static string Code(Exception error) => error switch
    {
        BusyException => ServiceResponse.Busy,
        UnauthorizedAccessException => ServiceResponse.Untrusted,
        InvalidDataException or JsonException or FormatException or ArgumentException => ServiceResponse.Invalid,
        _ => ServiceResponse.Failed,
    };

    /// <summary>The last failure, for support: last-error.json in the state folder.</summary>
    private static void RecordError(string command, Exception error)
    {
        try
        {
            var path = Path.Combine(ServiceTrust.StateRoot, "last-error.json");
            var temporary = path + ".tmp";
            ServiceTrust.NoLinks(path); ServiceTrust.NoLinks(temporary);
            File.WriteAllText(temporary, JsonSerializer.Serialize(new { At = DateTimeOffset.UtcNow, Command = command, Error = error.GetType().Name, error.HResult, error.Message }));
            File.Move(temporary, path, true);
        }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException) { }
    }
}
#endif
