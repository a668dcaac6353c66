namespace Dalneto.NetworkService;

public class TunnelJob : IDisposable
{
    public void Dispose() => throw new NotImplementedException();
}
