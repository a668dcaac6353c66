namespace Dalneto.Desktop.Services;

public enum TunnelPhase
{
    Idle,
}
