namespace Dalneto.Desktop.Services;

public class WindowsGuard
{
    public WindowsGuard(string root, string serviceRoot) => throw new NotImplementedException();
    public TunnelPhase ReadState() => throw new NotImplementedException();
    public void DetachTunnel() => throw new NotImplementedException();
    public void Disable() => throw new NotImplementedException();
}
