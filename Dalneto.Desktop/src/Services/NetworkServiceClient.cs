using System.IO.Pipes;
using System.Security.Principal;
using System.Text.Json;
using Dalneto.Core;

namespace Dalneto.Desktop.Services;

/// <summary>
/// The desktop side of the Windows network service's pipe. A TUN session holds one connection for
/// its whole life (the service ends the tunnel when that connection closes); the kill switch uses
/// one connection per call.
/// </summary>
public sealed class NetworkServiceClient : IAsyncDisposable
{
    private readonly NamedPipeClientStream pipe;
    private readonly SemaphoreSlim calls = new(1, 1);
    private readonly Task reading;
    private TaskCompletionSource<ServiceResponse>? pending;
    private bool holdsTunnel;
    private int disposed;

    /// <summary>Completes when the session ends on the service's side: the engine exited or the
    /// connection broke.</summary>
    public TaskCompletionSource Exited { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>True where the installed service serves its pipe (Windows only). Listing the
    /// pipes does not connect to it.</summary>
    public static bool Available
    {
        get
        {
            if (!OperatingSystem.IsWindows()) return false;
            try { return Directory.EnumerateFiles(@"\\.\pipe\", ServicePipe.Name).Any(); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException) { return false; }
        }
    }

    private NetworkServiceClient(NamedPipeClientStream pipe)
    {
        this.pipe = pipe;
        reading = Task.Run(ReadAsync);
    }

    public static async Task<NetworkServiceClient> Start(TunnelStartRequest request, CancellationToken ct)
    {
        var client = new NetworkServiceClient(await ConnectAsync(ct).ConfigureAwait(false)) { holdsTunnel = true };
        try
        {
            await client.Send(new ServiceRequest(ServiceRequest.Start) { Tunnel = request }, ct).ConfigureAwait(false);
            return client;
        }
        catch
        {
            await client.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>One request on a connection of its own.</summary>
    internal static async Task<ServiceResponse> CallAsync(ServiceRequest request, CancellationToken ct)
    {
        await using var client = new NetworkServiceClient(await ConnectAsync(ct).ConfigureAwait(false));
        return await client.Send(request, ct).ConfigureAwait(false);
    }

    public async Task<ServiceResponse> Send(ServiceRequest request, CancellationToken ct)
    {
        await calls.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var answer = new TaskCompletionSource<ServiceResponse>(TaskCreationOptions.RunContinuationsAsynchronously);
            Volatile.Write(ref pending, answer);
            // Checked after publishing the call, so an end the reader reports meanwhile fails it.
            if (Exited.Task.IsCompleted) throw Ended();
            try
            {
                await ServicePipe.WriteAsync(pipe, request, ct).ConfigureAwait(false);
                return Checked(await answer.Task.WaitAsync(ct).ConfigureAwait(false));
            }
            catch (OperationCanceledException)
            {
                // A reply still on its way would be taken for the next request's, so the
                // connection (and with it a tunnel) ends here.
                pipe.Dispose();
                throw;
            }
            catch (IOException) { throw Ended(); }
        }
        finally
        {
            Volatile.Write(ref pending, null);
            calls.Release();
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref disposed, 1) != 0) return;
        // The service stops the tunnel when the connection closes anyway; asking first makes this
        // wait until the engine is down and the guard's tunnel permits are gone.
        if (holdsTunnel && !Exited.Task.IsCompleted)
        {
            try { await Send(new ServiceRequest(ServiceRequest.Stop), CancellationToken.None).WaitAsync(TimeSpan.FromSeconds(10)).ConfigureAwait(false); }
            catch (Exception error) when (error is ProfileException or TimeoutException or ObjectDisposedException) { }
        }
        await pipe.DisposeAsync().ConfigureAwait(false);
        await reading.ConfigureAwait(false);
    }

    private static async Task<NamedPipeClientStream> ConnectAsync(CancellationToken ct)
    {
        // Identification lets the service see which user connects without acting as that user.
        var pipe = new NamedPipeClientStream(".", ServicePipe.Name, PipeDirection.InOut, PipeOptions.Asynchronous, TokenImpersonationLevel.Identification);
        try
        {
            await pipe.ConnectAsync(5000, ct).ConfigureAwait(false);
            return pipe;
        }
        catch (TimeoutException)
        {
            await pipe.DisposeAsync().ConfigureAwait(false);
            throw new ProfileException(L10n.Text("Сетевая служба Welvifen не отвечает. Перезапустите компьютер или переустановите службу."));
        }
        catch
        {
            await pipe.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    private async Task ReadAsync()
    {
        try
        {
            // Replies come in request order; the exit notice ends the session.
            while (await ServicePipe.ReadAsync<ServiceResponse>(pipe, CancellationToken.None).ConfigureAwait(false) is { Exited: false } message)
                Volatile.Read(ref pending)?.TrySetResult(message);
        }
        catch (Exception error) when (error is IOException or InvalidDataException or JsonException or ObjectDisposedException) { }
        finally
        {
            Exited.TrySetResult();
            Volatile.Read(ref pending)?.TrySetException(Ended());
        }
    }

    internal static ServiceResponse Checked(ServiceResponse response) => response.Error switch
    {
        null => response,
        ServiceResponse.Busy => throw new ProfileException(L10n.Text("TUN уже запущен другим пользователем этого компьютера.")),
        ServiceResponse.Untrusted => throw new ProfileException(L10n.Text("Сетевая служба не доверяет файлам приложения. Переустановите Welvifen.")),
        ServiceResponse.Invalid => throw new ProfileException(L10n.Text("Сетевая служба отклонила запрос.")),
        _ => throw new ProfileException(L10n.Text("Сетевая служба не выполнила запрос. Подробности — в журнале службы.")),
    };

    private static ProfileException Ended() => new(L10n.Text("Сетевая служба прервала соединение."));
}
