using System;
using Microsoft.Win32;

namespace DallaRex.Services.Security;

/// <summary>
/// Sets the USB mass-storage driver's start type: HKLM\SYSTEM\CurrentControlSet\Services\USBSTOR
/// Start 4 blocks it, 3 allows it. Windows only; elsewhere it reports a failure.
/// </summary>
public class UsbStorageBlockerService : IUsbStorageBlockerService
{
    private const string UsbStorKey = @"SYSTEM\CurrentControlSet\Services\USBSTOR";

    public (bool Success, string Message) SetUsbStorageBlocked(bool blocked)
    {
        if (!OperatingSystem.IsWindows())
            return (false, "Blocarea stick-urilor USB este disponibilă doar pe Windows.");
        try
        {
            using var key = Registry.LocalMachine.CreateSubKey(UsbStorKey, true);
            key.SetValue("Start", blocked ? 4 : 3, RegistryValueKind.DWord);
            return (true, blocked ? "Stick-urile USB de stocare au fost blocate." : "Stick-urile USB de stocare au fost deblocate.");
        }
        catch (Exception ex)
        {
            return (false, $"Nu s-a putut modifica politica USB (sunt necesare drepturi de administrator): {ex.Message}");
        }
    }

    public bool QueryCurrentStatus()
    {
        if (!OperatingSystem.IsWindows()) return false;
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(UsbStorKey);
            return key?.GetValue("Start") is int start && start == 4;
        }
        catch
        {
            return false;
        }
    }
}
