using System;
using Microsoft.Win32;

namespace DallaRex.Services.Security;

/// <summary>
/// Current-user policies: ...\Policies\System DisableTaskMgr and ...\Policies\Explorer
/// NoControlPanel, set to 1 to block and removed to allow. Windows only.
/// </summary>
public class SystemRestrictionService : ISystemRestrictionService
{
    private const string SystemPolicies = @"Software\Microsoft\Windows\CurrentVersion\Policies\System";
    private const string ExplorerPolicies = @"Software\Microsoft\Windows\CurrentVersion\Policies\Explorer";

    public void ApplyAllRestrictions(bool blocked)
    {
        SetTaskManagerBlocked(blocked);
        SetControlPanelBlocked(blocked);
    }

    public (bool Success, string Message) SetTaskManagerBlocked(bool blocked) =>
        SetPolicy(SystemPolicies, "DisableTaskMgr", blocked, "Task Manager");

    public (bool Success, string Message) SetControlPanelBlocked(bool blocked) =>
        SetPolicy(ExplorerPolicies, "NoControlPanel", blocked, "Panoul de Control");

    public bool QueryTaskManagerStatus() => QueryPolicy(SystemPolicies, "DisableTaskMgr");

    public bool QueryControlPanelStatus() => QueryPolicy(ExplorerPolicies, "NoControlPanel");

    private static (bool Success, string Message) SetPolicy(string keyPath, string valueName, bool blocked, string label)
    {
        if (!OperatingSystem.IsWindows())
            return (false, $"Restricția pentru {label} este disponibilă doar pe Windows.");
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(keyPath, true);
            if (blocked)
                key.SetValue(valueName, 1, RegistryValueKind.DWord);
            else
                key.DeleteValue(valueName, false);
            return (true, blocked ? $"{label} a fost blocat." : $"{label} a fost deblocat.");
        }
        catch (Exception ex)
        {
            return (false, $"Nu s-a putut modifica restricția pentru {label}: {ex.Message}");
        }
    }

    private static bool QueryPolicy(string keyPath, string valueName)
    {
        if (!OperatingSystem.IsWindows()) return false;
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(keyPath);
            return key?.GetValue(valueName) is int value && value == 1;
        }
        catch
        {
            return false;
        }
    }
}
