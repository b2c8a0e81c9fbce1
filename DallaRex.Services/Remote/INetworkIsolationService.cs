using System.Threading.Tasks;

namespace DallaRex.Services.Remote;

/// <summary>Carantina de rețea: stația comunică doar cu serverul central de administrare.</summary>
public interface INetworkIsolationService
{
    bool IsIsolated { get; }
    Task<bool> IsolateEndpointAsync(string reason);
    Task<bool> UnisolateEndpointAsync();
}
