using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using DallaRex.Core.Models;
using DallaRex.Services.Common;
using Microsoft.Win32;

namespace DallaRex.Services.Tools;

/// <summary>
/// DNS servers of the active network interface. Changing them (netsh) and flushing the cache
/// (ipconfig) work on Windows only, with administrator rights; elsewhere they return false.
/// </summary>
public class DnsManagerService : IDnsManagerService
{
    public IEnumerable<DnsProfile> GetPredefinedProfiles() => new List<DnsProfile>
    {
        new() { Name = "Cloudflare", PrimaryDns = "1.1.1.1", SecondaryDns = "1.0.0.1" },
        new() { Name = "Google", PrimaryDns = "8.8.8.8", SecondaryDns = "8.8.4.4" },
        new() { Name = "Quad9", PrimaryDns = "9.9.9.9", SecondaryDns = "149.112.112.112" },
        new() { Name = "DHCP Automat" }
    };

    public Task<(string Primary, string Secondary, bool IsDhcp)> GetCurrentDnsAsync() => Task.Run(() =>
    {
        var nic = ActiveInterface();
        if (nic == null) return ("-", "-", false);
        var props = nic.GetIPProperties();
        var servers = props.DnsAddresses.Select(a => a.ToString()).ToList();
        bool isDhcp = false;
        if (OperatingSystem.IsWindows())
        {
            // Static DNS servers are stored in the interface's NameServer value; empty means they come from DHCP.
            string? staticServers = Registry.GetValue(
                $@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces\{nic.Id}", "NameServer", null) as string;
            isDhcp = props.GetIPv4Properties()?.IsDhcpEnabled == true && string.IsNullOrWhiteSpace(staticServers);
        }
        return (servers.ElementAtOrDefault(0) ?? "-", servers.ElementAtOrDefault(1) ?? "-", isDhcp);
    });

    public async Task<bool> ApplyDnsProfileAsync(DnsProfile profile)
    {
        if (!OperatingSystem.IsWindows()) return false;
        var nic = ActiveInterface();
        var ipv4 = nic?.GetIPProperties().GetIPv4Properties();
        if (ipv4 == null) return false;
        string interfaceArg = "name=" + ipv4.Index; // netsh accepts the interface index as its name

        if (string.IsNullOrWhiteSpace(profile.PrimaryDns))
            return await CommandRunner.SucceedsAsync("netsh", $"interface ipv4 set dnsservers {interfaceArg} source=dhcp");

        bool ok = await CommandRunner.SucceedsAsync("netsh", $"interface ipv4 set dnsservers {interfaceArg} static {profile.PrimaryDns} primary validate=no");
        if (ok && !string.IsNullOrWhiteSpace(profile.SecondaryDns))
            ok = await CommandRunner.SucceedsAsync("netsh", $"interface ipv4 add dnsservers {interfaceArg} {profile.SecondaryDns} index=2 validate=no");
        return ok;
    }

    public async Task<bool> FlushDnsCacheAsync() => OperatingSystem.IsWindows() && await CommandRunner.SucceedsAsync("ipconfig", "/flushdns");

    /// <summary>The first interface that is up and not loopback/tunnel, preferring one with a gateway.</summary>
    private static NetworkInterface? ActiveInterface() => NetworkInterface.GetAllNetworkInterfaces()
        .Where(n => n.OperationalStatus == OperationalStatus.Up
                    && n.NetworkInterfaceType is not (NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel))
        .OrderByDescending(n => n.GetIPProperties().GatewayAddresses.Count > 0)
        .FirstOrDefault();
}
