using System.Diagnostics;
using Avalonia.Controls;
using Dalneto.Core;

namespace Dalneto.Desktop.Services;

public class ServiceGuardController : IGuardController
{
    public GuardState ReadState() => throw new NotImplementedException();
    public void Disable() => throw new NotImplementedException();
    public void Enable() => throw new NotImplementedException();
    public void RefreshTunnel() => throw new NotImplementedException();
}
