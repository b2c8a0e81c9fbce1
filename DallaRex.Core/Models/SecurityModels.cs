using System;
using System.Collections.Generic;

namespace DallaRex.Core.Models;

/// <summary>Un eveniment blocat (instalator oprit sau site redirecționat), afișat în istoricul de securitate.</summary>
public class BlockedEventInfo
{
    public DateTime Timestamp { get; set; } = DateTime.Now;
    public string ProcessName { get; set; } = string.Empty;
    public string Details { get; set; } = string.Empty;
}

/// <summary>O partajare de rețea activă pe această stație.</summary>
public class NetworkShareItem
{
    public string Name { get; set; } = string.Empty;
    public string Path { get; set; } = string.Empty;
    public string Remark { get; set; } = string.Empty;
}

/// <summary>Un rol de server Windows detectat pe stație.</summary>
public class ServerRoleInfo
{
    public string RoleName { get; set; } = string.Empty;
}

/// <summary>Rolul stației în domeniu și serviciile de rețea pe care optimizările nu le ating.</summary>
public class DomainEnvironmentInfo
{
    public bool IsDomainController { get; set; }
    public bool IsDomainJoined { get; set; }
    public bool IsWindowsServer { get; set; }
    public string DomainOrWorkgroupName { get; set; } = string.Empty;
    public List<ServerRoleInfo> ActiveRoles { get; set; } = new List<ServerRoleInfo>();
    public List<string> ProtectedServices { get; set; } = new List<string>();
}
