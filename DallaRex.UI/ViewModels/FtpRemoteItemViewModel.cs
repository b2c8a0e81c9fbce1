/*
 * Exposes one FtpRemoteItem read-only for display: each property forwards to Model on every read,
 * and no change notifications are raised here, so bindings only show model changes when they read
 * again.
 */
namespace DallaRex.UI.ViewModels;

/// <summary>
/// ViewModel pentru un item de remote FTP.
/// </summary>
public class FtpRemoteItemViewModel : Common.ViewModelBase {
    public Services.Backup.FtpRemoteItem Model { get; }

    public string Name => Model.Name;
    public string FullPath => Model.FullPath;
    public string RelativePath => Model.RelativePath;
    public bool IsDirectory => Model.IsDirectory;
    public long Size => Model.Size;
    public string FormattedSize => Model.FormattedSize;
    public string FormattedDate => Model.FormattedDate;
    public string IconKind => Model.IconKind;
    public string ItemType => Model.ItemType;

    public FtpRemoteItemViewModel(Services.Backup.FtpRemoteItem model) {
        Model = model;
    }
}
