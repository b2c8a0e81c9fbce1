namespace DallaRex.Services.Security;

/// <summary>Blocarea stick-urilor USB de stocare (tastatura și mouse-ul rămân active).</summary>
public interface IUsbStorageBlockerService
{
    (bool Success, string Message) SetUsbStorageBlocked(bool blocked);
    bool QueryCurrentStatus();
}
