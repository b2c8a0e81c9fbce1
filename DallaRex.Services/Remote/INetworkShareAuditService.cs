using System.Collections.Generic;
using System.Threading.Tasks;
using DallaRex.Core.Models;

namespace DallaRex.Services.Remote;

/// <summary>Partajările de rețea ale stației.</summary>
public interface INetworkShareAuditService
{
    Task<IEnumerable<NetworkShareItem>> GetActiveSharesAsync();
    Task<bool> CloseShareAsync(string shareName);
    Task<int> CloseAllSharesAsync();
}
