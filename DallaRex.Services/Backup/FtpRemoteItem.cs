using System.IO;

namespace DallaRex.Services.Backup;

/// <summary>A file or folder listed on the FTP server.</summary>
public class FtpRemoteItem
{
    public string Name { get; init; } = "";
    public string FullPath { get; init; } = "";
    /// <summary>The path below the configured RemoteDir.</summary>
    public string RelativePath { get; init; } = "";
    public bool IsDirectory { get; init; }
    public long Size { get; init; }
    public string FormattedDate { get; init; } = "";

    public string FormattedSize => IsDirectory ? "" : FtpBackupSyncService.FormatSize(Size);
    public string IconKind => IsDirectory ? "📁" : "📄";

    public string ItemType
    {
        get
        {
            if (IsDirectory) return "Folder";
            string ext = Path.GetExtension(Name).TrimStart('.');
            return ext.Length == 0 ? "Fișier" : "Fișier " + ext.ToUpperInvariant();
        }
    }
}
