/*
 * Backs a WPF backup screen by wrapping one FtpBackupSyncService created in the constructor,
 * copying its configuration into bindable string and bool fields, and writing edits back through
 * SaveConfig. Service events are marshalled through the application dispatcher into status,
 * progress, statistics and log text. A cloud browser lists remote FTP directories into CloudItems
 * and downloads single files or whole folders, reporting progress as it goes. Folder pickers, save
 * dialogs and message boxes are opened directly from here. Busy flags re-trigger command
 * CanExecute checks, and the admin lock plus the premium licence decide whether FTP credentials
 * can be edited or shown.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using DallaRex.UI.Common;
using DallaRex.Services.Backup;
using DallaRex.Services.Logging;
using DallaRex.Services.Security;

namespace DallaRex.UI.ViewModels;

/// <summary>
/// View model for the backup, settings and cloud-browser views; all persisted state lives in the
/// sync service's Config, and the fields below are editable copies that only reach the config when
/// one of the save methods runs.
/// </summary>
public class BackupViewModel : ViewModelBase
{
    /// <summary>
    /// Optional; every log call goes through the null-conditional operator, so a missing logger
    /// just drops the message.
    /// </summary>
    private readonly IAppLogger? _logger;
    /// <summary>
    /// Optional; when null, premium is treated as inactive, so an admin-locked config can be
    /// neither edited nor shown.
    /// </summary>
    private readonly ILicenseService? _licenseService;
    /// <summary>
    /// Owned by this view model and built in the constructor. Sync, listing, downloads, logs and
    /// config persistence all go through this one instance.
    /// </summary>
    private readonly FtpBackupSyncService _syncService;

    // Backing fields for statistics & status
    private string _statusText = "Pregătit";
    /// <summary>
    /// Status category from the service ("syncing", "success", "error", "warning"); any other
    /// value, including this initial one, falls to the default brush.
    /// </summary>
    private string _statusType = "neutral";
    private double _transferProgress = 0;
    private string _syncedFilesText = "Fișiere sincronizate: 0";
    private string _lastSyncText = "Ultima sincronizare: Niciodată";
    private string _transferText = "Niciun transfer în curs";
    private bool _isAutoSync = true;
    private string _logsText = "";

    // Backing fields for configuration (bound to UI)
    private string _host = "";
    private string _port = "21";
    private string _username = "";
    private string _password = "";
    private bool _isPasswordVisible;
    private string _remoteDir = "/";
    private bool _useTls = true;
    private bool _passiveMode = true;
    private bool _isFtpTesting = false;
    private string _ftpTestMessage = "";
    private bool _isFtpSuccess = false;

    /// <summary>
    /// Legacy single-folder path. SaveFolders overwrites it with the first enabled folder's path
    /// whenever the folder list is saved.
    /// </summary>
    private string _localDir = "";
    /// <summary>
    /// Must hold one of SyncModeOptions to match a list entry; SyncModeDisplay still shows unknown
    /// values verbatim.
    /// </summary>
    private string _selectedSyncMode = "download_only";
    /// <summary>
    /// Choices offered for the sync-mode selector. The same three strings are matched in
    /// SyncModeDisplay.
    /// </summary>
    public string[] SyncModeOptions { get; } = new[] { "twoway", "upload_only", "download_only" };
    /// <summary>
    /// Kept as text for the text box and parsed only in SaveAllSettings, where invalid or small
    /// values are replaced.
    /// </summary>
    private string _checkIntervalSeconds = "60";
    private bool _autostart = true;
    private bool _startMinimized = true;
    private string _ignorePatterns = "";

    /// <summary>
    /// Versioning flag and per-file limit; the limit stays text until SaveAllSettings parses it and
    /// falls back to 5.
    /// </summary>
    private bool _enableVersioning = true;
    private string _maxVersionsPerFile = "5";

    /// <summary>
    /// Scheduled-backup time is kept as free text. Only blank input is replaced by "20:00", and the
    /// format is not checked here.
    /// </summary>
    private bool _enableScheduledBackup = false;
    private string _scheduledBackupTime = "20:00";
    /// <summary>
    /// Parsed in SaveAllSettings, where negatives and non-numbers become 0.
    /// </summary>
    private string _bandwidthLimitKbps = "0";

    /// <summary>
    /// Editable multi-folder list. It is rebuilt from the config on load, and SaveFolders writes it
    /// back after each add, remove or browse.
    /// </summary>
    public ObservableCollection<BackupFolderItemViewModel> SyncFolders { get; } = new();

    /// <summary>
    /// Raised on the UI thread after the service reports a finished sync, carrying the processed
    /// file count and a ready-made message.
    /// </summary>
    public event Action<int, string>? SyncCompletedNotification;

    private string _settingsSaveMessage = "";

    // Cloud browser collection
    public ObservableCollection<FtpRemoteItemViewModel> CloudItems { get; } = new();

    // Backing fields for Cloud FTP Browser
    private string _currentCloudPath = "/";
    private bool _isLoadingCloud = false;
    private string _cloudStatusMessage = "Gata pentru explorare fișiere pe cloud";
    private string _cloudSearchQuery = "";
    private FtpRemoteItemViewModel? _selectedCloudItem = null;
    private bool _isCloudDownloading = false;
    private string _cloudDownloadStatus = "";
    private double _cloudDownloadPercent = 0;
    private string _cloudDownloadCurrentFile = "";

    /// <summary>
    /// Both dependencies may be null. The service is built here rather than injected, so each view
    /// model has its own sync service and config copy.
    /// </summary>
    public BackupViewModel(IAppLogger? logger = null, ILicenseService? licenseService = null)
    {
        // Event handlers below use Application.Current?.Dispatcher.Invoke; with no running
        // Application the null-conditional skips the update entirely.
        _logger = logger;
        _licenseService = licenseService;
        // The service must exist before the event subscriptions and LoadFieldsFromConfig, which
        // both read it.
        _syncService = new FtpBackupSyncService(logger);

        // Subscribe to sync service events to update the UI
        _syncService.StatusChanged += (msg, type) => Application.Current?.Dispatcher.Invoke(() =>
        {
            // IsSyncing reads straight from the service and has no backing field, so it is
            // re-announced on every status change and the Sync/Stop commands re-evaluate their
            // CanExecute.
            StatusText = msg;
            StatusType = type;
            OnPropertyChanged(nameof(IsSyncing));
            CommandManager.InvalidateRequerySuggested();
        });

        // Progress arrives as a file name plus byte counts. An empty name or a zero total means no
        // active transfer and resets the bar.
        _syncService.ProgressChanged += (fileName, current, total) => Application.Current?.Dispatcher.Invoke(() =>
        {
            if (string.IsNullOrEmpty(fileName) || total == 0)
            {
                TransferText = "Niciun transfer activ";
                TransferProgress = 0;
            }
            else
            {
                // Example: current 512, total 2048 gives 25.0; the value is clamped to 0..100 for
                // the bar, while the text shows the unclamped percent cast to int.
                double percent = total > 0 ? ((double)current / total * 100.0) : 0;
                TransferProgress = Math.Min(100, Math.Max(0, percent));
                TransferText = $"Transfer: {Path.GetFileName(fileName)} ({FtpBackupSyncService.FormatSize(current)} / {FtpBackupSyncService.FormatSize(total)}) - {(int)percent}%";
            }
        });

        _syncService.StatsChanged += () => Application.Current?.Dispatcher.Invoke(() =>
        {
            // Both lines are read from the service at event time, because the event carries no
            // data.
            SyncedFilesText = $"Fișiere sincronizate: {_syncService.SyncedFilesCount}";
            LastSyncText = $"Ultima sincronizare: {_syncService.LastSyncTime}";
        });

        _syncService.LogAdded += (entry) => Application.Current?.Dispatcher.Invoke(() =>
        {
            // New entries go to the top of LogsText through AppendLogText, which also caps its
            // length.
            AppendLogText(entry.ToString());
        });

        _syncService.SyncCompleted += (count, bytes) => Application.Current?.Dispatcher.Invoke(() =>
        {
            // The byte total passed by the event is not part of the message; only the file count
            // appears.
            string msg = $"Sincronizarea s-a încheiat cu succes ({count} fișiere procesate).";
            SyncCompletedNotification?.Invoke(count, msg);
        });

        // Fields must be filled before the commands are built, because some CanExecute predicates
        // (for example CanEditFtpCredentials) read config-derived state.
        LoadFieldsFromConfig();

        // A licence change can flip premium, so every property that depends on IsPremiumActive is
        // re-announced.
        if (_licenseService != null)
        {
            _licenseService.LicenseStatusChanged += (_, _) => Application.Current?.Dispatcher.Invoke(() =>
            {
                OnPropertyChanged(nameof(CanEditFtpCredentials));
                OnPropertyChanged(nameof(IsPasswordMasked));
                OnPropertyChanged(nameof(PasswordDisplay));
                OnPropertyChanged(nameof(AdminLockedNotice));
            });
        }

        // Commands
        SyncNowCommand = new RelayCommand(async () => await SyncNowAsync(), () => !IsSyncing);
        // Sync and Stop are mutually exclusive through IsSyncing. Their enabled state refreshes
        // only when the requery is triggered from the status handler or from SyncNowAsync and
        // StopSync.
        StopSyncCommand = new RelayCommand(StopSync, () => IsSyncing);
        OpenLocalFolderCommand = new RelayCommand(OpenLocalFolder);
        ClearLogsCommand = new RelayCommand(ClearLogs);
        OpenLogFileCommand = new RelayCommand(OpenLogFile);
        TestFtpCommand = new RelayCommand(async () => await TestFtpAsync(), () => !IsFtpTesting);
        // The save command is disabled when the admin lock applies and premium is not active,
        // which is the same condition as IsPasswordMasked.
        SaveFtpCommand = new RelayCommand(SaveFtpSettings, () => CanEditFtpCredentials);
        BrowseLocalFolderCommand = new RelayCommand(BrowseLocalFolder);
        SaveAllSettingsCommand = new RelayCommand(SaveAllSettings);
        OpenWebsiteCommand = new RelayCommand(() => OpenUrl("https://developer.example"));
        SendEmailCommand = new RelayCommand(() => OpenUrl("mailto:contact@developer.example"));
        OpenLocalBackupFolderCommand = new RelayCommand(OpenLocalBackupFolder);
        // The toggle is disabled while the password is masked, and the inner check repeats that
        // guard in case Execute is called directly.
        TogglePasswordVisibilityCommand = new RelayCommand(() =>
       {
           if (!IsPasswordMasked)
               IsPasswordVisible = !IsPasswordVisible;
       }, () => !IsPasswordMasked);
        AddFolderCommand = new RelayCommand(AddFolder);
        // The command parameter is the folder row; a parameter of any other type becomes null and
        // is ignored by RemoveFolder.
        RemoveFolderCommand = new RelayCommand(param => RemoveFolder(param as BackupFolderItemViewModel));
        BrowseFolderItemCommand = new RelayCommand(param => BrowseFolderItem(param as BackupFolderItemViewModel));
        SaveFoldersCommand = new RelayCommand(SaveFolders);

        // Cloud Explorer Commands
        RefreshCloudCommand = new RelayCommand(async () => await RefreshCloudDirectoryAsync(), () => !IsLoadingCloud && !IsCloudDownloading);
        // The cloud navigation and download commands are blocked while a listing or download is
        // running, so two FTP operations are never started from this screen at once.
        NavigateCloudUpCommand = new RelayCommand(async () => await NavigateCloudUpAsync(), () => !IsLoadingCloud && !IsCloudDownloading && CanNavigateCloudUp);
        // No CanExecute here: the double-click action is allowed even while busy, and the called
        // methods rely on their own null checks.
        NavigateToCloudItemCommand = new RelayCommand(async param => await HandleItemActionAsync(param as FtpRemoteItemViewModel));
        DownloadSelectedCloudItemCommand = new RelayCommand(async () => await DownloadSelectedCloudItemAsync(false), () => SelectedCloudItem != null && !IsCloudDownloading);
        DownloadSelectedToLocalBackupCommand = new RelayCommand(async () => await DownloadSelectedCloudItemAsync(true), () => SelectedCloudItem != null && !IsCloudDownloading);
        DownloadCurrentFolderCommand = new RelayCommand(async () => await DownloadCurrentFolderAsync(), () => !IsLoadingCloud && !IsCloudDownloading);

        // Initial log text is built from the service's recent-log buffer; live entries are then
        // prepended by the LogAdded handler.
        RefreshLogText();
    }

    /// <summary>
    /// Re-reads config from the service, rebuilds all fields and logs, and re-announces the
    /// lock-dependent properties. The method has no real asynchronous work and finishes
    /// synchronously.
    /// </summary>
    public async Task InitializeAsync()
    {
        _syncService.ReloadConfig();
        LoadFieldsFromConfig();
        RefreshLogText();
        OnPropertyChanged(nameof(IsAdminLocked));
        OnPropertyChanged(nameof(CanEditFtpCredentials));
        OnPropertyChanged(nameof(IsPasswordMasked));
        OnPropertyChanged(nameof(PasswordDisplay));
        await Task.CompletedTask;
    }

    /// <summary>
    /// Writes backing fields directly instead of using the setters. This matters for IsAutoSync,
    /// whose setter saves the config, so loading never triggers a save; the empty-name notification
    /// at the end refreshes every binding instead.
    /// </summary>
    private void LoadFieldsFromConfig()
    {
        var cfg = _syncService.Config;
        _host = cfg.Host;
        _port = cfg.Port.ToString();
        _username = cfg.Username;
        _password = cfg.Password;
        _remoteDir = cfg.RemoteDir;
        _useTls = cfg.UseTls;
        _passiveMode = cfg.PassiveMode;
        _localDir = cfg.LocalDir;
        _selectedSyncMode = cfg.SyncMode;
        _checkIntervalSeconds = cfg.CheckIntervalSeconds.ToString();
        _autostart = cfg.Autostart;
        _startMinimized = cfg.StartMinimized;
        // Patterns are joined with ", " for editing. SaveAllSettings splits them again on commas
        // and semicolons.
        _ignorePatterns = string.Join(", ", cfg.IgnorePatterns);
        _enableVersioning = cfg.EnableVersioning;
        _maxVersionsPerFile = cfg.MaxVersionsPerFile.ToString();
        _enableScheduledBackup = cfg.EnableScheduledBackup;
        // A blank stored time is shown as "20:00", matching the fallback used when saving.
        _scheduledBackupTime = string.IsNullOrWhiteSpace(cfg.ScheduledBackupTime) ? "20:00" : cfg.ScheduledBackupTime;
        _bandwidthLimitKbps = cfg.BandwidthLimitKbps.ToString();
        _isAutoSync = cfg.AutoSync;

        // The collection is cleared and refilled rather than replaced, because SyncFolders is a
        // get-only property bound by the view.
        SyncFolders.Clear();
        if (cfg.SyncFolders != null)
        {
            foreach (var f in cfg.SyncFolders)
                SyncFolders.Add(BackupFolderItemViewModel.FromModel(f));
        }
        
        // Notify display string binds
        OnPropertyChanged(string.Empty);
    }

    // ── Stats & Status Properties ──────────────────────────────────────────

    public string StatusText { get => _statusText; set => SetField(ref _statusText, value); }
    /// <summary>
    /// A type change also changes both derived brush strings, so they are re-announced only when
    /// SetField reports a change.
    /// </summary>
    public string StatusType
    {
        get => _statusType;
        set
        {
            if (SetField(ref _statusType, value))
            {
                OnPropertyChanged(nameof(StatusBorderBrush));
                OnPropertyChanged(nameof(StatusTextBrush));
            }
        }
    }

    /// <summary>
    /// Maps the status type to a border colour string. Unknown types, including the initial
    /// "neutral", use the last arm.
    /// </summary>
    public string StatusBorderBrush => StatusType switch
    {
        "syncing" => "#38BDF8",
        "success" => "#10B981",
        "error" => "#EF4444",
        "warning" => "#F59E0B",
        _ => "#0284C7"
    };

    /// <summary>
    /// Text colour counterpart of StatusBorderBrush, with the same keys and the same default arm.
    /// </summary>
    public string StatusTextBrush => StatusType switch
    {
        "syncing" => "#38BDF8",
        "success" => "#34D399",
        "error" => "#F87171",
        "warning" => "#FBBF24",
        _ => "#E2E8F0"
    };

    public string SyncedFilesText { get => _syncedFilesText; set => SetField(ref _syncedFilesText, value); }
    public string LastSyncText { get => _lastSyncText; set => SetField(ref _lastSyncText, value); }
    /// <summary>
    /// Read through to the service on every access, so it is only as fresh as the last
    /// OnPropertyChanged raised for it.
    /// </summary>
    public bool IsSyncing => _syncService.IsSyncing;

    public double TransferProgress
    {
        get => _transferProgress;
        set => SetField(ref _transferProgress, value);
    }
    public string TransferText { get => _transferText; set => SetField(ref _transferText, value); }
    /// <summary>
    /// With several folders it lists the names of enabled ones only (the count still includes
    /// disabled ones); with one it shows that folder's path; with none it falls back to the legacy
    /// LocalDir.
    /// </summary>
    public string LocalPathDisplay => SyncFolders.Count > 1 ? $"Local: {SyncFolders.Count} foldere configurate ({string.Join(", ", SyncFolders.Where(f => f.IsEnabled).Select(f => f.Name))})" : SyncFolders.Count == 1 ? $"Local: {SyncFolders[0].LocalPath}" : $"Local: {LocalDir}";
    public string FtpPathDisplay => $"FTP: {Host}:{Port}{RemoteDir}";
    /// <summary>
    /// With more than one folder each folder has its own mode, so the global SelectedSyncMode is
    /// not shown.
    /// </summary>
    public string SyncModeDisplay => SyncFolders.Count > 1 ? "Mod: Configurat individual pe fiecare folder" : SelectedSyncMode switch
    {
        "twoway" => "Mod: Bidirecțional (Google Drive)",
        "upload_only" => "Mod: Doar Încărcare (PC -> Server)",
        "download_only" => "Mod: Doar Descărcare (Server -> PC)",
        _ => "Mod: " + SelectedSyncMode
    };
    // ── Dashboard & Logs Properties ────────────────────────────────────────

    public bool IsAutoSync
    {
        // Unlike the other settings, this toggle is persisted at once instead of waiting for
        // SaveAllSettings.
        get => _isAutoSync;
        set
        {
            // The write happens only on a real change, and the whole live config object is saved,
            // so any other unsaved edits already made to the same object are saved too.
            if (SetField(ref _isAutoSync, value))
            {
                // Actualizam configul direct la schimbarea toggle-ului din dashboard
                _syncService.Config.AutoSync = value;
                _syncService.SaveConfig(_syncService.Config);
            }
        }
    }
    public string LogsText { get => _logsText; set => SetField(ref _logsText, value); }

    private void AppendLogText(string line)
    {
        // Newest line first. Once the text passes 50000 characters it is cut to the first 40000,
        // which drops the oldest lines and can cut the last kept line mid-way.
        LogsText = line + Environment.NewLine + LogsText;
        // Keep logs view responsive
        if (LogsText.Length > 50000) LogsText = LogsText.Substring(0, 40000);
    }

    /// <summary>
    /// Rebuilds the log view from the service's recent entries, replacing whatever was prepended
    /// before.
    /// </summary>
    private void RefreshLogText()
    {
        var sb = new System.Text.StringBuilder();
        foreach (var entry in _syncService.GetRecentLogs())
        {
            sb.AppendLine(entry.ToString());
        }
        LogsText = sb.ToString();
    }

    /// <summary>
    /// Clears both the service's buffer and the text here, so a later RefreshLogText does not bring
    /// the entries back.
    /// </summary>
    private void ClearLogs()
    {
        _syncService.ClearLogs();
        LogsText = "";
    }

    /// <summary>
    /// The log file is created empty if missing, so the shell always has a file to open; any
    /// failure is only logged.
    /// </summary>
    private void OpenLogFile()
    {
        try
        {
            string logPath = BackupConfig.GetLogFilePath();
            if (!File.Exists(logPath))
            {
                File.WriteAllText(logPath, "");
            }
            Process.Start(new ProcessStartInfo { FileName = logPath, UseShellExecute = true });
        }
        catch (Exception ex)
        {
            _logger?.LogError("BackupViewModel", "OpenLog", ex, "Eroare deschidere log: " + ex.Message);
        }
    }

    // ── FTP Settings Properties ──────────────────────────────────────────

    public string Host { get => _host; set { if (SetField(ref _host, value)) OnPropertyChanged(nameof(FtpPathDisplay)); } }
    /// <summary>
    /// Host, Port and RemoteDir feed FtpPathDisplay, so each of their setters re-announces it.
    /// </summary>
    public string Port { get => _port; set { if (SetField(ref _port, value)) OnPropertyChanged(nameof(FtpPathDisplay)); } }
    public string Username { get => _username; set => SetField(ref _username, value); }
    /// <summary>
    /// PasswordDisplay derives from the password length, so it is re-announced on every change.
    /// </summary>
    public string Password { get => _password; set { if (SetField(ref _password, value)) OnPropertyChanged(nameof(PasswordDisplay)); } }

    /// <summary>
    /// Visibility affects the toggle icon, its tooltip and PasswordDisplay, and all three are
    /// re-announced.
    /// </summary>
    public bool IsPasswordVisible
    {
        get => _isPasswordVisible;
        set
        {
            if (SetField(ref _isPasswordVisible, value))
            {
                OnPropertyChanged(nameof(PasswordToggleIcon));
                OnPropertyChanged(nameof(PasswordToggleTooltip));
                OnPropertyChanged(nameof(PasswordDisplay));
            }
        }
    }
    /// <summary>
    /// Icon shown on the toggle: the eye when the password is visible, the lock otherwise.
    /// </summary>
    public string PasswordToggleIcon => _isPasswordVisible ? "👁️" : "🔒";
    public string PasswordToggleTooltip => _isPasswordVisible ? "Ascunde parola" : "Arată parola";
    public string RemoteDir { get => _remoteDir; set { if (SetField(ref _remoteDir, value)) OnPropertyChanged(nameof(FtpPathDisplay)); } }
    public bool UseTls { get => _useTls; set => SetField(ref _useTls, value); }
    public bool PassiveMode { get => _passiveMode; set => SetField(ref _passiveMode, value); }
    /// <summary>
    /// Drives TestFtpCommand's CanExecute, which prevents overlapping connection tests.
    /// </summary>
    public bool IsFtpTesting { get => _isFtpTesting; set => SetField(ref _isFtpTesting, value); }
    public string FtpTestMessage { get => _ftpTestMessage; set => SetField(ref _ftpTestMessage, value); }
    /// <summary>
    /// CloudStatusBadge reads this flag, so it is refreshed whenever a test result or a save
    /// changes it.
    /// </summary>
    public bool IsFtpSuccess { get => _isFtpSuccess; set { if (SetField(ref _isFtpSuccess, value)) OnPropertyChanged(nameof(CloudStatusBadge)); } }

    /// <summary>
    /// Read-only cloud display fields fall back to fixed placeholder text when the matching setting
    /// is blank.
    /// </summary>
    public string CloudServerDisplay => string.IsNullOrWhiteSpace(Host) ? "192.168.1.198:21" : Host + ":" + Port;
    public string CloudUsernameDisplay => string.IsNullOrWhiteSpace(Username) ? "pontaj" : Username;
    public string CloudRemoteDirDisplay => string.IsNullOrWhiteSpace(RemoteDir) ? "/" : RemoteDir;
    /// <summary>
    /// Both badge texts state a connected condition; only the wording differs with the last test or
    /// save result.
    /// </summary>
    public string CloudStatusBadge => IsFtpSuccess ? "🟢 CONECTAT LA SERVERUL DE BACKUP NAS" : "🟢 CONECTAT (CONFIGURAT CENTRALIZAT DIN CLOUD)";

    /// <summary>
    /// Runs on the UI thread: the service re-reads its config, the fields are reloaded from it, and
    /// the cloud display properties are re-announced. The new values come from the reload.
    /// </summary>
    public void ApplyCloudNasConfig(BackupConfig newCfg)
    {
        Application.Current?.Dispatcher.Invoke(() =>
        {
            // Aplicam configul direct in obiectul live de backup si o incarcam in UI binds
            _syncService.ReloadConfig();
            LoadFieldsFromConfig();
            OnPropertyChanged(nameof(CloudServerDisplay));
            OnPropertyChanged(nameof(CloudUsernameDisplay));
            OnPropertyChanged(nameof(CloudRemoteDirDisplay));
            OnPropertyChanged(nameof(CloudStatusBadge));
            OnPropertyChanged(nameof(FtpPathDisplay));
        });
    }

    // ── Sync Settings Properties ──────────────────────────────────────────

    public string LocalDir { get => _localDir; set { if (SetField(ref _localDir, value)) OnPropertyChanged(nameof(LocalPathDisplay)); } }
    /// <summary>
    /// Changing the mode only updates the display; it is persisted by SaveAllSettings or
    /// overwritten by SaveFolders.
    /// </summary>
    public string SelectedSyncMode { get => _selectedSyncMode; set { if (SetField(ref _selectedSyncMode, value)) OnPropertyChanged(nameof(SyncModeDisplay)); } }
    public string CheckIntervalSeconds { get => _checkIntervalSeconds; set => SetField(ref _checkIntervalSeconds, value); }
    public bool Autostart { get => _autostart; set => SetField(ref _autostart, value); }
    public bool StartMinimized { get => _startMinimized; set => SetField(ref _startMinimized, value); }
    public string IgnorePatterns { get => _ignorePatterns; set => SetField(ref _ignorePatterns, value); }

    // ── Versioning Settings Properties ───────────────────────────────────────

    public bool EnableVersioning { get => _enableVersioning; set => SetField(ref _enableVersioning, value); }
    public string MaxVersionsPerFile { get => _maxVersionsPerFile; set => SetField(ref _maxVersionsPerFile, value); }

    public bool EnableScheduledBackup { get => _enableScheduledBackup; set => SetField(ref _enableScheduledBackup, value); }
    public string ScheduledBackupTime { get => _scheduledBackupTime; set => SetField(ref _scheduledBackupTime, value); }
    public string BandwidthLimitKbps { get => _bandwidthLimitKbps; set => SetField(ref _bandwidthLimitKbps, value); }

    /// <summary>
    /// Exposes the shared service instance to other code, which then works on the same config and
    /// events as this view model.
    /// </summary>
    public FtpBackupSyncService SyncService => _syncService;

    /// <summary>
    /// Set after each save method completes; nothing here clears it.
    /// </summary>
    public string SettingsSaveMessage { get => _settingsSaveMessage; set => SetField(ref _settingsSaveMessage, value); }

    /// <summary>
    /// Administratorul a blocat modificarea credențialelor FTP.
    /// IP/user/pass/port/remote-dir rămân read-only dacă ea e true.
    /// </summary>
    public bool IsAdminLocked => _syncService.Config.AdminLocked;

    /// <summary>
    /// Userul poate modifica parametrii FTP dacă administratorul nu a blocat
    /// conexiunea sau dacă licența premium este activă.
    /// </summary>
    public bool CanEditFtpCredentials => !IsAdminLocked || (_licenseService?.IsPremiumActive ?? false);


    /// <summary>
    /// User-ul NU vede nici IP, nici user, nici parola
    /// când acestea provin din datele central administratorului.
    /// </summary>
    public bool IsPasswordMasked => IsAdminLocked && _licenseService?.IsPremiumActive != true;
    /// <summary>
    /// Textul afisat in PasswordBox când parola e mascată (admin-locked).
    /// Altfel afișează parola în clar doar dacă e setată ca vizibilă.
    /// </summary>
    public string PasswordDisplay
    {
        // Three outcomes: masked gives a fixed 12-dot string regardless of length, visible gives
        // the plain password, hidden gives dots.
        get
        {
            if (IsPasswordMasked)
                return "••••••••••••";
            // Hidden passwords show at least 8 dots. Example: "abc" gives 8 dots, while a
            // 12-character password gives 12.
            return IsPasswordVisible ? Password : new string('•', Math.Max(8, Password.Length));
        }
    }

    /// <summary>Banner descriptiv pentru user când conexiunea e locked.</summary>
    public string AdminLockedNotice
    {
        get
        {
            // Depends only on the admin lock, not on premium, so the banner still shows for
            // premium users who can edit.
            if (!IsAdminLocked) return "";
            return "⚠️ Parametrii de conexiune FTP sunt securizați și blocați de administrator. Conexiunea și parola nu pot fi modificate și nu sunt vizibile de la această stație de lucru.";
        }
    }


    // ── Commands ──────────────────────────────────────────────────────────

    public ICommand SyncNowCommand { get; }
    public ICommand StopSyncCommand { get; }
    public ICommand OpenLocalFolderCommand { get; }
    public ICommand ClearLogsCommand { get; }
    public ICommand OpenLogFileCommand { get; }
    public ICommand TestFtpCommand { get; }
    public ICommand SaveFtpCommand { get; }
    public ICommand BrowseLocalFolderCommand { get; }
    public ICommand SaveAllSettingsCommand { get; }
    public ICommand OpenWebsiteCommand { get; }
    public ICommand SendEmailCommand { get; }
    public ICommand OpenLocalBackupFolderCommand { get; }
    public ICommand TogglePasswordVisibilityCommand { get; }
    public ICommand AddFolderCommand { get; }
    public ICommand RemoveFolderCommand { get; }
    public ICommand BrowseFolderItemCommand { get; }
    public ICommand SaveFoldersCommand { get; }

    public ICommand RefreshCloudCommand { get; }
    public ICommand NavigateCloudUpCommand { get; }
    public ICommand NavigateToCloudItemCommand { get; }
    public ICommand DownloadSelectedCloudItemCommand { get; }
    public ICommand DownloadSelectedToLocalBackupCommand { get; }
    public ICommand DownloadCurrentFolderCommand { get; }

    // ── Cloud Browser Accessors ──────────────────────────────────────────

    public int SyncedFilesCount => _syncService.SyncedFilesCount;

    /// <summary>
    /// Converts each row back to its model, giving the caller a list that does not share row view
    /// models.
    /// </summary>
    public List<BackupFolderItem> GetConfigFoldersSnapshot() => SyncFolders.Select(f => f.ToModel()).ToList();

    /// <summary>
    /// Recomputed on every read as a case-insensitive substring match on Name. A blank or
    /// whitespace query returns CloudItems itself.
    /// </summary>
    public IEnumerable<FtpRemoteItemViewModel> FilteredCloudItems
    {
        get
        {
            if (string.IsNullOrWhiteSpace(_cloudSearchQuery))
                return CloudItems;
            return CloudItems.Where(i => i.Name.Contains(_cloudSearchQuery, StringComparison.OrdinalIgnoreCase));
        }
    }

    public string CurrentCloudPath
    {
        get => _currentCloudPath;
        set
        {
            // Parent navigation availability depends on the path, so it is re-announced with every
            // path change.
            if (SetField(ref _currentCloudPath, value))
            {
                OnPropertyChanged(nameof(CanNavigateCloudUp));
            }
        }
    }

    /// <summary>
    /// The root is "/", and "\\" and empty are treated the same way, so Up is disabled at the top.
    /// </summary>
    public bool CanNavigateCloudUp => !string.IsNullOrEmpty(CurrentCloudPath) && CurrentCloudPath != "/" && CurrentCloudPath != "\\";

    public FtpRemoteItemViewModel? SelectedCloudItem
    {
        get => _selectedCloudItem;
        set
        {
            // Download commands depend on a selection, so their CanExecute is re-evaluated when it
            // changes.
            if (SetField(ref _selectedCloudItem, value))
            {
                CommandManager.InvalidateRequerySuggested();
            }
        }
    }

    /// <summary>
    /// The loading and downloading setters re-query commands, because both flags gate the cloud
    /// commands.
    /// </summary>
    public bool IsLoadingCloud
    {
        get => _isLoadingCloud;
        set
        {
            if (SetField(ref _isLoadingCloud, value))
            {
                CommandManager.InvalidateRequerySuggested();
            }
        }
    }

    public string CloudStatusMessage
    {
        get => _cloudStatusMessage;
        set => SetField(ref _cloudStatusMessage, value);
    }

    public string CloudSearchQuery
    {
        get => _cloudSearchQuery;
        set
        {
            // FilteredCloudItems has no backing field, so the view only re-reads it when told
            // here.
            if (SetField(ref _cloudSearchQuery, value))
            {
                OnPropertyChanged(nameof(FilteredCloudItems));
            }
        }
    }

    public bool IsCloudDownloading
    {
        get => _isCloudDownloading;
        set
        {
            if (SetField(ref _isCloudDownloading, value))
            {
                CommandManager.InvalidateRequerySuggested();
            }
        }
    }

    public string CloudDownloadStatus
    {
        get => _cloudDownloadStatus;
        set => SetField(ref _cloudDownloadStatus, value);
    }

    public double CloudDownloadPercent
    {
        get => _cloudDownloadPercent;
        set => SetField(ref _cloudDownloadPercent, value);
    }

    public string CloudDownloadCurrentFile
    {
        get => _cloudDownloadCurrentFile;
        set => SetField(ref _cloudDownloadCurrentFile, value);
    }

    #region Async Implementations

    /// <summary>
    /// IsSyncing is re-announced before and after the run. The finally block keeps the Sync/Stop
    /// buttons correct even if RunSyncAsync throws, and the exception then propagates to the
    /// command.
    /// </summary>
    private async Task SyncNowAsync()
    {
        OnPropertyChanged(nameof(IsSyncing));
        CommandManager.InvalidateRequerySuggested();
        try
        {
            await _syncService.RunSyncAsync();
        }
        finally
        {
            OnPropertyChanged(nameof(IsSyncing));
            CommandManager.InvalidateRequerySuggested();
        }
    }

    /// <summary>
    /// Asks the service to stop and refreshes IsSyncing at once; the service's later status events
    /// refresh it again.
    /// </summary>
    public void StopSync()
    {
        _syncService.StopSync();
        OnPropertyChanged(nameof(IsSyncing));
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// Lists a remote directory into CloudItems. A null argument reuses CurrentCloudPath, and a
    /// blank path becomes "/".
    /// </summary>
    public async Task RefreshCloudDirectoryAsync(string? targetDir = null)
    {
        string target = targetDir ?? CurrentCloudPath;
        if (string.IsNullOrWhiteSpace(target)) target = "/";

        // The path is committed before the listing, so after a failure the breadcrumb shows the
        // target while CloudItems still holds the previous directory's entries.
        CurrentCloudPath = target;
        IsLoadingCloud = true;
        CloudStatusMessage = $"Se încarcă fișierele din directorul cloud '{target}'...";
        CommandManager.InvalidateRequerySuggested();

        try
        {
            var items = await _syncService.ListDirectoryAsync(target);
            // Items are cleared only after the listing succeeds, so an error never leaves an empty
            // view.
            CloudItems.Clear();

            foreach (var item in items)
            {
                CloudItems.Add(new FtpRemoteItemViewModel(item));
            }

            OnPropertyChanged(nameof(FilteredCloudItems));
            CloudStatusMessage = $"Găsite {items.Count} elemente în directorul '{target}' pe contul de utilizator '{Username}'.";
        }
        catch (Exception ex)
        {
            CloudStatusMessage = $"Eroare la accesarea directorului cloud: {ex.Message}";
            _logger?.LogError("BackupViewModel", "RefreshCloudDirectory", ex, ex.Message);
        }
        finally
        {
            // Always cleared, even on error, otherwise every cloud command would stay disabled.
            IsLoadingCloud = false;
            CommandManager.InvalidateRequerySuggested();
        }
    }

    public async Task NavigateCloudUpAsync()
    {
        if (!CanNavigateCloudUp)
            return;

        // Calculate parent path
        string current = CurrentCloudPath.TrimEnd('/');
        // Example: "/data/docs/" is trimmed to "/data/docs", the last slash is at 5, and the
        // result is "/data"; "/data" has its slash at 0, which gives "/".
        int lastSlash = current.LastIndexOf('/');
        // Also covers paths with no slash at all (index -1), which go to the root.
        if (lastSlash <= 0)
        {
            CurrentCloudPath = "/";
        }
        else
        {
            CurrentCloudPath = current.Substring(0, lastSlash);
        }

        await RefreshCloudDirectoryAsync(CurrentCloudPath);
    }

    /// <summary>
    /// Double-click handler. A directory is opened by listing the joined path; a file becomes the
    /// selection and goes through the normal save-dialog download.
    /// </summary>
    public async Task HandleItemActionAsync(FtpRemoteItemViewModel? item)
    {
        if (item == null) return;

        if (item.IsDirectory)
        {
            // A double-click on a folder opens it. A file is made the selection first and then
            // downloaded, since the download works on SelectedCloudItem.
            string subPath = FtpBackupSyncService.CombinePaths(CurrentCloudPath, item.Name);
            await RefreshCloudDirectoryAsync(subPath);
        }
        else
        {
            // Download the file
            SelectedCloudItem = item;
            await DownloadSelectedCloudItemAsync(false);
        }
    }

    /// <summary>
    /// Four routes: folder or file, each either into LocalDir directly or to a place the user
    /// picks. Folders are downloaded as a subfolder named after the item; files go to the exact
    /// chosen path.
    /// </summary>
    public async Task DownloadSelectedCloudItemAsync(bool toLocalBackupDirectly)
    {
        if (SelectedCloudItem == null)
        {
            MessageBox.Show("Vă rugăm să selectați un fișier sau un folder din lista Cloud pentru descărcare.", "Selectare Necesară", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var item = SelectedCloudItem;
        string targetPath;

        // Determine target directory for download
        if (item.IsDirectory)
        {
            // Direct mode creates LocalDir if it is missing. The item name must stay inside it, so
            // names such as "..\\x" or rooted names are rejected.
            if (toLocalBackupDirectly)
            {
                // Direct backup: Download the directory directly inside the configured LocalDir
                if (!Directory.Exists(LocalDir)) Directory.CreateDirectory(LocalDir);
                // CombineWithinFolder returns null for a name that escapes the base folder or is
                // not a valid path, and the download stops with a message.
                string? combinedDir = CombineWithinFolder(LocalDir, item.Name);
                if (combinedDir == null)
                {
                    ShowInvalidItemNameMessage(item.Name);
                    return;
                }
                targetPath = combinedDir;
            }
            else
            {
                // Let user pick where to download this folder
                string? pickedDir = ShowFolderPickerDialog($"Alegeți folderul din calculator unde doriți să descărcați folderul '{item.Name}'", LocalDir);
                if (string.IsNullOrWhiteSpace(pickedDir))
                    return;
                string? combinedDir = CombineWithinFolder(pickedDir, item.Name);
                if (combinedDir == null)
                {
                    ShowInvalidItemNameMessage(item.Name);
                    return;
                }
                targetPath = combinedDir;
            }

            IsCloudDownloading = true;
            CloudDownloadPercent = 0;
            CloudDownloadStatus = $"Descărcare folder '{item.Name}' către {targetPath}...";

            // The folder download reports per-file progress; the percentage comes from the current
            // file's bytes, not from the whole folder.
            var progress = new Progress<(string fileName, long current, long total)>(p =>
            {
                Application.Current?.Dispatcher.Invoke(() =>
                {
                    CloudDownloadCurrentFile = p.fileName;
                    if (p.total > 0)
                    {
                        CloudDownloadPercent = Math.Min(100, Math.Max(0, (double)p.current / p.total * 100.0));
                    }
                    CloudDownloadStatus = $"Se descarcă: {p.fileName} ({FtpBackupSyncService.FormatSize(p.current)} / {FtpBackupSyncService.FormatSize(p.total)})";
                });
            });

            try
            {
                // The bar is forced to 100 afterwards, because per-file progress may end below it.
                var (filesCount, totalBytes) = await _syncService.DownloadRemoteFolderRecursiveAsync(item.FullPath, targetPath, progress);
                CloudDownloadPercent = 100;
                CloudDownloadStatus = $"✅ Folder descărcat cu succes! {filesCount} fișiere ({FtpBackupSyncService.FormatSize(totalBytes)}) salvate în: {targetPath}";
                
                var result = MessageBox.Show(
                    $"Folderul '{item.Name}' a fost descărcat cu succes în:\n{targetPath}\n\n" +
                    $"Au fost preluate {filesCount} fișiere ({FtpBackupSyncService.FormatSize(totalBytes)}).\n\nDoriți să deschideți folderul descărcat?",
                    "Descărcare Finalizată cu Succes",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Information);

                if (result == MessageBoxResult.Yes)
                {
                    // Failures of the shell open are swallowed, so an unopenable folder never
                    // turns a finished download into an error.
                    try { Process.Start(new ProcessStartInfo { FileName = targetPath, UseShellExecute = true }); } catch { }
                }
            }
            catch (Exception ex)
            {
                CloudDownloadStatus = $"❌ Eroare descărcare folder: {ex.Message}";
                MessageBox.Show($"Eroare la descărcarea folderului '{item.Name}':\n{ex.Message}", "Eroare Descărcare", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                IsCloudDownloading = false;
                CommandManager.InvalidateRequerySuggested();
            }
        }
        else
        {
            // File selection
            if (toLocalBackupDirectly)
            {
                // Direct backup file
                if (!Directory.Exists(LocalDir))
                    Directory.CreateDirectory(LocalDir);
                
                // Same escape check as for folders, applied to the file name inside LocalDir.
                string? combinedFile = CombineWithinFolder(LocalDir, item.Name);
                if (combinedFile == null)
                {
                    ShowInvalidItemNameMessage(item.Name);
                    return;
                }
                targetPath = combinedFile;
            }
            else
            {
                // See if user has a chosen local folder setting
                string initialDir = Directory.Exists(LocalDir) ? LocalDir : Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                
                // Ask for Save File location
                var dlg = new Microsoft.Win32.SaveFileDialog
                {
                    Title = $"Salvare fișier '{item.Name}' în PC",
                    FileName = item.Name,
                    InitialDirectory = initialDir
                };

                // Example: item "report.zip" gives the filter "Fișiere (*.zip)|*.zip|Toate
                // fișierele (*.*)|*.*"; a name without an extension gets only the all-files entry.
                string ext = Path.GetExtension(item.Name);
                if (!string.IsNullOrEmpty(ext))
                {
                    dlg.Filter = $"Fișiere (*{ext})|*{ext}|Toate fișierele (*.*)|*.*";
                }
                else
                {
                    dlg.Filter = "Toate fișierele (*.*)|*.*";
                }

                if (dlg.ShowDialog() != true || string.IsNullOrWhiteSpace(dlg.FileName))
                    return;

                targetPath = dlg.FileName;
            }

            IsCloudDownloading = true;
            CloudDownloadPercent = 0;
            CloudDownloadStatus = $"Descărcare fișier '{item.Name}' către {targetPath}...";

            // The file progress carries no name, so the captured item's name is shown; a zero
            // total leaves the percentage unchanged.
            var progress = new Progress<(long current, long total)>(p =>
            {
                Application.Current?.Dispatcher.Invoke(() =>
                {
                    CloudDownloadCurrentFile = item.Name;
                    if (p.total > 0)
                    {
                        CloudDownloadPercent = Math.Min(100, Math.Max(0, (double)p.current / p.total * 100.0));
                    }
                    CloudDownloadStatus = $"Se descarcă: {item.Name} ({FtpBackupSyncService.FormatSize(p.current)} / {FtpBackupSyncService.FormatSize(p.total)})";
                });
            });

            try
            {
                // A false result is reported in the status line only, while a thrown exception
                // also gets a message box.
                bool success = await _syncService.DownloadRemoteFileAsync(item.FullPath, targetPath, progress);
                if (success)
                {
                    CloudDownloadPercent = 100;
                    CloudDownloadStatus = $"✅ Fișier descărcat cu succes în: {targetPath}";

                    var result = MessageBox.Show(
                        $"Fișierul '{item.Name}' a fost descărcat cu succes în:\n{targetPath}\n\nDoriți să deschideți folderul unde a fost salvat?",
                        "Descărcare Reușită",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Information);

                    if (result == MessageBoxResult.Yes)
                    {
                        try
                        {
                            // Opens the containing folder, not the file. If no directory part can
                            // be taken, the full path is used.
                            string directoryOfFile = Path.GetDirectoryName(targetPath) ?? targetPath;
                            Process.Start(new ProcessStartInfo { FileName = directoryOfFile, UseShellExecute = true });
                        }
                        catch { }
                    }
                }
                else
                {
                    CloudDownloadStatus = $"❌ Descărcarea fișierului '{item.Name}' a eșuat.";
                }
            }
            catch (Exception ex)
            {
                CloudDownloadStatus = $"❌ Eroare descărcare: {ex.Message}";
                MessageBox.Show($"Eroare la descărcarea fișierului:\n{ex.Message}", "Eroare Descărcare", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                IsCloudDownloading = false;
                CommandManager.InvalidateRequerySuggested();
            }
        }
    }

    /// <summary>
    /// Joins name onto baseFolder and returns the joined path only if its full form stays under the
    /// base. Example: base "C:\\Backup" with "..\\x" resolves to "C:\\x" and returns null; the
    /// added separator also stops "C:\\Backup2" from matching. Any exception from path resolution
    /// also gives null.
    /// </summary>
    private static string? CombineWithinFolder(string baseFolder, string name)
    {
        try
        {
            string combined = Path.Combine(baseFolder, name);
            string baseFull = Path.GetFullPath(baseFolder);
            string full = Path.GetFullPath(combined);
            string prefix = Path.EndsInDirectorySeparator(baseFull) ? baseFull : baseFull + Path.DirectorySeparatorChar;
            // The returned value is the combined path, not the normalized full path. The
            // comparison ignores case.
            return full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ? combined : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Shared by all three name-rejection branches. It writes the error to both the status line and
    /// a message box.
    /// </summary>
    private void ShowInvalidItemNameMessage(string name)
    {
        CloudDownloadStatus = $"❌ Numele '{name}' nu poate fi folosit ca nume local.";
        MessageBox.Show($"Numele elementului '{name}' nu poate fi folosit ca nume de fișier sau folder local.", "Eroare Descărcare", MessageBoxButton.OK, MessageBoxImage.Error);
    }

    /// <summary>
    /// Downloads the contents of CurrentCloudPath straight into the picked folder, without the
    /// subfolder that DownloadSelectedCloudItemAsync creates for folder items.
    /// </summary>
    public async Task DownloadCurrentFolderAsync()
    {
        // Allow user to select the target directory where they want the current cloud folder content to be saved
        string? targetFolder = ShowFolderPickerDialog($"Alegeți folderul din calculator unde doriți să descărcați conținutul folderului cloud '{CurrentCloudPath}'", LocalDir);
        // A cancelled or blank picker result aborts before any busy flag is set.
        if (string.IsNullOrWhiteSpace(targetFolder))
            return;

        IsCloudDownloading = true;
        CloudDownloadPercent = 0;
        CloudDownloadStatus = $"Descărcare conținut '{CurrentCloudPath}' în {targetFolder}...";

        // Same per-file progress handling as the folder-item download.
        var progress = new Progress<(string fileName, long current, long total)>(p =>
        {
            Application.Current?.Dispatcher.Invoke(() =>
            {
                CloudDownloadCurrentFile = p.fileName;
                if (p.total > 0)
                {
                    CloudDownloadPercent = Math.Min(100, Math.Max(0, (double)p.current / p.total * 100.0));
                }
                CloudDownloadStatus = $"Se descarcă: {p.fileName} ({FtpBackupSyncService.FormatSize(p.current)} / {FtpBackupSyncService.FormatSize(p.total)})";
            });
        });

        try
        {
            var (filesCount, totalBytes) = await _syncService.DownloadRemoteFolderRecursiveAsync(CurrentCloudPath, targetFolder, progress);
            CloudDownloadPercent = 100;
            CloudDownloadStatus = $"✅ Descărcare finalizată! {filesCount} fișiere ({FtpBackupSyncService.FormatSize(totalBytes)}) în: {targetFolder}";

            var result = MessageBox.Show(
                $"Conținutul din '{CurrentCloudPath}' a fost descărcat cu succes în:\n{targetFolder}\n\n" +
                $"Au fost preluate {filesCount} fișiere ({FtpBackupSyncService.FormatSize(totalBytes)}).\n\nDoriți să deschideți folderul local?",
                "Descărcare Finalizată",
                MessageBoxButton.YesNo,
                MessageBoxImage.Information);

            if (result == MessageBoxResult.Yes)
            {
                try { Process.Start(new ProcessStartInfo { FileName = targetFolder, UseShellExecute = true }); } catch { }
            }
        }
        catch (Exception ex)
        {
            CloudDownloadStatus = $"❌ Eroare descărcare folder: {ex.Message}";
            MessageBox.Show($"Eroare la descărcarea folderului:\n{ex.Message}", "Eroare Descărcare", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            IsCloudDownloading = false;
            CommandManager.InvalidateRequerySuggested();
        }
    }

    #endregion

    #region Multi-Folder Management Helpers

    /// <summary>
    /// New rows default to upload_only with the Desktop as source. The name "Folder N" uses
    /// count+1, which BrowseFolderItem later treats as a generic name it may replace.
    /// </summary>
    private void AddFolder()
    {
        SyncFolders.Add(new BackupFolderItemViewModel
        {
            Name = $"Folder {SyncFolders.Count + 1}",
            LocalPath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
            RemotePath = "/",
            SyncMode = "upload_only",
            IsEnabled = true
        });
        // Each add is persisted at once, so a new row reaches the service config before the user
        // edits it.
        SaveFolders();
    }

    /// <summary>
    /// A null or unknown row is tolerated; Remove on a missing item changes nothing, but the config
    /// is still saved.
    /// </summary>
    private void RemoveFolder(BackupFolderItemViewModel? item)
    {
        if (item == null) return;
        SyncFolders.Remove(item);
        SaveFolders();
    }

    /// <summary>
    /// Lets the user pick a new local path for one row, renaming the row after the chosen folder
    /// when its name is blank or still starts with "Folder ".
    /// </summary>
    private void BrowseFolderItem(BackupFolderItemViewModel? item)
    {
        if (item == null) return;
        try
        {
            var path = ShowFolderPickerDialog("Selectează folderul local pentru " + item.Name, item.LocalPath);
            if (!string.IsNullOrWhiteSpace(path))
            {
                item.LocalPath = path;
                // Auto-populate name if name is empty or generic default
                if (string.IsNullOrWhiteSpace(item.Name) || item.Name.StartsWith("Folder ", StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        // Trailing separators are removed first, so "D:\\Work\\Photos\\" yields
                        // "Photos" rather than an empty name.
                        string folderName = Path.GetFileName(path.TrimEnd('\\', '/'));
                        if (!string.IsNullOrWhiteSpace(folderName))
                            item.Name = folderName;
                    }
                    catch { }
                }
                // Saved only when a path was chosen; a cancelled picker leaves the config
                // untouched.
                SaveFolders();
            }
        }
        catch (Exception ex)
        {
            _logger?.LogError("BackupViewModel", "BrowseFolderItem", ex, $"Eroare la selectarea folderului pentru {item.Name}: {ex.Message}");
        }
    }

    /// <summary>
    /// Deschide un folder picker cu toate fallback-urile possible:
    /// 1. WPF OpenFolderDialog cu InitialDirectory validat
    /// 2. WPF OpenFolderDialog fără InitialDirectory (Desktop)
    /// 3. WinForms FolderBrowserDialog (fail-safe)
    /// </summary>
    private string? ShowFolderPickerDialog(string title, string? currentPath)
    {
        // ── Normalizare și validare path inițial ───────────────────
        string? initialDir = null;

        // Works out a starting folder. Quotes and trailing separators are stripped, a missing path
        // walks up to its nearest existing parent, and the Desktop and then the user profile are
        // used when nothing else exists.
        try
        {
            if (!string.IsNullOrWhiteSpace(currentPath))
            {
                // Example: "\"C:\\Data\\Old\\\"" becomes "C:\\Data\\Old"; if that is missing but
                // "C:\\Data" exists, the dialog opens there.
                string normalized = currentPath.Trim().Trim('"', '\'').TrimEnd('\\', '/');
                if (Directory.Exists(normalized))
                {
                    initialDir = normalized;
                }
                else
                {
                    // Dacă path nu există, urcă la folderul părinte cel mai apropiat
                    try
                    {
                        var parent = Path.GetDirectoryName(normalized);
                        while (!string.IsNullOrEmpty(parent) && !Directory.Exists(parent))
                            parent = Path.GetDirectoryName(parent);
                        if (!string.IsNullOrEmpty(parent) && Directory.Exists(parent))
                            initialDir = parent;
                    }
                    catch { }
                }
            }

            // Any failure in the search above is swallowed, so initialDir may stay null and the
            // dialogs open at their own default.
            if (string.IsNullOrEmpty(initialDir) || !Directory.Exists(initialDir))
            {
                string desktop = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                if (Directory.Exists(desktop)) initialDir = desktop;
                else
                {
                    string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                    if (Directory.Exists(profile)) initialDir = profile;
                }
            }
        }
        catch { }

        // ── Încercarea 1: WPF Folder Picker cu InitialDirectory ────
        try
        {
            // First attempt. A cancel returns null at once, so the later attempts run only when
            // this dialog throws.
            var dlg = new Microsoft.Win32.OpenFolderDialog
            {
                Title = title,
                Multiselect = false
            };

            if (!string.IsNullOrEmpty(initialDir) && Directory.Exists(initialDir))
            {
                try { dlg.InitialDirectory = Path.GetFullPath(initialDir); }
                catch { /* nu e critic */ }
            }

            // ShowDialog returns bool?, and only true with a non-blank folder counts as a choice.
            var result = dlg.ShowDialog();
            if (result == true && !string.IsNullOrWhiteSpace(dlg.FolderName))
                return dlg.FolderName;
            // result == false → user a anulat, nu mai forțăm WinForms (respect user)
            return null;
        }
        catch (Exception ex)
        {
            _logger?.LogWarning("BackupViewModel", "OpenFolderDialogWithInitialFailed",
                $"WPF OpenFolderDialog cu InitialDirectory a eșuat ({ex.Message}). Se reîncearcă fără cale inițială.");
        }

        // ── Încercarea 2: WPF fără InitialDirectory ───────────────
        try
        {
            // Second attempt, without InitialDirectory, for the case where the starting folder
            // made the first dialog throw.
            var dlg = new Microsoft.Win32.OpenFolderDialog
            {
                Title = title,
                Multiselect = false
            };

            var result = dlg.ShowDialog();
            if (result == true && !string.IsNullOrWhiteSpace(dlg.FolderName))
                return dlg.FolderName;
            return null;
        }
        catch (Exception ex)
        {
            _logger?.LogWarning("BackupViewModel", "OpenFolderDialogFallbackFailed",
                $"WPF OpenFolderDialog fallback a eșuat ({ex.Message}). Se trece la WinForms FolderBrowserDialog.");
        }

        // ── Încercarea 3: WinForms FolderBrowserDialog (fail-safe) ─
        try
        {
            // Last attempt, with the WinForms dialog, which is disposed by the using declaration.
            // A cancel here simply falls through to null.
            using var fbd = new System.Windows.Forms.FolderBrowserDialog
            {
                Description = title,
                UseDescriptionForTitle = true,
                ShowNewFolderButton = true,
                AutoUpgradeEnabled = true
            };

            if (!string.IsNullOrEmpty(initialDir) && Directory.Exists(initialDir))
                fbd.SelectedPath = initialDir;

            var dlgResult = fbd.ShowDialog();
            if (dlgResult == System.Windows.Forms.DialogResult.OK && !string.IsNullOrWhiteSpace(fbd.SelectedPath))
                return fbd.SelectedPath;
        }
        catch (Exception ex)
        {
            _logger?.LogError("BackupViewModel", "FolderPickerAllFailed", ex,
                $"Toate încercările de deschidere dialog folder au eșuat: {ex.Message}");
        }

        // Reached after a WinForms cancel or after all three attempts fail.
        return null;
    }

    /// <summary>
    /// Writes the folder rows into the live config, mirrors one folder into the legacy
    /// single-folder fields, creates missing local folders, then saves and reloads the service
    /// config.
    /// </summary>
    private void SaveFolders()
    {
        var cfg = _syncService.Config;
        cfg.SyncFolders = SyncFolders.Select(f => f.ToModel()).ToList();
        
        // Update legacy single fields for compatibility
        if (cfg.SyncFolders.Count > 0)
        {
            // The legacy fields take the first enabled folder, or the first folder when none is
            // enabled. With an empty list they keep their previous values.
            var first = cfg.SyncFolders.FirstOrDefault(f => f.IsEnabled) ?? cfg.SyncFolders[0];
            cfg.LocalDir = first.LocalPath;
            cfg.RemoteDir = first.RemotePath;
            cfg.SyncMode = first.SyncMode;
        }

        // Ensure local folders exist on disk
        try
        {
            // Folder creation errors are ignored one folder at a time, so one bad path does not
            // stop the others or the save.
            foreach (var f in cfg.SyncFolders)
            {
                if (!string.IsNullOrWhiteSpace(f.LocalPath) && !Directory.Exists(f.LocalPath))
                {
                    try { Directory.CreateDirectory(f.LocalPath); } catch { }
                }
            }
        }
        catch { }

        // Saved first, then reloaded, so the service runs on the freshly persisted config.
        _syncService.SaveConfig(cfg);
        _syncService.ReloadConfig();
        SettingsSaveMessage = "Configurația de foldere a fost salvată și sincronizată cu serviciul de backup!";

        // Update display strings
        OnPropertyChanged(nameof(LocalPathDisplay));
        OnPropertyChanged(nameof(SyncModeDisplay));
    }

    #endregion

    #region Action implementations

    /// <summary>
    /// Creates LocalDir if it is missing before opening it in the shell; an empty path or a failed
    /// start is only logged.
    /// </summary>
    private void OpenLocalFolder()
    {
        try
        {
            if (!Directory.Exists(LocalDir)) Directory.CreateDirectory(LocalDir);
            Process.Start(new ProcessStartInfo { FileName = LocalDir, UseShellExecute = true });
        }
        catch (Exception ex)
        {
            _logger?.LogError("BackupViewModel", "OpenFolder", ex, "Nu s-a putut deschide folderul local: " + ex.Message);
        }
    }

    /// <summary>
    /// Tests the values currently typed in, using a separate config object that is never saved.
    /// Host, user and directory are trimmed, the password is not.
    /// </summary>
    private async Task TestFtpAsync()
    {
        IsFtpTesting = true;
        FtpTestMessage = "Conectare în curs la serverul FTP...";

        // A non-numeric, zero or negative port becomes 21.
        if (!int.TryParse(Port, out int portVal) || portVal <= 0) portVal = 21;

        // Timeout is fixed at 15 for the test, whatever the saved config holds.
        var testConfig = new BackupConfig
        {
            Host = Host.Trim(),
            Port = portVal,
            Username = Username.Trim(),
            Password = Password,
            RemoteDir = RemoteDir.Trim(),
            UseTls = UseTls,
            PassiveMode = PassiveMode,
            Timeout = 15
        };

        // The result flag and message go straight to the UI, and IsFtpTesting re-enables the test
        // command.
        var (success, msg) = await _syncService.TestConnectionAsync(testConfig);
        IsFtpSuccess = success;
        FtpTestMessage = msg;
        IsFtpTesting = false;
    }

    /// <summary>
    /// Copies the FTP fields into the live config and saves it without testing, using the same
    /// trimming and port fallback as the test.
    /// </summary>
    private void SaveFtpSettings()
    {
        if (!int.TryParse(Port, out int portVal) || portVal <= 0) portVal = 21;

        var cfg = _syncService.Config;
        cfg.Host = Host.Trim();
        cfg.Port = portVal;
        cfg.Username = Username.Trim();
        cfg.Password = Password;
        cfg.RemoteDir = RemoteDir.Trim();
        cfg.UseTls = UseTls;
        cfg.PassiveMode = PassiveMode;

        _syncService.SaveConfig(cfg);
        FtpTestMessage = "Parametrii de conexiune FTP au fost salvați cu succes!";
        // A save is reported as success, which also switches CloudStatusBadge to the
        // connected-to-NAS text.
        IsFtpSuccess = true;
    }

    /// <summary>
    /// Updates only the LocalDir field; it is persisted later by SaveAllSettings.
    /// </summary>
    private void BrowseLocalFolder()
    {
        try
        {
            var path = ShowFolderPickerDialog("Selectează folderul local pentru sincronizare", LocalDir);
            if (!string.IsNullOrWhiteSpace(path))
            {
                LocalDir = path;
            }
        }
        catch (Exception ex)
        {
            _logger?.LogError("BackupViewModel", "BrowseLocalFolder", ex, "Eroare la selectarea folderului local: " + ex.Message);
        }
    }

    /// <summary>
    /// Parses the text settings with fallbacks, copies them into the live config and saves. The FTP
    /// fields and AutoSync are saved elsewhere.
    /// </summary>
    private void SaveAllSettings()
    {
        // Example: "5", "abc" and "-3" all become 60, while "6" stays 6. MaxVersionsPerFile below
        // 1 becomes 5, and a negative bandwidth becomes 0.
        if (!int.TryParse(CheckIntervalSeconds, out int intervalVal) || intervalVal <= 5) intervalVal = 60;
        if (!int.TryParse(MaxVersionsPerFile, out int versionsVal) || versionsVal < 1) versionsVal = 5;
        if (!int.TryParse(BandwidthLimitKbps, out int bandwidthVal) || bandwidthVal < 0) bandwidthVal = 0;

        var cfg = _syncService.Config;

        cfg.LocalDir = LocalDir;
        cfg.SyncMode = SelectedSyncMode;
        cfg.CheckIntervalSeconds = intervalVal;
        cfg.Autostart = Autostart;
        cfg.StartMinimized = StartMinimized;
        cfg.EnableVersioning = EnableVersioning;
        cfg.MaxVersionsPerFile = versionsVal;
        cfg.EnableScheduledBackup = EnableScheduledBackup;
        cfg.ScheduledBackupTime = string.IsNullOrWhiteSpace(ScheduledBackupTime) ? "20:00" : ScheduledBackupTime.Trim();
        cfg.BandwidthLimitKbps = bandwidthVal;

        // Splits on commas and semicolons and trims. Example: "*.tmp; *.bak, " gives ["*.tmp",
        // "*.bak"].
        var patterns = IgnorePatterns
            .Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(p => p.Trim())
            .Where(p => !string.IsNullOrEmpty(p))
            .ToList();
        // An empty pattern list leaves the stored patterns unchanged, so clearing the text box
        // does not clear them.
        if (patterns.Count > 0)
            cfg.IgnorePatterns = patterns;

        _syncService.SaveConfig(cfg);
        SettingsSaveMessage = "Toate setările generale au fost salvate cu succes!";

        // Update paths display
        OnPropertyChanged(nameof(LocalPathDisplay));
        OnPropertyChanged(nameof(SyncModeDisplay));
    }

    /// <summary>
    /// Delegated entirely to the service.
    /// </summary>
    private void OpenLocalBackupFolder() => _syncService.OpenLocalBackupFolder();

    /// <summary>
    /// Opens a URL or mailto target through the shell; failures are swallowed so a missing handler
    /// raises no error.
    /// </summary>
    private static void OpenUrl(string url)
    {
        try
        {
            Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
        }
        catch { }
    }

    #endregion
}
