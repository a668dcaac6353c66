/*
 * Lists the states an engine reports, including the passing Connecting and Disconnecting steps.
 */
using System.Net.Sockets;

namespace Dalneto.Desktop.Services;

public enum ConnectionState
{
    Disconnected,
    Connecting,
    Connected,
    Disconnecting,
    Error,
}
