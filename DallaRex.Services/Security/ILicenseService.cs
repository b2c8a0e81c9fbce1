using System;
using System.Threading.Tasks;
using DallaRex.Core.Models;

namespace DallaRex.Services.Security;

/// <summary>Licența de administrator a acestui PC.</summary>
public interface ILicenseService
{
    bool IsPremiumActive { get; }
    LicenseInfo CurrentLicense { get; }
    string GetHardwareId();
    event EventHandler<bool>? LicenseStatusChanged;
    Task<(bool Success, string Message)> ActivateLicenseAsync(string key);
    void DeactivateLicense();
}
