using System.Diagnostics;
using Avalonia.Controls;
using Dalneto.Core;

namespace Dalneto.Desktop.Services;

public class NetworkServiceClient : IAsyncDisposable
{
    public static bool Available => throw new NotImplementedException();
    public static Task<NetworkServiceClient> Start(TunnelStartRequest request, CancellationToken ct) => throw new NotImplementedException();
    public TaskCompletionSource Exited => throw new NotImplementedException();
    public Task<ServiceResponse> Send(ServiceRequest request, CancellationToken ct) => throw new NotImplementedException();
    public ValueTask DisposeAsync() => throw new NotImplementedException();
}
