using System.ComponentModel;
using Dalneto.Core;
using Microsoft.Win32;

namespace Dalneto.Desktop.Services;

/// <summary>
/// The kill switch as the desktop program sees it: on Windows the network service, which runs as
/// SYSTEM, changes the WFP filters of WindowsGuard. Other systems have no such guard; it reads Off.
/// </summary>
public sealed class ServiceGuardController : IGuardController
{
    private static readonly TimeSpan CallTimeout = TimeSpan.FromSeconds(20);

    public GuardState ReadState()
    {
        if (!OperatingSystem.IsWindows()) return GuardState.Off;
        try
        {
            if (NetworkServiceClient.Available) return State(Call(ServiceRequest.GuardState).Guard);
            // Without the service the filters are read directly, which Windows allows an elevated
            // program. Only the service turns the guard on, and removing it turns it off, so with
            // no service installed the guard is off.
            try { return State(new WindowsGuard(null!, null!).ReadState()); }
            catch (Win32Exception) when (!ServiceInstalled) { return GuardState.Off; }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or TimeoutException
            or OperationCanceledException or ProfileException or Win32Exception)
        {
            return GuardState.Unavailable;
        }
    }

    public void Enable() => Call(ServiceRequest.GuardEnable);

    public void Disable()
    {
        // Without the service an elevated program removes the filters itself, as --disable-guard does.
        if (OperatingSystem.IsWindows() && !NetworkServiceClient.Available) new WindowsGuard(null!, null!).Disable();
        else Call(ServiceRequest.GuardDisable);
    }

    public void RefreshTunnel() => Call(ServiceRequest.GuardRefresh);

    private static bool ServiceInstalled
    {
        get
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\WelvifenNetworkService");
            return key is not null;
        }
    }

    internal static GuardState State(TunnelPhase? phase) => phase switch
    {
        TunnelPhase.Idle => GuardState.Off,
        TunnelPhase.Armed => GuardState.Armed,
        TunnelPhase.Attached => GuardState.Attached,
        TunnelPhase.Partial => GuardState.Partial,
        _ => GuardState.Unavailable,
    };

    private static ServiceResponse Call(string command)
    {
        if (!NetworkServiceClient.Available)
            throw new ProfileException(L10n.Text("Kill Switch работает через сетевую службу Welvifen. Установите её в настройках доступа к TUN."));
        using var timeout = new CancellationTokenSource(CallTimeout);
        return NetworkServiceClient.CallAsync(new ServiceRequest(command), timeout.Token).GetAwaiter().GetResult();
    }
}
