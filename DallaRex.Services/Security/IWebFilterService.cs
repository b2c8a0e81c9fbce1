using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace DallaRex.Services.Security;

/// <summary>Filtrarea web: domeniile blocate sunt redirecționate către pagina de acces restricționat.</summary>
public interface IWebFilterService
{
    bool IsEnabled { get; }
    string RedirectUrl { get; }
    IReadOnlyCollection<string> ManualDomains { get; }
    DateTime? LastSyncTime { get; }
    int BlockedAttemptsCount { get; }
    event EventHandler<string>? DomainBlocked;
    event EventHandler<bool>? StateChanged;
    event EventHandler? RulesUpdated;
    void EnableFilter();
    void DisableFilter();
    (bool Success, string Message) AddDomain(string domain);
    void RemoveDomain(string domain);
    Task<(bool Success, string Message)> SyncWithCloudAsync();
}
