namespace Dalneto.Desktop.Services;

/// <summary>
/// Pairs a connection state with a message, as IVpnEngine.Changed delivers it.
/// </summary>
public sealed record ConnectionUpdate(ConnectionState State, string Message)
{
}
