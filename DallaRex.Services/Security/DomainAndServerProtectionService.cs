using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using DallaRex.Core.Models;
using Microsoft.Win32;

namespace DallaRex.Services.Security;

/// <summary>
/// Reads the machine's domain role from the registry and the network stack on Windows. Elsewhere
/// the machine is reported as a standalone workstation. The protected services are always listed.
/// </summary>
public class DomainAndServerProtectionService : IDomainAndServerProtectionService
{
    public static DomainAndServerProtectionService Instance { get; } = new DomainAndServerProtectionService();

    private static readonly string[] ProtectedServices = { "Netlogon", "KDC", "W32Time", "RpcSs", "LanmanServer", "LanmanWorkstation" };

    /// <summary>Service key name and the role it reveals.</summary>
    private static readonly (string Service, string Role)[] RoleServices =
    {
        ("NTDS", "Active Directory Domain Services"),
        ("DNS", "DNS Server"),
        ("DHCPServer", "DHCP Server"),
        ("W3SVC", "IIS Web Server"),
        ("CertSvc", "Certificate Services")
    };

    public DomainEnvironmentInfo GetEnvironmentInfo()
    {
        var info = new DomainEnvironmentInfo
        {
            DomainOrWorkgroupName = "WORKGROUP",
            ProtectedServices = new List<string>(ProtectedServices)
        };
        if (!OperatingSystem.IsWindows()) return info;

        try
        {
            string domain = IPGlobalProperties.GetIPGlobalProperties().DomainName;
            info.IsDomainJoined = !string.IsNullOrWhiteSpace(domain);
            if (info.IsDomainJoined) info.DomainOrWorkgroupName = domain;

            string productType = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\ProductOptions", "ProductType", "") as string ?? "";
            info.IsDomainController = productType.Equals("LanmanNT", StringComparison.OrdinalIgnoreCase);
            info.IsWindowsServer = !productType.Equals("WinNT", StringComparison.OrdinalIgnoreCase) && productType.Length > 0;

            using var services = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services");
            foreach (var (service, role) in RoleServices)
            {
                using var key = services?.OpenSubKey(service);
                if (key != null) info.ActiveRoles.Add(new ServerRoleInfo { RoleName = role });
            }
        }
        catch
        {
            // What could be read stays; the rest keeps the workstation defaults.
        }
        return info;
    }
}
