/*
 * Contract for reading and toggling guard state and handling the tunnel.
 */
using System;
using System.Runtime.InteropServices;

namespace Dalneto.Desktop.Services;

public interface IGuardController
{
    GuardState ReadState();
    void Enable();
    void Disable();
    void RefreshTunnel();

    /// <summary>
    /// Default body does nothing, so implementers need not override it.
    /// </summary>
    public void DetachTunnel() { }
}
