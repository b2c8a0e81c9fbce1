using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using DallaRex.Services.Common;

namespace DallaRex.Services.Backup;

/// <summary>FTP backup settings, kept as JSON in <see cref="ConfigDirectory"/>.</summary>
public class BackupConfig
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    /// <summary>Folder of the config, the backup log and the kept versions; tests point it elsewhere.</summary>
    public static string ConfigDirectory { get; set; } = AppDataFolder.Default;

    private static string ConfigFilePath => Path.Combine(ConfigDirectory, "backup_config.json");

    public string Host { get; set; } = "";
    public int Port { get; set; } = 21;
    public string Username { get; set; } = "";
    public string Password { get; set; } = "";
    public string RemoteDir { get; set; } = "/";
    public bool UseTls { get; set; } = true;
    public bool PassiveMode { get; set; } = true;
    /// <summary>Connection and read timeout in seconds.</summary>
    public int Timeout { get; set; } = 30;
    public string LocalDir { get; set; } = "";
    /// <summary>"twoway", "upload_only" or "download_only"; used when SyncFolders is empty.</summary>
    public string SyncMode { get; set; } = "download_only";
    public int CheckIntervalSeconds { get; set; } = 60;
    public bool Autostart { get; set; } = true;
    public bool StartMinimized { get; set; } = true;
    /// <summary>Wildcards (* and ?) matched against file and folder names.</summary>
    public List<string> IgnorePatterns { get; set; } = new() { "*.tmp", "~$*", "Thumbs.db", "desktop.ini" };
    public bool EnableVersioning { get; set; } = true;
    public int MaxVersionsPerFile { get; set; } = 5;
    public bool EnableScheduledBackup { get; set; }
    /// <summary>"HH:mm", local time.</summary>
    public string ScheduledBackupTime { get; set; } = "20:00";
    /// <summary>Transfer limit in KB/s; 0 means none.</summary>
    public int BandwidthLimitKbps { get; set; }
    public bool AutoSync { get; set; } = true;
    public List<BackupFolderItem> SyncFolders { get; set; } = new();
    public bool AdminLocked { get; set; }

    /// <summary>The saved config, or the defaults when there is none or it cannot be read.</summary>
    public static BackupConfig Load()
    {
        try
        {
            if (File.Exists(ConfigFilePath))
                return JsonSerializer.Deserialize<BackupConfig>(File.ReadAllText(ConfigFilePath)) ?? new BackupConfig();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // An unreadable config falls back to the defaults.
        }
        return new BackupConfig();
    }

    public void Save()
    {
        Directory.CreateDirectory(ConfigDirectory);
        File.WriteAllText(ConfigFilePath, JsonSerializer.Serialize(this, JsonOptions));
    }

    /// <summary>The backup log file; its folder is created so the file can be opened or written.</summary>
    public static string GetLogFilePath()
    {
        Directory.CreateDirectory(ConfigDirectory);
        return Path.Combine(ConfigDirectory, "backup_sync.log");
    }
}
