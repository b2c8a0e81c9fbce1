using DallaRex.Core.Models;

namespace DallaRex.Services.Security;

/// <summary>Rolul stației în domeniu și serviciile de rețea protejate.</summary>
public interface IDomainAndServerProtectionService
{
    DomainEnvironmentInfo GetEnvironmentInfo();
}
