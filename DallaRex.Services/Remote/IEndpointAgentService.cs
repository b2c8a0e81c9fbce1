using System.Threading.Tasks;

namespace DallaRex.Services.Remote;

/// <summary>Legătura stației cu serverul central de administrare.</summary>
public interface IEndpointAgentService
{
    Task ResetLicenseOnServerAsync();
}
