using System;

namespace DallaRex.Services.Logging;

/// <summary>Jurnalul aplicației: erori și avertismente, cu sursa și acțiunea care le-au produs.</summary>
public interface IAppLogger
{
    void LogError(string source, string action, Exception ex, string? details = null);
    void LogWarning(string source, string action, string message);
}
