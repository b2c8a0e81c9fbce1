using System.Collections.Generic;
using System.Threading.Tasks;
using DallaRex.Core.Models;

namespace DallaRex.Services.Tools;

public interface IDnsManagerService
{
    IEnumerable<DnsProfile> GetPredefinedProfiles();

    /// <summary>Primary and secondary DNS server of the active interface ("-" when missing) and whether DNS comes from DHCP.</summary>
    Task<(string Primary, string Secondary, bool IsDhcp)> GetCurrentDnsAsync();

    Task<bool> ApplyDnsProfileAsync(DnsProfile profile);

    Task<bool> FlushDnsCacheAsync();
}
