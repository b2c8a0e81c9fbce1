/*
 * Drives a server-manager screen for SSH hosts. It loads saved connections and command snippets
 * through ISshServerManagerService, wraps each connection in a ServerCardItem with its own live
 * metrics, and polls those metrics on a 30-second DispatcherTimer. The selected card and
 * SelectedTabIndex decide where work goes: the terminal tab runs one typed command at a time on
 * the selected server, the SFTP tab lists remote folders and moves single files between
 * LocalCurrentPath and RemoteCurrentPath, and the form tab edits a detached copy of a connection
 * before the whole list is saved. The constructor only lists the local folder and builds the
 * timer, so InitializeAsync must be awaited afterwards to load servers and start polling.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using DallaRex.Core.Models;
using DallaRex.Services.Logging;
using DallaRex.Services.Servers;
using DallaRex.Services.Security;
using DallaRex.UI.Common;

namespace DallaRex.UI.ViewModels;

public class ServerManagerViewModel : ViewModelBase
{
    /// <summary>
    /// The single route to remote servers: persistence of servers and snippets, metric polling,
    /// command execution, directory listings and file transfers all go through it.
    /// </summary>
    private readonly ISshServerManagerService _sshService;
    /// <summary>
    /// Optional; it is only used when a metrics poll fails, so with no logger those failures leave
    /// no trace.
    /// </summary>
    private readonly IAppLogger? _logger;
    /// <summary>
    /// Never null after construction, because the constructor falls back to the shared Instance
    /// when no service is passed in.
    /// </summary>
    private readonly IDomainAndServerProtectionService _domainProtection;
    /// <summary>
    /// Built and wired in the constructor but started only by InitializeAsync, so no automatic
    /// polling happens before the server list is loaded.
    /// </summary>
    private readonly DispatcherTimer _metricsTimer;

    // State: Selected Server
    private ServerCardItem? _selectedServerCard;
    public ServerCardItem? SelectedServerCard
    {
        get => _selectedServerCard;
        set
        {
            // SetField reports true only on a real change, so picking the already selected card
            // again neither reloads nor clears the SFTP listing.
            if (SetField(ref _selectedServerCard, value))
            {
                OnPropertyChanged(nameof(HasSelectedServer));
                OnPropertyChanged(nameof(SelectedServerTitle));
                
                // Auto-load SFTP browser directory on selection if we are on SFTP tab
                if (value != null && IsSftpTabActive)
                {
                    // Not awaited; LoadRemoteSftpAsync catches its own errors and reports them in
                    // SftpTransferStatus. Selecting null always takes the else branch, even on the
                    // SFTP tab.
                    _ = LoadRemoteSftpAsync("/");
                }
                else
                {
                    // On another tab the old server's listing is dropped, so the SFTP tab lists
                    // the newly selected server from the root when it opens.
                    RemoteFiles.Clear();
                    RemoteCurrentPath = "/";
                }
            }
        }
    }

    public bool HasSelectedServer => SelectedServerCard != null;
    public string SelectedServerTitle => SelectedServerCard != null ? $"{SelectedServerCard.Info.Name} ({SelectedServerCard.Info.Host})" : "Niciun server selectat";

    // State: Sub-tab navigation
    private int _selectedTabIndex;
    /// <summary>
    /// Commands below use index 1 for the terminal, 2 for SFTP and 4 for the server form, and
    /// return to 0 when the form closes.
    /// </summary>
    public int SelectedTabIndex
    {
        get => _selectedTabIndex;
        set
        {
            if (SetField(ref _selectedTabIndex, value))
            {
                OnPropertyChanged(nameof(IsSftpTabActive));
                OnPropertyChanged(nameof(IsTab0Selected));
                OnPropertyChanged(nameof(IsTab1Selected));
                OnPropertyChanged(nameof(IsTab2Selected));
                OnPropertyChanged(nameof(IsTab3Selected));
                OnPropertyChanged(nameof(IsTab4Selected));
                OnPropertyChanged(nameof(IsTab5Selected));

                // Loads only when RemoteFiles is empty, so a listing kept from an earlier visit is
                // shown again without a new request; after a selection change on another tab the
                // list is empty and the path is "/".
                if (IsSftpTabActive && SelectedServerCard != null && RemoteFiles.Count == 0)
                {
                    _ = LoadRemoteSftpAsync(RemoteCurrentPath);
                }
            }
        }
    }

    public bool IsTab0Selected => _selectedTabIndex == 0;
    public bool IsTab1Selected => _selectedTabIndex == 1;
    public bool IsTab2Selected => _selectedTabIndex == 2;
    public bool IsTab3Selected => _selectedTabIndex == 3;
    public bool IsTab4Selected => _selectedTabIndex == 4;
    public bool IsTab5Selected => _selectedTabIndex == 5;

    /// <summary>
    /// Not cached here: every read calls GetEnvironmentInfo again, and DomainRoleStatus alone reads
    /// it up to three times.
    /// </summary>
    public DomainEnvironmentInfo WindowsDomainInfo => _domainProtection.GetEnvironmentInfo();

    public string DomainRoleStatus
    {
        get
        {
            // A domain controller is reported as such before the joined check, so a DC never shows
            // as merely "Domain Joined".
            if (WindowsDomainInfo.IsDomainController)
                return "Domain Controller (DC) Activ";

            return WindowsDomainInfo.IsDomainJoined 
                ? $"Domain Joined ({WindowsDomainInfo.DomainOrWorkgroupName})" 
                : $"Standalone Workstation ({WindowsDomainInfo.DomainOrWorkgroupName})";
        }
    }

    public string OperatingSystemRole => WindowsDomainInfo.IsWindowsServer ? "Windows Server Edition" : "Windows Workstation / Client";
    
    /// <summary>
    /// With no detected roles a fixed fallback text is shown instead of an empty string.
    /// </summary>
    public string ActiveServerRolesSummary => WindowsDomainInfo.ActiveRoles.Count > 0 
        ? string.Join(", ", WindowsDomainInfo.ActiveRoles.Select(r => r.RoleName)) 
        : "Niciun rol enterprise detectat";

    /// <summary>
    /// No fallback here: an empty ProtectedServices list gives an empty string.
    /// </summary>
    public string ProtectedServicesSummary => string.Join(", ", WindowsDomainInfo.ProtectedServices);

    public string DomainProtectionNotice
    {
        get
        {
            // The workgroup notice appears only when the machine is neither joined to a domain nor
            // a domain controller; either flag selects the protection notice.
            return (!WindowsDomainInfo.IsDomainJoined && !WindowsDomainInfo.IsDomainController)
                ? "Sistemul funcționează în mod Workgroup. Sunt permise optimizări standard fără afectarea securității de domeniu."
                : "Politica de securitate protejează serviciile de rețea și autentificare (Netlogon, KDC, W32Time, RPC, Lanman). Modificarea lor neautorizată este blocată.";
        }
    }

    /// <summary>
    /// Raising these notifications makes bindings read the getters again, which query the
    /// protection service anew; nothing else is refreshed.
    /// </summary>
    public void RefreshWindowsDomainInfo()
    {
        OnPropertyChanged(nameof(WindowsDomainInfo));
        OnPropertyChanged(nameof(DomainRoleStatus));
        OnPropertyChanged(nameof(OperatingSystemRole));
        OnPropertyChanged(nameof(ActiveServerRolesSummary));
        OnPropertyChanged(nameof(ProtectedServicesSummary));
        OnPropertyChanged(nameof(DomainProtectionNotice));
    }

    /// <summary>
    /// Same test as IsTab2Selected; SelectedTabIndex raises change notifications for both.
    /// </summary>
    public bool IsSftpTabActive => _selectedTabIndex == 2;

    // State: Streamer Mode / Mascare IP-uri
    private bool _isStreamerMode;
    public bool IsStreamerMode
    {
        get => _isStreamerMode;
        set
        {
            if (SetField(ref _isStreamerMode, value))
            {
                OnPropertyChanged(nameof(StreamerModeText));
                // Notifică toate cardurile pentru mascarea adresei IP
                foreach (var card in ServerCards)
                {
                    // Each card is told to re-raise its own notifications so bindings that depend
                    // on streamer mode are read again.
                    card.NotifyChanged();
                }
            }
        }
    }

    public string StreamerModeText => _isStreamerMode ? "🔒 Mod Streamer: ACTIV" : "👁\uFE0F Mod Streamer: Inactiv";

    // Lists: Server Cards and Metrics
    public ObservableCollection<ServerCardItem> ServerCards { get; } = new();

    // Lists: Snippets SSH
    public ObservableCollection<SshSnippet> Snippets { get; } = new();

    // State: Terminal SSH
    private string _terminalOutput = "=== ZALLENOR SRL OPTIMIZER - Terminal SSH & Server Manager ===\nSelectați un server din listă sau dashboard pentru a executa comenzi interactive.\n";
    /// <summary>
    /// Grows only by string concatenation through AppendTerminalText; ClearTerminalCommand replaces
    /// it with a short header.
    /// </summary>
    public string TerminalOutput
    {
        get => _terminalOutput;
        set => SetField(ref _terminalOutput, value);
    }

    private string _terminalInput = "";
    public string TerminalInput
    {
        get => _terminalInput;
        set => SetField(ref _terminalInput, value);
    }

    private bool _isExecutingCommand;
    /// <summary>
    /// Set around each command run; ExecuteTerminalCommand's can-execute check reads it.
    /// </summary>
    public bool IsExecutingCommand
    {
        get => _isExecutingCommand;
        set => SetField(ref _isExecutingCommand, value);
    }

    // State: SFTP File Transfer
    public ObservableCollection<SftpRemoteItem> LocalFiles { get; } = new();
    /// <summary>
    /// Its Count of zero is treated by SelectedTabIndex as "not loaded yet".
    /// </summary>
    public ObservableCollection<SftpRemoteItem> RemoteFiles { get; } = new();

    private string _localCurrentPath = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
    /// <summary>
    /// Setting a new path lists it at once. If the folder does not exist the property still changes
    /// but LoadLocalDirectory returns early and the old listing stays.
    /// </summary>
    public string LocalCurrentPath
    {
        get => _localCurrentPath;
        set
        {
            if (SetField(ref _localCurrentPath, value))
            {
                LoadLocalDirectory(value);
            }
        }
    }

    private string _remoteCurrentPath = "/";
    public string RemoteCurrentPath
    {
        get => _remoteCurrentPath;
        // Set by LoadRemoteSftpAsync after a listing succeeds, so it names the last folder that
        // loaded without error, and reset to "/" when another server is selected.
        set => SetField(ref _remoteCurrentPath, value);
    }

    /// <summary>
    /// Local entries reuse SftpRemoteItem, with FullPath holding a local file system path.
    /// </summary>
    private SftpRemoteItem? _selectedLocalFile;
    public SftpRemoteItem? SelectedLocalFile
    {
        get => _selectedLocalFile;
        set => SetField(ref _selectedLocalFile, value);
    }

    private SftpRemoteItem? _selectedRemoteFile;
    public SftpRemoteItem? SelectedRemoteFile
    {
        get => _selectedRemoteFile;
        set => SetField(ref _selectedRemoteFile, value);
    }

    private string _sftpTransferStatus = "Gata pentru transfer de fișiere";
    public string SftpTransferStatus
    {
        get => _sftpTransferStatus;
        set => SetField(ref _sftpTransferStatus, value);
    }

    private double _sftpProgressValue;
    /// <summary>
    /// Moves through 10, 50 and 100 during a transfer and is reset to 0 one second after it ends,
    /// whether it succeeded or failed.
    /// </summary>
    public double SftpProgressValue
    {
        get => _sftpProgressValue;
        set => SetField(ref _sftpProgressValue, value);
    }

    // State: Form Editare / Adaugare
    private ServerConnectionInfo _editServer = new();
    /// <summary>
    /// The form binds to this object, not to a card's Info, so edits reach a card only when
    /// SaveServerFormAsync copies them over.
    /// </summary>
    public ServerConnectionInfo EditServer
    {
        get => _editServer;
        set => SetField(ref _editServer, value);
    }

    private bool _isEditingServer;
    public bool IsEditingServer
    {
        get => _isEditingServer;
        set => SetField(ref _isEditingServer, value);
    }

    private bool _isEditPasswordVisible;
    public bool IsEditPasswordVisible
    {
        get => _isEditPasswordVisible;
        set
        {
            if (SetField(ref _isEditPasswordVisible, value))
            {
                OnPropertyChanged(nameof(IsEditPasswordMasked));
            }
        }
    }

    public bool IsEditPasswordMasked => !_isEditPasswordVisible;

    // Comenzi WPF
    public ICommand RefreshAllMetricsCommand { get; }
    public ICommand RefreshCardCommand { get; }
    public ICommand ConnectTerminalCommand { get; }
    public ICommand ExecuteTerminalCommand { get; }
    public ICommand ClearTerminalCommand { get; }
    public ICommand OpenSftpCommand { get; }
    public ICommand LocalGoUpCommand { get; }
    public ICommand RemoteGoUpCommand { get; }
    public ICommand UploadFileCommand { get; }
    public ICommand DownloadFileCommand { get; }
    public ICommand RunSnippetCommand { get; }
    public ICommand AddServerCommand { get; }
    public ICommand EditServerCommand { get; }
    public ICommand DeleteServerCommand { get; }
    public ICommand SaveServerFormCommand { get; }
    public ICommand CancelServerFormCommand { get; }
    public ICommand ToggleStreamerModeCommand { get; }
    public ICommand ToggleEditPasswordVisibilityCommand { get; }
    public ICommand RefreshWindowsDomainInfoCommand { get; }

    public ServerManagerViewModel(ISshServerManagerService sshService, IAppLogger? logger = null, IDomainAndServerProtectionService? domainProtection = null)
    {
        _sshService = sshService;
        _logger = logger;
        _domainProtection = domainProtection ?? DomainAndServerProtectionService.Instance;

        // Comenzi Protecție Domeniu Windows
        RefreshWindowsDomainInfoCommand = new RelayCommand(_ => RefreshWindowsDomainInfo());

        // Comenzi Metrics
        RefreshAllMetricsCommand = new RelayCommand(async () => await RefreshAllMetricsAsync());
        // The command parameter must be a ServerCardItem; any other value is ignored.
        RefreshCardCommand = new RelayCommand(async param =>
        {
            if (param is ServerCardItem card)
            {
                await PollCardMetricsAsync(card);
            }
        });

        // Comenzi Terminal
        ConnectTerminalCommand = new RelayCommand(param =>
        {
            if (param is ServerCardItem card)
            {
                SelectedServerCard = card;
                SelectedTabIndex = 1; // Switch to terminal tab
                // Only a banner is appended; no connection is held open by this view model between
                // commands.
                AppendTerminalText($"\n[SSH] Conectat la sesiunea: {card.Info.Name} ({card.Info.Host}:{card.Info.Port}) ca {card.Info.Username}...\n");
            }
        });

        ExecuteTerminalCommand = new RelayCommand(async () => await RunTerminalInputAsync(), () => !IsExecutingCommand && !string.IsNullOrWhiteSpace(TerminalInput));
        ClearTerminalCommand = new RelayCommand(() => TerminalOutput = "=== Terminal curățat ===\n");

        // Comenzi SFTP
        OpenSftpCommand = new RelayCommand(param =>
        {
            if (param is ServerCardItem card)
            {
                SelectedServerCard = card;
                SelectedTabIndex = 2; // Switch to SFTP tab
            }
        });

        LocalGoUpCommand = new RelayCommand(() =>
        {
            try
            {
                // GetParent returns null at a root such as a drive root, which leaves the path
                // unchanged; any exception is swallowed with the same effect.
                var parent = Directory.GetParent(LocalCurrentPath);
                if (parent != null)
                {
                    LocalCurrentPath = parent.FullName;
                }
            }
            catch
            {
            }
        });

        RemoteGoUpCommand = new RelayCommand(async () =>
        {
            if (RemoteCurrentPath == "/" || string.IsNullOrWhiteSpace(RemoteCurrentPath)) return;
            // Example: "/var/log/" trims to "/var/log", the last slash is at 4, so the parent is
            // "/var"; for "/var" the slash is at 0 and the parent becomes "/".
            var lastSlash = RemoteCurrentPath.TrimEnd('/').LastIndexOf('/');
            var parent = lastSlash <= 0 ? "/" : RemoteCurrentPath.Substring(0, lastSlash);
            // RemoteCurrentPath changes only if this listing succeeds.
            await LoadRemoteSftpAsync(parent);
        });

        // Only a plain file can be uploaded and only while a server is selected;
        // DownloadFileCommand applies the same rule to the remote selection.
        UploadFileCommand = new RelayCommand(async () => await UploadSelectedFileAsync(), () => SelectedLocalFile != null && !SelectedLocalFile.IsDirectory && SelectedServerCard != null);
        DownloadFileCommand = new RelayCommand(async () => await DownloadSelectedFileAsync(), () => SelectedRemoteFile != null && !SelectedRemoteFile.IsDirectory && SelectedServerCard != null);

        // Quick Execution Snippet
        RunSnippetCommand = new RelayCommand(async param =>
        {
            // Without a selected server the snippet is ignored. Otherwise whatever was typed is
            // replaced by the snippet's template, which is run unchanged after trimming.
            if (param is SshSnippet snippet && SelectedServerCard != null)
            {
                SelectedTabIndex = 1;
                TerminalInput = snippet.CommandTemplate;
                await RunTerminalInputAsync();
            }
        });

        // Comenzi Admin Server Cards
        AddServerCommand = new RelayCommand(() =>
        {
            // The default name counts existing cards, e.g. three cards give "Server 4"; after a
            // deletion a name can repeat.
            EditServer = new ServerConnectionInfo
            {
                Name = $"Server {ServerCards.Count + 1}",
                Port = 22,
                Username = "root"
            };
            IsEditingServer = true;
            SelectedTabIndex = 4;
        });

        EditServerCommand = new RelayCommand(param =>
        {
            if (param is ServerCardItem card)
            {
                // Every field is copied so Cancel leaves the card untouched; keeping Id lets
                // SaveServerFormAsync find this card and update it rather than add a new one.
                EditServer = new ServerConnectionInfo
                {
                    Id = card.Info.Id,
                    Name = card.Info.Name,
                    Host = card.Info.Host,
                    Port = card.Info.Port,
                    Username = card.Info.Username,
                    AuthType = card.Info.AuthType,
                    Password = card.Info.Password,
                    PrivateKeyContent = card.Info.PrivateKeyContent,
                    Passphrase = card.Info.Passphrase,
                    Group = card.Info.Group,
                    ColorTag = card.Info.ColorTag,
                    Description = card.Info.Description,
                    AutoRefreshMetrics = card.Info.AutoRefreshMetrics
                };
                IsEditingServer = true;
                SelectedTabIndex = 4;
            }
        });

        DeleteServerCommand = new RelayCommand(async param =>
        {
            if (param is ServerCardItem card)
            {
                // Blocks on the UI thread until the user answers; anything but Yes leaves the list
                // as it is.
                var confirm = MessageBox.Show($"Sigur doriți să ștergeți serverul '{card.Info.Name}' ({card.Info.Host})?", "Confirmare Ștergere", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                if (confirm == MessageBoxResult.Yes)
                {
                    // The card is removed and the reduced list saved before the selection is
                    // cleared; clearing it empties the remote listing and resets the path.
                    ServerCards.Remove(card);
                    await SaveAllServersAsync();
                    if (SelectedServerCard == card)
                    {
                        SelectedServerCard = null;
                    }
                }
            }
        });

        SaveServerFormCommand = new RelayCommand(async () => await SaveServerFormAsync());

        // Edits in EditServer are simply dropped, since no card was changed while the form was
        // open.
        CancelServerFormCommand = new RelayCommand(() =>
        {
            IsEditingServer = false;
            SelectedTabIndex = 0;
        });

        ToggleStreamerModeCommand = new RelayCommand(() => IsStreamerMode = !IsStreamerMode);
        ToggleEditPasswordVisibilityCommand = new RelayCommand(() => IsEditPasswordVisible = !IsEditPasswordVisible);

        // Încarcă fișierele locale inițiale
        LoadLocalDirectory(LocalCurrentPath);

        // Timer automat metrics (la fiecare 30 secunde)
        _metricsTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        // The tick handler does not wait for an earlier refresh, so a slow round can still be
        // running when the next tick starts another.
        _metricsTimer.Tick += async (s, e) => await RefreshAllMetricsAsync();
    }

    /// <summary>
    /// Loading must finish before the timer starts so the first tick already sees the saved
    /// servers.
    /// </summary>
    public async Task InitializeAsync()
    {
        await LoadServersAndSnippetsAsync();
        _metricsTimer.Start();
    }

    /// <summary>
    /// Every card is rebuilt with fresh, empty metrics, so earlier polled values are discarded; a
    /// card is auto-selected only when nothing is selected yet.
    /// </summary>
    public async Task LoadServersAndSnippetsAsync()
    {
        var savedServers = await _sshService.LoadServersAsync();
        ServerCards.Clear();
        foreach (var s in savedServers)
        {
            var card = new ServerCardItem(s, new ServerLiveMetrics { ServerId = s.Id });
            ServerCards.Add(card);
        }

        if (ServerCards.Count > 0 && SelectedServerCard == null)
        {
            SelectedServerCard = ServerCards[0];
        }

        var savedSnippets = await _sshService.LoadSnippetsAsync();
        Snippets.Clear();
        foreach (var snip in savedSnippets)
        {
            Snippets.Add(snip);
        }

        // Not awaited: the method returns once the lists are filled, and metrics arrive on the
        // cards later.
        _ = RefreshAllMetricsAsync();
    }

    public async Task RefreshAllMetricsAsync()
    {
        // Polls the servers one after another, so a slow or unreachable host delays every later
        // card. Cards with AutoRefreshMetrics off are skipped here but can still be refreshed with
        // RefreshCardCommand. A copy of the list is walked, so a server added or deleted while a
        // poll is awaited does not break the loop.
        foreach (var card in ServerCards.ToList())
        {
            if (card.Info.AutoRefreshMetrics)
            {
                await PollCardMetricsAsync(card);
            }
        }
    }

    private async Task PollCardMetricsAsync(ServerCardItem card)
    {
        // IsRefreshing is set for the duration of the poll and cleared in finally, so it never
        // stays on after a failure.
        card.IsRefreshing = true;
        try
        {
            var metrics = await _sshService.PollMetricsAsync(card.Info);
            // A server that cannot be connected to comes back offline. On any other failure the
            // card keeps its previous metrics and the error is only logged.
            card.Metrics = metrics;
        }
        catch (Exception ex)
        {
            _logger?.LogError("ServerManagerVM", "PollCardMetrics", ex, $"Eroare interogare {card.Info.Name}");
        }
        finally
        {
            card.IsRefreshing = false;
        }
    }

    private async Task RunTerminalInputAsync()
    {
        // The same guard protects the snippet path, which calls this method directly after setting
        // TerminalInput.
        if (SelectedServerCard == null || string.IsNullOrWhiteSpace(TerminalInput)) return;

        var cmd = TerminalInput.Trim();
        // The input is taken and cleared before the await, so the user can type the next command
        // while this one runs.
        TerminalInput = ""; // Șterge inputul imediat pentru fluiditate

        IsExecutingCommand = true;
        // The echoed prompt always shows "~"; it is built from the connection's user and host, not
        // from any remote state.
        AppendTerminalText($"\n{SelectedServerCard.Info.Username}@{SelectedServerCard.Info.Host}:~$ {cmd}\n");

        try
        {
            // The 20-second limit is passed to the service; a result is appended whole once the
            // call returns.
            var result = await _sshService.ExecuteCommandAsync(SelectedServerCard.Info, cmd, timeoutSeconds: 20);
            AppendTerminalText($"{result}\n");
        }
        catch (Exception ex)
        {
            // Only the exception message reaches the terminal; nothing is logged.
            AppendTerminalText($"[EROARE]: {ex.Message}\n");
        }
        finally
        {
            IsExecutingCommand = false;
        }
    }

    private void AppendTerminalText(string text)
    {
        TerminalOutput += text;
    }

    // SFTP Methods
    public void LoadLocalDirectory(string path)
    {
        // Folders come first, then files, each in the order the file system returns them; unlike
        // the remote list no sort is applied.
        try
        {
            // A missing folder returns before Clear, so the previous listing stays visible.
            if (!Directory.Exists(path)) return;
            LocalFiles.Clear();

            var dirInfo = new DirectoryInfo(path);
            foreach (var dir in dirInfo.GetDirectories())
            {
                LocalFiles.Add(new SftpRemoteItem
                {
                    Name = dir.Name,
                    FullPath = dir.FullName,
                    IsDirectory = true,
                    LastModified = dir.LastWriteTime
                });
            }

            foreach (var f in dirInfo.GetFiles())
            {
                LocalFiles.Add(new SftpRemoteItem
                {
                    Name = f.Name,
                    FullPath = f.FullName,
                    IsDirectory = false,
                    SizeBytes = f.Length,
                    LastModified = f.LastWriteTime
                });
            }
        }
        catch (Exception ex)
        {
            // An access error can leave the list partly filled, since it was cleared before
            // enumeration began.
            SftpTransferStatus = $"Eroare acces folder local: {ex.Message}";
        }
    }

    public async Task LoadRemoteSftpAsync(string remotePath)
    {
        // With no selected server nothing happens and the status text is left as it was.
        if (SelectedServerCard == null) return;
        SftpTransferStatus = $"Se încarcă directorul {remotePath}...";
        try
        {
            var list = await _sshService.ListRemoteDirectoryAsync(SelectedServerCard.Info, remotePath);
            // The old listing is cleared only after the new one arrives, so on failure both
            // RemoteFiles and RemoteCurrentPath still describe the previous folder.
            RemoteFiles.Clear();
            
            // Sortare: Directoare întâi, apoi fișiere alfabetic
            var sorted = list.OrderByDescending(x => x.IsDirectory).ThenBy(x => x.Name);
            // OrderByDescending on a bool puts true first, so folders precede files, each group
            // ordered by name with the default string comparer.
            foreach (var item in sorted)
            {
                RemoteFiles.Add(item);
            }

            RemoteCurrentPath = remotePath;
            SftpTransferStatus = $"Afișate {RemoteFiles.Count} elemente în {remotePath}";
        }
        catch (Exception ex)
        {
            SftpTransferStatus = $"Eroare SFTP: {ex.Message}";
        }
    }

    private async Task UploadSelectedFileAsync()
    {
        if (SelectedServerCard == null || SelectedLocalFile == null || SelectedLocalFile.IsDirectory) return;
        var localPath = SelectedLocalFile.FullPath;
        // The name is kept too, because browsing during the transfer clears the selection.
        var fileName = SelectedLocalFile.Name;
        // The target folder is captured now, so browsing elsewhere during the upload does not
        // change where the file goes.
        var remoteDir = RemoteCurrentPath;

        SftpTransferStatus = $"Se încarcă {fileName}...";
        SftpProgressValue = 10;

        try
        {
            // The callback's argument is not read; it only sets the bar to 50, going through the
            // dispatcher because the service may call it on another thread.
            await _sshService.UploadFileAsync(SelectedServerCard.Info, localPath, remoteDir, uploaded =>
            {
                // Simulăm progresul suplimentar
                Application.Current?.Dispatcher.Invoke(() => SftpProgressValue = 50);
            });
            SftpProgressValue = 100;
            SftpTransferStatus = $"Încărcat cu succes: {fileName}";
            // Lists the folder shown now, which may differ from remoteDir if the user browsed
            // meanwhile.
            await LoadRemoteSftpAsync(RemoteCurrentPath);
        }
        catch (Exception ex)
        {
            SftpTransferStatus = $"Eroare încărcare: {ex.Message}";
        }
        finally
        {
            // Keeps the final bar value visible for one second before the reset, on success and on
            // failure alike.
            await Task.Delay(1000);
            SftpProgressValue = 0;
        }
    }

    private async Task DownloadSelectedFileAsync()
    {
        if (SelectedServerCard == null || SelectedRemoteFile == null || SelectedRemoteFile.IsDirectory) return;
        var remotePath = SelectedRemoteFile.FullPath;
        var fileName = SelectedRemoteFile.Name;
        // Captured before the await for the same reason as remoteDir in the upload.
        var localDir = LocalCurrentPath;

        SftpTransferStatus = $"Se descarcă {fileName}...";
        SftpProgressValue = 10;

        try
        {
            await _sshService.DownloadFileAsync(SelectedServerCard.Info, remotePath, localDir, downloaded =>
            {
                Application.Current?.Dispatcher.Invoke(() => SftpProgressValue = 50);
            });
            SftpProgressValue = 100;
            SftpTransferStatus = $"Descărcat cu succes: {fileName}";
            // Refreshes whichever local folder is current after the download, which may not be
            // localDir.
            LoadLocalDirectory(LocalCurrentPath);
        }
        catch (Exception ex)
        {
            SftpTransferStatus = $"Eroare descărcare: {ex.Message}";
        }
        finally
        {
            await Task.Delay(1000);
            SftpProgressValue = 0;
        }
    }

    private async Task SaveServerFormAsync()
    {
        // Host is the only field checked; name, port and credentials are saved as entered.
        if (string.IsNullOrWhiteSpace(EditServer.Host))
        {
            MessageBox.Show("Vă rugăm să introduceți adresa IP sau hostname-ul serverului.", "Date incomplete", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Cards are matched by Id, so a form opened with EditServerCommand updates its card in
        // place, while one from AddServerCommand adds a card unless its Id matches an existing
        // one.
        var existing = ServerCards.FirstOrDefault(x => x.Info.Id == EditServer.Id);
        if (existing != null)
        {
            // Update existing card
            existing.Info.Name = EditServer.Name;
            existing.Info.Host = EditServer.Host;
            existing.Info.Port = EditServer.Port;
            existing.Info.Username = EditServer.Username;
            existing.Info.AuthType = EditServer.AuthType;
            existing.Info.Password = EditServer.Password;
            existing.Info.PrivateKeyContent = EditServer.PrivateKeyContent;
            existing.Info.Passphrase = EditServer.Passphrase;
            existing.Info.Group = EditServer.Group;
            existing.Info.ColorTag = EditServer.ColorTag;
            existing.Info.Description = EditServer.Description;
            existing.Info.AutoRefreshMetrics = EditServer.AutoRefreshMetrics;
            existing.NotifyChanged();
        }
        else
        {
            // Add new card
            var newCard = new ServerCardItem(EditServer, new ServerLiveMetrics { ServerId = EditServer.Id });
            ServerCards.Add(newCard);
            SelectedServerCard = newCard;
            existing = newCard;
        }

        // The form is closed only after the save returns.
        await SaveAllServersAsync();
        IsEditingServer = false;
        SelectedTabIndex = 0; // Revino pe Dashboard
        // Not awaited. The card just saved is polled, whether it was added or edited.
        _ = PollCardMetricsAsync(existing);
    }

    private async Task SaveAllServersAsync()
    {
        // Saves the Info of every card in its current list order, so each add, edit or delete
        // rewrites the whole set.
        var list = ServerCards.Select(x => x.Info).ToList();
        await _sshService.SaveServersAsync(list);
    }
}
