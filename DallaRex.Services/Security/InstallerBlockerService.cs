using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using DallaRex.Core.Models;

namespace DallaRex.Services.Security;

/// <summary>
/// While enabled, checks the running processes every second and ends those with an installer's
/// name (msiexec, setup*, *install*). The project's own processes and Windows' own servicing
/// processes are never touched, and nothing is ended while an upgrade of the app is in progress.
/// </summary>
public class InstallerBlockerService : IInstallerBlockerService
{
    private const int MaxEvents = 100;
    private static readonly string[] OwnProcessNames = { "DallaRex", "DallaRexUpdater" };
    /// <summary>Windows Update and Store servicing processes whose names hold "install".</summary>
    private static readonly string[] WindowsProcessNames = { "TrustedInstaller", "InstallAgent", "InstallAgentUserBroker" };

    private readonly object _lock = new();
    private readonly List<BlockedEventInfo> _events = new();
    private readonly string _upgradeFlagFile;
    private Timer? _timer;
    private int _blockedCount;

    /// <summary>Set while the app itself is being upgraded or shut down by its installer.</summary>
    public static bool IsUpgradeInProgress { get; set; }

    public bool IsEnabled => _timer != null;
    public int BlockedCount => _blockedCount;
    public IReadOnlyList<BlockedEventInfo> RecentEvents
    {
        get { lock (_lock) return _events.ToList(); }
    }

    public event EventHandler<BlockedEventInfo>? InstallerBlocked;
    public event EventHandler<bool>? StateChanged;

    /// <param name="upgradeFlagFile">The flag the updater writes while it runs.</param>
    public InstallerBlockerService(string? upgradeFlagFile = null)
    {
        _upgradeFlagFile = upgradeFlagFile ?? Path.Combine(Path.GetTempPath(), "DallaRex_Update", "upgrade_in_progress.flag");
    }

    public void EnableProtection()
    {
        lock (_lock)
        {
            if (_timer != null) return;
            _timer = new Timer(_ => ScanProcesses(), null, TimeSpan.Zero, TimeSpan.FromSeconds(1));
        }
        StateChanged?.Invoke(this, true);
    }

    public void DisableProtection()
    {
        lock (_lock)
        {
            if (_timer == null) return;
            _timer.Dispose();
            _timer = null;
        }
        StateChanged?.Invoke(this, false);
    }

    public void ClearHistory()
    {
        lock (_lock)
        {
            _events.Clear();
            _blockedCount = 0;
        }
    }

    private static bool IsInstallerName(string name)
    {
        string n = name.ToLowerInvariant();
        return n == "msiexec" || n.StartsWith("setup") || n.Contains("install");
    }

    private void ScanProcesses()
    {
        if (IsUpgradeInProgress || File.Exists(_upgradeFlagFile)) return;

        foreach (var process in Process.GetProcesses())
        {
            using (process)
            {
                try
                {
                    string name = process.ProcessName;
                    if (process.Id == Environment.ProcessId || !IsInstallerName(name) ||
                        OwnProcessNames.Concat(WindowsProcessNames).Any(own => name.Equals(own, StringComparison.OrdinalIgnoreCase)))
                    {
                        continue;
                    }

                    string path = string.Empty;
                    try { path = process.MainModule?.FileName ?? string.Empty; } catch { }

                    process.Kill(entireProcessTree: true);
                    Record(new BlockedEventInfo
                    {
                        Timestamp = DateTime.Now,
                        ProcessName = name,
                        Details = $"Instalare blocată și oprită forțat (PID {process.Id}) {path}".TrimEnd()
                    });
                }
                catch
                {
                    // The process ended on its own or cannot be touched; the next scan retries.
                }
            }
        }
    }

    private void Record(BlockedEventInfo info)
    {
        lock (_lock)
        {
            _events.Insert(0, info);
            if (_events.Count > MaxEvents) _events.RemoveAt(_events.Count - 1);
            _blockedCount++;
        }
        InstallerBlocked?.Invoke(this, info);
    }
}
