using System;
using System.Collections.Generic;
using DallaRex.Core.Models;

namespace DallaRex.Services.Security;

/// <summary>Oprește instalatoarele pornite pe stație cât timp protecția este activă.</summary>
public interface IInstallerBlockerService
{
    bool IsEnabled { get; }
    int BlockedCount { get; }
    /// <summary>Newest first.</summary>
    IReadOnlyList<BlockedEventInfo> RecentEvents { get; }
    event EventHandler<BlockedEventInfo>? InstallerBlocked;
    event EventHandler<bool>? StateChanged;
    void EnableProtection();
    void DisableProtection();
    void ClearHistory();
}
