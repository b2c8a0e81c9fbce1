using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using DallaRex.Core.Models;
using DallaRex.Core.Security;
using DallaRex.Services.Common;
using Microsoft.Win32;

namespace DallaRex.Services.Security;

/// <summary>
/// Checks a key with LicenseValidator against this PC's hardware id. The active key is stored in
/// license.json under the data folder and validated again at every start, so a stored file that
/// does not validate for this PC is not honoured.
/// </summary>
public class LicenseService : ILicenseService
{
    private readonly string _licenseFile;
    private string? _hardwareId;

    public LicenseInfo CurrentLicense { get; private set; }
    public bool IsPremiumActive => CurrentLicense.HasPremiumAccess;
    public event EventHandler<bool>? LicenseStatusChanged;

    public LicenseService(string? dataDirectory = null)
    {
        string dir = dataDirectory ?? AppDataFolder.Default;
        _licenseFile = Path.Combine(dir, "license.json");
        CurrentLicense = FreeLicense();

        try
        {
            if (File.Exists(_licenseFile))
            {
                var stored = JsonSerializer.Deserialize<StoredLicense>(File.ReadAllText(_licenseFile));
                if (stored != null && TryBuildLicense(stored.LicenseKey, stored.ActivatedDate, out var info, out _))
                {
                    CurrentLicense = info;
                }
            }
        }
        catch
        {
            // An unreadable licence file leaves the PC on the free tier.
        }
    }

    public Task<(bool Success, string Message)> ActivateLicenseAsync(string key)
    {
        if (!TryBuildLicense(key, DateTime.Now, out var info, out string message))
        {
            return Task.FromResult((false, message));
        }

        Directory.CreateDirectory(Path.GetDirectoryName(_licenseFile)!);
        File.WriteAllText(_licenseFile, JsonSerializer.Serialize(new StoredLicense { LicenseKey = info.LicenseKey, ActivatedDate = info.ActivatedDate }));
        CurrentLicense = info;
        LicenseStatusChanged?.Invoke(this, true);
        return Task.FromResult((true, message));
    }

    public void DeactivateLicense()
    {
        try
        {
            if (File.Exists(_licenseFile)) File.Delete(_licenseFile);
        }
        catch
        {
            // The in-memory licence is dropped below even if the file stays.
        }
        CurrentLicense = FreeLicense();
        LicenseStatusChanged?.Invoke(this, false);
    }

    /// <summary>
    /// A hash of the machine name and the OS machine id, grouped as XXXX-XXXX-XXXX-XXXX. It is the
    /// same on every call and every start on the same machine.
    /// </summary>
    public string GetHardwareId()
    {
        if (_hardwareId != null) return _hardwareId;

        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(Environment.MachineName.ToUpperInvariant() + "|" + ReadMachineId()));
        string hex = Convert.ToHexString(hash, 0, 8);
        _hardwareId = $"{hex[..4]}-{hex[4..8]}-{hex[8..12]}-{hex[12..16]}";
        return _hardwareId;
    }

    private static string ReadMachineId()
    {
        try
        {
            if (OperatingSystem.IsWindows())
            {
                return Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", null) as string ?? string.Empty;
            }
            foreach (var path in new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" })
            {
                if (File.Exists(path)) return File.ReadAllText(path).Trim();
            }
        }
        catch
        {
            // Without a machine id the hash rests on the machine name alone.
        }
        return string.Empty;
    }

    private bool TryBuildLicense(string key, DateTime? activatedDate, out LicenseInfo info, out string message)
    {
        var result = LicenseValidator.ValidateKey(key, GetHardwareId());
        message = result.Message;
        info = FreeLicense();
        if (!result.IsValid) return false;

        info = new LicenseInfo
        {
            IsActive = true,
            Tier = LicenseTier.PremiumAdmin,
            Scope = result.Scope,
            LicenseKey = key.Trim(),
            RegisteredTo = result.UserName,
            HardwareId = GetHardwareId(),
            ActivatedDate = activatedDate,
            StatusMessage = result.Message
        };
        return true;
    }

    private LicenseInfo FreeLicense() => new LicenseInfo { Tier = LicenseTier.Free, HardwareId = GetHardwareId() };

    private class StoredLicense
    {
        public string LicenseKey { get; set; } = string.Empty;
        public DateTime? ActivatedDate { get; set; }
    }
}
