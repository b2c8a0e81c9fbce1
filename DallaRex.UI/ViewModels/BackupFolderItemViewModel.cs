/*
 * Wraps one backup folder entry as bindable state and converts it to and from the service-layer
 * BackupFolderItem. Each setter goes through SetField, so edits reach bindings, and ToModel and
 * FromModel copy the same six fields in both directions.
 */
using DallaRex.UI.Common;
using DallaRex.Services.Backup;

namespace DallaRex.UI.ViewModels;

/// <summary>
/// Un item de foldere pentru sincronizare cloud/remote.
/// </summary>
public class BackupFolderItemViewModel : ViewModelBase {
    /// <summary>
    /// Format "N" gives 32 hex digits without hyphens, so each new item starts with a unique Id.
    /// </summary>
    private string _id = Guid.NewGuid().ToString("N");
    public string Id { get => _id; set => SetField(ref _id, value); }
    
    private string _name = "Folder Sincronizat";
    public string Name { get => _name; set => SetField(ref _name, value); }
    
    private string _localPath = "";
    public string LocalPath { get => _localPath; set => SetField(ref _localPath, value); }
    
    private string _remotePath = "/";
    public string RemotePath { get => _remotePath; set => SetField(ref _remotePath, value); }
    
    private string _syncMode = "download_only";
    public string SyncMode { get => _syncMode; set => SetField(ref _syncMode, value); }
    
    private bool _isEnabled = true;
    public bool IsEnabled { get => _isEnabled; set => SetField(ref _isEnabled, value); }
    
    /// <summary>
    /// The choices offered for SyncMode; the setter does not check values against this list.
    /// </summary>
    public string[] SyncModeOptions { get; } = { "twoway", "upload_only", "download_only" };
    
    public BackupFolderItem ToModel() => new() {
        Id = Id,
        Name = Name,
        LocalPath = LocalPath,
        RemotePath = RemotePath,
        SyncMode = SyncMode,
        IsEnabled = IsEnabled
    };
    
    /// <summary>
    /// The initializer runs after the field defaults, so item.Id replaces the generated Id.
    /// </summary>
    public static BackupFolderItemViewModel FromModel(BackupFolderItem item) => new() {
        Id = item.Id,
        Name = item.Name,
        LocalPath = item.LocalPath,
        RemotePath = item.RemotePath,
        SyncMode = item.SyncMode,
        IsEnabled = item.IsEnabled
    };
}
