using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Linq;
using System.Threading.Tasks;
using Dalneto.Core;

namespace Dalneto.Desktop.Services;

internal static class WindowsTunnelAddress
{
    private static readonly IPAddress LocalV6 = IPAddress.Parse("fdfe:dcba:9876::1");
    private static readonly IPAddress LocalV4 = IPAddress.Parse("172.28.247.1");

    internal static bool EnsureReady()
    {
        var adapter = NetworkInterface.GetAllNetworkInterfaces().SingleOrDefault(n => n.Name.Equals(ProductIdentity.TunnelName, StringComparison.OrdinalIgnoreCase));
        if (adapter is null || adapter.OperationalStatus != OperationalStatus.Up) return false;
        var properties = adapter.GetIPProperties();
        var ipv4 = properties.UnicastAddresses.FirstOrDefault(a => a.Address.Equals(LocalV4));
        var ipv6 = properties.UnicastAddresses.FirstOrDefault(a => a.Address.Equals(LocalV6));
        if (ipv4 is null || ipv6 is null) return false;
        if (!IsExpectedAdapter(adapter.Name, adapter.Description, ipv4.Address, ipv4.PrefixLength, ipv6.Address, ipv6.PrefixLength))
            throw new IOException("Unexpected tunnel interface configuration.");
        if (ipv6.DuplicateAddressDetectionState == DuplicateAddressDetectionState.Duplicate)
        {
            Repair((uint)properties.GetIPv6Properties().Index);
            return false;
        }
        return ipv4.DuplicateAddressDetectionState == DuplicateAddressDetectionState.Preferred
            && ipv6.DuplicateAddressDetectionState == DuplicateAddressDetectionState.Preferred;
    }

    internal static bool IsExpectedAdapter(string name, string description, IPAddress ipv4, int prefix4, IPAddress ipv6, int prefix6)
        => name.Equals(ProductIdentity.TunnelName, StringComparison.OrdinalIgnoreCase)
            && description.Contains("sing-tun", StringComparison.OrdinalIgnoreCase)
            && ipv4.Equals(LocalV4) && prefix4 == 30 && ipv6.Equals(LocalV6) && prefix6 == 126;

    internal static string? CaptureAdapterId()
        => NetworkInterface.GetAllNetworkInterfaces()
            .FirstOrDefault(n => n.Name.Equals(ProductIdentity.TunnelName, StringComparison.OrdinalIgnoreCase)
                && n.Description.Contains("sing-tun", StringComparison.OrdinalIgnoreCase))?.Id;

    internal static async Task<bool> WaitForReleaseAsync(string? adapterId, TimeSpan timeout, Func<string, bool>? isUp = null)
    {
        if (adapterId is null) return true;
        isUp ??= id => NetworkInterface.GetAllNetworkInterfaces().Any(n => n.Id == id && n.OperationalStatus == OperationalStatus.Up);
        var elapsed = Stopwatch.StartNew();
        while (isUp(adapterId))
        {
            if (elapsed.Elapsed >= timeout) return false;
            await Task.Delay(25).ConfigureAwait(false);
        }
        return true;
    }

    private static void Repair(uint index)
    {
        if (index == 0) throw new IOException("Missing tunnel interface index.");
        var targetRow = new Windows.Win32.NetworkManagement.IpHelper.MIB_UNICASTIPADDRESS_ROW { InterfaceIndex = index };
        targetRow.Address.Ipv6.sin6_family = Windows.Win32.Networking.WinSock.ADDRESS_FAMILY.AF_INET6;
        var targetAddress = LocalV6.GetAddressBytes();
        for (var i = 0; i < targetAddress.Length; i++) targetRow.Address.Ipv6.sin6_addr.u.Byte[i] = targetAddress[i];
        Check(Windows.Win32.PInvoke.GetUnicastIpAddressEntry(ref targetRow));
        if (targetRow.DadState != Windows.Win32.Networking.WinSock.NL_DAD_STATE.NldsDuplicate) return;
        if (targetRow.OnLinkPrefixLength != 126) throw new IOException("Unexpected tunnel address prefix.");
        var interfaceRow = new Windows.Win32.NetworkManagement.IpHelper.MIB_IPINTERFACE_ROW
        {
            Family = Windows.Win32.Networking.WinSock.ADDRESS_FAMILY.AF_INET6,
            InterfaceLuid = targetRow.InterfaceLuid
        };
        Check(Windows.Win32.PInvoke.GetIpInterfaceEntry(ref interfaceRow));
        if (interfaceRow.DadTransmits != 0)
        {
            interfaceRow.DadTransmits = 0;
            Check(Windows.Win32.PInvoke.SetIpInterfaceEntry(ref interfaceRow));
        }
        Check(Windows.Win32.PInvoke.DeleteUnicastIpAddressEntry(targetRow));
        targetRow.DadState = Windows.Win32.Networking.WinSock.NL_DAD_STATE.NldsPreferred;
        Check(Windows.Win32.PInvoke.CreateUnicastIpAddressEntry(targetRow));
    }

    private static void Check(Windows.Win32.Foundation.WIN32_ERROR error)
    {
        if (error != Windows.Win32.Foundation.WIN32_ERROR.NO_ERROR) throw new System.ComponentModel.Win32Exception((int)error);
    }
}
