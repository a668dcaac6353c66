/*
 * Declares a two-method contract: read the current ProxySettings, or write a replacement set back.
 */
using System.Collections.Concurrent;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using Microsoft.Win32;

namespace Dalneto.Desktop.Services;

internal interface IProxySettings
{
    ProxySettings Read();
    void Write(ProxySettings settings);
}
