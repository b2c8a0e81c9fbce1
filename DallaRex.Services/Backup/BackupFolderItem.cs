using System;

namespace DallaRex.Services.Backup;

/// <summary>One local folder synced with a remote folder in its own mode.</summary>
public class BackupFolderItem
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public string LocalPath { get; set; } = "";
    public string RemotePath { get; set; } = "/";
    /// <summary>"twoway", "upload_only" or "download_only".</summary>
    public string SyncMode { get; set; } = "download_only";
    public bool IsEnabled { get; set; } = true;
}
