/*
 * Drives the administrator security screen: it reads the licence state from the licence service
 * and uses the licence scope to switch installer blocking, USB storage blocking, Task Manager and
 * Control Panel restrictions, and the web filter on or off through the injected services. The
 * constructor creates the commands, subscribes to service events, applies default restrictions and
 * then calls RefreshState. RefreshState raises change notifications for the derived properties and
 * copies each service's live status into bindable fields and collections. Toggle commands check
 * IsLicensed and then the scope permission before calling a service, and losing the licence,
 * locally or remotely, reapplies installer, USB, system and web restrictions. Network isolation,
 * share audit and the endpoint agent are optional, and each use of them checks for null first. A
 * NAS section loads FTP backup settings once at construction, can test them, and on save persists
 * them and raises NasConfigSaved.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using DallaRex.Core.Models;
using DallaRex.Services.Security;
using DallaRex.Services.Remote;
using DallaRex.UI.Common;

namespace DallaRex.UI.ViewModels;

/// <summary>
/// ViewModel for the Administrator & Security view.
/// Manages Licensing, Installer Blocking, USB Storage, Process/Panel Restrictions, and Web Domain Filtering.
/// </summary>
public class AdminSecurityViewModel : ViewModelBase
{
    private readonly ILicenseService _licenseService;
    private readonly IInstallerBlockerService _installerBlockerService;
    private readonly IUsbStorageBlockerService _usbStorageBlockerService;
    private readonly ISystemRestrictionService _systemRestrictionService;
    private readonly IWebFilterService _webFilterService;
    /// <summary>
    /// Optional services may be null when not supplied to the constructor; every member that
    /// touches them returns early or falls back when they are absent.
    /// </summary>
    private readonly INetworkIsolationService? _networkIsolationService;
    private readonly INetworkShareAuditService? _networkShareAuditService;
    private readonly IEndpointAgentService? _endpointAgentService;

    /// <summary>
    /// Text bound to the key entry box; it is cleared only after a successful activation, so a
    /// rejected key stays visible for correction.
    /// </summary>
    private string _licenseKeyInput = string.Empty;
    private string _activationFeedbackMessage = string.Empty;
    private bool _isActivationError;

    /// <summary>
    /// These flags mirror live service state. RefreshState overwrites them from the services, and
    /// the toggle commands flip them after calling a service, so setting one directly only changes
    /// what the view shows until the next refresh.
    /// </summary>
    private bool _isInstallerBlockingEnabled;
    private bool _isUsbStorageBlocked;
    private bool _isTaskManagerBlocked;
    private bool _isControlPanelBlocked;
    private bool _isWebFilterEnabled;
    private bool _isNetworkIsolated;
    private string _usbStatusMessage = string.Empty;
    /// <summary>
    /// Sum of the installer blocker's count and the web filter's attempt count, recomputed on
    /// refresh and on each block event; ClearHistory sets it to 0.
    /// </summary>
    private int _blockedCount;

    // Fields for Web Domain Blacklist Management
    private string _newDomainInput = string.Empty;

    /// <summary>
    /// Read from the service on every access with no caching, so the view sees a licence change
    /// only when RefreshState raises the notification.
    /// </summary>
    public bool IsLicensed => _licenseService.IsPremiumActive;

    // Functional permissions based on license scope
    public bool CanManageInstallers => _licenseService.CurrentLicense.CanManageInstallers;
    /// <summary>
    /// Each permission reads CurrentLicense on every access, whether or not a licence is active,
    /// which is why the toggle commands test IsLicensed before these flags.
    /// </summary>
    public bool CanManageUsb => _licenseService.CurrentLicense.CanManageUsb;
    public bool CanManageSystemRestrictions => _licenseService.CurrentLicense.CanManageSystemRestrictions;

    public string LicenseTierText
    {
        get
        {
            if (!IsLicensed)
                return "🛡️ POLITICĂ COMPANIE ACTIVĂ — RESTRICȚII IMPLICITE";

            // Any scope other than SoftwareOnly and UsbOnly, including any value added to the enum
            // later, falls through to the full administrator text.
            return _licenseService.CurrentLicense.Scope switch
            {
                LicenseScope.SoftwareOnly => "💻 MOD ADMINISTRATOR (EXCLUSIV INSTALARE PROGRAME)",
                LicenseScope.UsbOnly => "💾 MOD ADMINISTRATOR (EXCLUSIV STICK-URI USB)",
                _ => "👑 MOD ADMINISTRATOR FULL (CONTROL TOTAL 5 MODULE)"
            };
        }
    }

    public string RegisteredTo => _licenseService.CurrentLicense.RegisteredTo;

    /// <summary>
    /// Calls GetHardwareId on every read; ExecuteCopyHwid reads it twice, once for the clipboard
    /// and once for the message.
    /// </summary>
    public string HardwareId => _licenseService.GetHardwareId();

    public string LicenseKeyInput
    {
        get => _licenseKeyInput;
        set => SetField(ref _licenseKeyInput, value);
    }

    public string ActivationFeedbackMessage
    {
        get => _activationFeedbackMessage;
        set => SetField(ref _activationFeedbackMessage, value);
    }

    public bool IsActivationError
    {
        get => _isActivationError;
        set => SetField(ref _isActivationError, value);
    }

    public bool IsInstallerBlockingEnabled
    {
        get => _isInstallerBlockingEnabled;
        set => SetField(ref _isInstallerBlockingEnabled, value);
    }

    public bool IsUsbStorageBlocked
    {
        get => _isUsbStorageBlocked;
        set => SetField(ref _isUsbStorageBlocked, value);
    }

    public bool IsTaskManagerBlocked
    {
        get => _isTaskManagerBlocked;
        set => SetField(ref _isTaskManagerBlocked, value);
    }

    public bool IsControlPanelBlocked
    {
        get => _isControlPanelBlocked;
        set => SetField(ref _isControlPanelBlocked, value);
    }

    public bool IsWebFilterEnabled
    {
        get => _isWebFilterEnabled;
        set => SetField(ref _isWebFilterEnabled, value);
    }

    public bool IsNetworkIsolated
    {
        get => _isNetworkIsolated;
        set => SetField(ref _isNetworkIsolated, value);
    }

    public string UsbStatusMessage
    {
        get => _usbStatusMessage;
        set => SetField(ref _usbStatusMessage, value);
    }

    public string NewDomainInput
    {
        get => _newDomainInput;
        set => SetField(ref _newDomainInput, value);
    }

    public string WebFilterRedirectUrl => _webFilterService.RedirectUrl;

    /// <summary>
    /// LastSyncTime is nullable. Null gives the "not synchronised" text; a value such as 14:05:09
    /// is shown as hours, minutes and seconds only, with no date.
    /// </summary>
    public string WebFilterSyncInfo
    {
        get
        {
            var time = _webFilterService.LastSyncTime;
            return time != null ? $"Sincronizat: {time.Value:HH:mm:ss}" : "Nesincronizat";
        }
    }

    public string WebFilterThreatStats
    {
        get
        {
            var manualCount = _webFilterService.ManualDomains.Count;
            
            // Both branches print the manual count. With 3 domains the text adds the note that
            // external feeds are off; with 0 it shows only the count.
            if (manualCount > 0)
            {
                return $"{manualCount} domenii manuale active (Feed-uri externe dezactivate pentru viteză)";
            }
            
            return $"{manualCount} domenii manuale configurate";
        }
    }

    public int BlockedCount
    {
        get => _blockedCount;
        set => SetField(ref _blockedCount, value);
    }

    /// <summary>
    /// Every command is created once in the constructor and never replaced, so bindings can hold on
    /// to them.
    /// </summary>
    public ICommand ActivateLicenseCommand { get; }
    public ICommand DeactivateLicenseCommand { get; }
    public ICommand ToggleInstallerProtectionCommand { get; }
    public ICommand ToggleUsbStorageCommand { get; }
    public ICommand ToggleTaskManagerCommand { get; }
    public ICommand ToggleControlPanelCommand { get; }
    public ICommand ToggleWebFilterCommand { get; }
    public ICommand ToggleNetworkIsolationCommand { get; }
    public ICommand CloseShareCommand { get; }
    public ICommand CloseAllSharesCommand { get; }
    public ICommand RefreshSharesCommand { get; }
    public ICommand SyncCloudRulesCommand { get; }
    public ICommand AddWebDomainCommand { get; }
    public ICommand RemoveWebDomainCommand { get; }
    public ICommand OpenCloudPanelCommand { get; }
    public ICommand CopyHwidCommand { get; }
    public ICommand ClearHistoryCommand { get; }

    /// <summary>
    /// Newest events sit at index 0. A refresh rebuilds this list from the installer service's
    /// RecentEvents, so web-domain entries added by OnDomainBlocked remain only until the next
    /// refresh.
    /// </summary>
    public ObservableCollection<BlockedEventInfo> BlockedEvents { get; } = new ObservableCollection<BlockedEventInfo>();
    public ObservableCollection<string> BlockedWebDomains { get; } = new ObservableCollection<string>();
    public ObservableCollection<NetworkShareItem> NetworkShares { get; } = new ObservableCollection<NetworkShareItem>();
    // --- Section: FTP NAS Backup Configuration ---
    private string _nasHost = "192.168.1.198";
    /// <summary>
    /// The port is held as text so the input box accepts anything; testing and saving parse it with
    /// int.TryParse and use 21 when the text is unparsable or not positive.
    /// </summary>
    private string _nasPort = "21";
    private string _nasUsername = "nasuser";
    private string _nasPassword = "";
    private string _nasRemoteDir = "/";
    /// <summary>
    /// Controls whether the password box shows plain text; RefreshState forces it back to false
    /// whenever the licence lacks system-restriction rights.
    /// </summary>
    private bool _nasIsPasswordVisible;
    private bool _nasUseTls;
    private bool _nasPassiveMode = true;
    /// <summary>
    /// Starts true and is written into the saved config by ExecuteSaveNasConfig; the connection
    /// test does not use it.
    /// </summary>
    private bool _nasAdminLocked = true;
    private string _nasStatusMessage = "";
    /// <summary>
    /// True only while ExecuteTestNasConnectionAsync runs; the finally block there resets it even
    /// when the test throws.
    /// </summary>
    private bool _nasIsTesting;
    private bool _nasTestSuccess;

    public string NasHost
    {
        get => _nasHost;
        set => SetField(ref _nasHost, value);
    }

    public string NasPort
    {
        get => _nasPort;
        set => SetField(ref _nasPort, value);
    }

    public string NasUsername
    {
        get => _nasUsername;
        set => SetField(ref _nasUsername, value);
    }

    public string NasPassword
    {
        get => _nasPassword;
        set => SetField(ref _nasPassword, value);
    }

    public bool NasIsPasswordVisible
    {
        get => _nasIsPasswordVisible;
        set
        {
            // SetField returns true only when the value actually changed, so the icon notification
            // fires only on a real change.
            if (SetField(ref _nasIsPasswordVisible, value))
            {
                OnPropertyChanged(nameof(NasPasswordToggleIcon));
            }
        }
    }

    /// <summary>
    /// Derived from the backing field, so it changes only through the NasIsPasswordVisible setter,
    /// which raises its notification.
    /// </summary>
    public string NasPasswordToggleIcon => _nasIsPasswordVisible ? "👁️" : "🔒";

    public string NasRemoteDir
    {
        get => _nasRemoteDir;
        set => SetField(ref _nasRemoteDir, value);
    }

    public bool NasUseTls
    {
        get => _nasUseTls;
        set => SetField(ref _nasUseTls, value);
    }

    public bool NasPassiveMode
    {
        get => _nasPassiveMode;
        set => SetField(ref _nasPassiveMode, value);
    }

    public bool NasAdminLocked
    {
        get => _nasAdminLocked;
        set => SetField(ref _nasAdminLocked, value);
    }

    public string NasStatusMessage
    {
        get => _nasStatusMessage;
        set => SetField(ref _nasStatusMessage, value);
    }

    public bool NasIsTesting
    {
        get => _nasIsTesting;
        set => SetField(ref _nasIsTesting, value);
    }

    public bool NasTestSuccess
    {
        get => _nasTestSuccess;
        set => SetField(ref _nasTestSuccess, value);
    }

    public ICommand TestNasConnectionCommand { get; }
    public ICommand SaveNasConfigCommand { get; }
    public ICommand ToggleNasPasswordVisibilityCommand { get; }

    /// <summary>Raised after the NAS account is saved, so the Backup page takes it over.</summary>
    public event Action<DallaRex.Services.Backup.BackupConfig>? NasConfigSaved;

    /// <summary>
    /// The order here matters: the fields are set first, then the commands, then the event
    /// subscriptions, then the default restrictions, and RefreshState runs last so the first view
    /// reflects the services after those defaults are applied.
    /// </summary>
    public AdminSecurityViewModel(
        ILicenseService licenseService,
        IInstallerBlockerService installerBlockerService,
        IUsbStorageBlockerService usbStorageBlockerService,
        ISystemRestrictionService systemRestrictionService,
        IWebFilterService webFilterService,
        INetworkIsolationService? networkIsolationService = null,
        INetworkShareAuditService? networkShareAuditService = null,
        IEndpointAgentService? endpointAgentService = null)
    {
        _licenseService = licenseService;
        _installerBlockerService = installerBlockerService;
        _usbStorageBlockerService = usbStorageBlockerService;
        _systemRestrictionService = systemRestrictionService;
        _webFilterService = webFilterService;
        _networkIsolationService = networkIsolationService;
        _networkShareAuditService = networkShareAuditService;
        _endpointAgentService = endpointAgentService;

        ActivateLicenseCommand = new RelayCommand(_ => ExecuteActivateLicense());
        DeactivateLicenseCommand = new RelayCommand(_ => ExecuteDeactivateLicense());
        ToggleInstallerProtectionCommand = new RelayCommand(_ => ExecuteToggleInstallerProtection());
        ToggleUsbStorageCommand = new RelayCommand(_ => ExecuteToggleUsbStorage());
        ToggleTaskManagerCommand = new RelayCommand(_ => ExecuteToggleTaskManager());
        ToggleControlPanelCommand = new RelayCommand(_ => ExecuteToggleControlPanel());
        ToggleWebFilterCommand = new RelayCommand(_ => ExecuteToggleWebFilter());
        // The async commands await their task inside the lambda, so an exception that escapes the
        // awaited method surfaces through the command delegate rather than being held in an
        // unobserved task.
        ToggleNetworkIsolationCommand = new RelayCommand(async _ => await ExecuteToggleNetworkIsolationAsync());
        // The command parameter is expected to be the share name; a null or non-string parameter
        // becomes an empty string, which ExecuteCloseShareAsync ignores.
        CloseShareCommand = new RelayCommand(async param => await ExecuteCloseShareAsync(param as string ?? ""));
        CloseAllSharesCommand = new RelayCommand(async _ => await ExecuteCloseAllSharesAsync());
        RefreshSharesCommand = new RelayCommand(async _ => await RefreshSharesAsync());
        SyncCloudRulesCommand = new RelayCommand(async _ => await ExecuteSyncCloudRulesAsync());
        AddWebDomainCommand = new RelayCommand(_ => ExecuteAddWebDomain());
        // As with CloseShareCommand, a non-string parameter becomes empty and
        // ExecuteRemoveWebDomain then does nothing after its licence check.
        RemoveWebDomainCommand = new RelayCommand(param => ExecuteRemoveWebDomain(param as string ?? ""));
        OpenCloudPanelCommand = new RelayCommand(_ => ExecuteOpenCloudPanel());
        CopyHwidCommand = new RelayCommand(_ => ExecuteCopyHwid());
        ClearHistoryCommand = new RelayCommand(_ => ExecuteClearHistory());

        // Initialize NAS Backup Configuration Commands and load persisted configuration
        LoadNasConfig();
        // LoadNasConfig runs just before this and writes the backing fields directly without
        // raising notifications; the view reads those values when it first binds.
        TestNasConnectionCommand = new RelayCommand(async _ => await ExecuteTestNasConnectionAsync());
        SaveNasConfigCommand = new RelayCommand(_ => ExecuteSaveNasConfig());
        // Only a FULL / MASTER licence may show the stored password; hiding it is always allowed.
        ToggleNasPasswordVisibilityCommand = new RelayCommand(_ => NasIsPasswordVisible = !NasIsPasswordVisible && CanManageSystemRestrictions);

        // Subscribe to events
        _installerBlockerService.InstallerBlocked += OnInstallerBlocked;
        // Service state events set the mirror flags directly. RulesUpdated instead marshals a full
        // RefreshState onto the UI thread, and it does nothing when there is no current
        // Application.
        _installerBlockerService.StateChanged += (_, state) => IsInstallerBlockingEnabled = state;

        _webFilterService.DomainBlocked += OnDomainBlocked;
        _webFilterService.StateChanged += (_, state) => IsWebFilterEnabled = state;
        _webFilterService.RulesUpdated += (_, _) => Application.Current?.Dispatcher?.Invoke(RefreshState);

        // Handles licence changes pushed from the server. A loss reapplies every restriction
        // regardless of scope; a gain lifts only what the new scope permits, and modules outside
        // the scope keep their current state.
        _licenseService.LicenseStatusChanged += (_, isNowActive) =>
        {
            // Invoke runs synchronously on the UI thread, so the service changes, the feedback
            // text and RefreshState complete before the raising thread continues.
            Application.Current?.Dispatcher?.Invoke(() =>
            {
                if (!isNowActive)
                {
                    // Licența a fost revocată sau a expirat remote! Redeclanșăm restricțiile MASTER complete
                    _installerBlockerService.EnableProtection();
                    _usbStorageBlockerService.SetUsbStorageBlocked(true);
                    _systemRestrictionService.ApplyAllRestrictions(true);
                    _webFilterService.EnableFilter();
                    ActivationFeedbackMessage = "⚠️ ATENȚIE: Licența a fost SUSPENDATĂ sau REVOCATĂ de pe server! Toate restricțiile au fost reactivate.";
                    IsActivationError = true;
                }
                else
                {
                    // Licența a fost activată remote (ex: Admin a cumpărat sau a ridicat licența)!
                    if (CanManageInstallers) _installerBlockerService.DisableProtection();
                    // The Can* flags read the newly active licence directly from the service, so
                    // they already reflect the remote activation without a prior refresh.
                    if (CanManageUsb) _usbStorageBlockerService.SetUsbStorageBlocked(false);
                    if (CanManageSystemRestrictions)
                    {
                        _systemRestrictionService.SetTaskManagerBlocked(false);
                        _systemRestrictionService.SetControlPanelBlocked(false);
                        _webFilterService.DisableFilter();
                    }
                    ActivationFeedbackMessage = "👑 Licență Administrator ACTIVATĂ cu succes de la distanță din Panoul Cloud!";
                    IsActivationError = false;
                }
                // Runs after the services have been changed, so the mirrored flags pick up the
                // states just applied in either branch.
                RefreshState();
            });
        };

        // Default protections on startup if not licensed - BLOCAT IMPLICIT automat!
        if (!_licenseService.IsPremiumActive)
        {
            // With no active licence, every module is locked at startup. With a licence, the next
            // branch only locks the modules its scope does not cover and leaves the permitted ones
            // as the services currently have them.
            _installerBlockerService.EnableProtection();
            _usbStorageBlockerService.SetUsbStorageBlocked(true);
            _systemRestrictionService.ApplyAllRestrictions(true);
            _webFilterService.EnableFilter();
        }
        else
        {
            if (!CanManageInstallers) _installerBlockerService.EnableProtection();
            if (!CanManageUsb) _usbStorageBlockerService.SetUsbStorageBlocked(true);
            if (!CanManageSystemRestrictions)
            {
                _systemRestrictionService.ApplyAllRestrictions(true);
                _webFilterService.EnableFilter();
            }
        }

        // Fills every bound property and collection for the first display; without it the flags
        // would keep their default false values.
        RefreshState();
    }

    /// <summary>
    /// Notifies the view of each computed property, hides the NAS password when the licence no
    /// longer allows it, re-reads each live service status into the mirror fields, rebuilds both
    /// collections and starts a share refresh without waiting for it.
    /// </summary>
    public void RefreshState()
    {
        OnPropertyChanged(nameof(IsLicensed));
        OnPropertyChanged(nameof(CanManageInstallers));
        OnPropertyChanged(nameof(CanManageUsb));
        OnPropertyChanged(nameof(CanManageSystemRestrictions));
        // The password is hidden here because a licence downgrade or revocation arrives through
        // RefreshState; showing it again needs the toggle command, which also checks the
        // permission.
        if (!CanManageSystemRestrictions) NasIsPasswordVisible = false;
        OnPropertyChanged(nameof(LicenseTierText));
        OnPropertyChanged(nameof(RegisteredTo));
        OnPropertyChanged(nameof(HardwareId));
        OnPropertyChanged(nameof(WebFilterRedirectUrl));
        OnPropertyChanged(nameof(WebFilterSyncInfo));
        OnPropertyChanged(nameof(WebFilterThreatStats));

        IsInstallerBlockingEnabled = _installerBlockerService.IsEnabled;
        // For example, 3 blocked installers and 5 blocked web attempts give 8.
        BlockedCount = _installerBlockerService.BlockedCount + _webFilterService.BlockedAttemptsCount;
        
        // Queries the actual USB status rather than trusting the mirror flag, so a change made
        // outside this view shows up on refresh.
        IsUsbStorageBlocked = _usbStorageBlockerService.QueryCurrentStatus();
        UsbStatusMessage = IsUsbStorageBlocked 
            ? "🔒 Stick-urile USB de stocare sunt BLOCATE. Tastatura, mouse-ul și perifericele funcționează normal." 
            : "🔓 Porturile USB de stocare sunt DEBLOCATE temporar pentru mentenanță.";

        IsTaskManagerBlocked = _systemRestrictionService.QueryTaskManagerStatus();
        IsControlPanelBlocked = _systemRestrictionService.QueryControlPanelStatus();
        IsWebFilterEnabled = _webFilterService.IsEnabled;
        // With no isolation service the flag is always false.
        IsNetworkIsolated = _networkIsolationService?.IsIsolated ?? false;

        SyncBlockedEvents();
        SyncWebDomains();
        // The task is discarded on purpose; RefreshSharesAsync catches its own exceptions, so a
        // failed share query cannot break the refresh.
        _ = RefreshSharesAsync();
    }

    /// <summary>
    /// Declared async void because a command invokes it. After the empty-key check, the server
    /// result's message and success flag drive the feedback text directly.
    /// </summary>
    private async void ExecuteActivateLicense()
    {
        if (string.IsNullOrWhiteSpace(LicenseKeyInput))
        {
            ActivationFeedbackMessage = "Vă rugăm să introduceți cheia de licență de administrator.";
            IsActivationError = true;
            return;
        }

        ActivationFeedbackMessage = "⏳ Se verifică licența pe serverul license-server.example...";
        IsActivationError = false;

        var result = await _licenseService.ActivateLicenseAsync(LicenseKeyInput);
        ActivationFeedbackMessage = result.Message;
        IsActivationError = !result.Success;

        // Only a successful activation clears the key and applies the scope. A failed one leaves
        // the input and every restriction unchanged.
        if (result.Success)
        {
            LicenseKeyInput = string.Empty;
            // This refresh shows the new licence at once; the refresh at the end picks up the
            // service states changed in between.
            RefreshState();
            
            // Activăm automat restricțiile/deblocările bazate pe scope-ul licenței active
            if (CanManageInstallers) _installerBlockerService.DisableProtection(); else _installerBlockerService.EnableProtection();
            if (CanManageUsb) _usbStorageBlockerService.SetUsbStorageBlocked(false); else _usbStorageBlockerService.SetUsbStorageBlocked(true);
            
            if (CanManageSystemRestrictions)
            {
                _systemRestrictionService.SetTaskManagerBlocked(false);
                _systemRestrictionService.SetControlPanelBlocked(false);
                _webFilterService.DisableFilter();
            }
            else
            {
                _systemRestrictionService.SetTaskManagerBlocked(true);
                _systemRestrictionService.SetControlPanelBlocked(true);
                _webFilterService.EnableFilter();
            }
            
            RefreshState();
        }
    }

    /// <summary>
    /// Restrictions are reapplied before the licence is dropped, so the machine is locked again
    /// even if DeactivateLicense or the server reset fails.
    /// </summary>
    private void ExecuteDeactivateLicense()
    {
        // Reactivare automată de urgență a tuturor restricțiilor la delogare pentru securitatea sistemului!
        _installerBlockerService.EnableProtection();
        _usbStorageBlockerService.SetUsbStorageBlocked(true);
        _systemRestrictionService.ApplyAllRestrictions(true);
        _webFilterService.EnableFilter();

        _licenseService.DeactivateLicense();

        // Resetăm licența și pe serverul principal pentru a se revoca complet din interfața Cloud Admin!
        if (_endpointAgentService != null)
        {
            // The server reset runs on the thread pool and is not awaited; any exception is
            // swallowed, so the local logout always completes and the feedback appears
            // immediately.
            _ = System.Threading.Tasks.Task.Run(async () =>
            {
                try
                {
                    await _endpointAgentService.ResetLicenseOnServerAsync();
                }
                catch
                {
                    // Ignorăm erorile de rețea la delogarea locală
                }
            });
        }

        ActivationFeedbackMessage = "Sesiunea de Administrator s-a încheiat. Restricțiile de securitate (Instalare Programe, Stick-uri USB, Task Manager, Panou de Control și Filtrare Web) au fost REACTIVATE automat, iar stația a revenit la starea Gratuit în Cloud!";
        IsActivationError = false;
        RefreshState();
    }

    /// <summary>
    /// Two gates: first any active licence, then the installer permission. The second message
    /// assumes the only key lacking that permission is a USB-only one.
    /// </summary>
    private void ExecuteToggleInstallerProtection()
    {
        if (!IsLicensed)
        {
            MessageBox.Show("Pentru a permite instalarea de programe pe acest computer de companie, trebuie să introduceți Cheia de Licență a Administratorului de Sistem!",
                "Acces Restricționat de Administrator", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (!CanManageInstallers)
        {
            MessageBox.Show("Cheia de licență activă este emisă exclusiv pentru modulul de Stick-uri USB și NU permite modificarea politicii de instalare programe!",
                "Permisiune Neacordată în Licență", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The direction comes from the mirror flag, not a fresh query, and the service call's
        // outcome is not checked before the flag is flipped.
        if (IsInstallerBlockingEnabled)
        {
            _installerBlockerService.DisableProtection();
            IsInstallerBlockingEnabled = false;
        }
        else
        {
            _installerBlockerService.EnableProtection();
            IsInstallerBlockingEnabled = true;
        }
    }

    private void ExecuteToggleUsbStorage()
    {
        if (!IsLicensed)
        {
            MessageBox.Show("Pentru a debloca stick-urile USB pe acest computer de companie, trebuie să introduceți Cheia de Licență a Administratorului de Sistem!",
                "Acces Restricționat de Administrator", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (!CanManageUsb)
        {
            MessageBox.Show("Cheia de licență activă este emisă exclusiv pentru modulul de Instalare Programe și NU permite modificarea blocării stick-urilor USB!",
                "Permisiune Neacordată în Licență", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The target is the opposite of the mirrored state. The flag and status text change only
        // when the service reports success; otherwise the service message is shown and both stay
        // as they were.
        var targetBlockState = !IsUsbStorageBlocked;
        var result = _usbStorageBlockerService.SetUsbStorageBlocked(targetBlockState);

        if (result.Success)
        {
            IsUsbStorageBlocked = targetBlockState;
            UsbStatusMessage = targetBlockState 
                ? "🔒 Stick-urile USB de stocare sunt BLOCATE. Tastatura, mouse-ul și perifericele funcționează normal." 
                : "🔓 Porturile USB de stocare sunt DEBLOCATE temporar pentru mentenanță.";
        }
        else
        {
            MessageBox.Show(result.Message, "Eroare Permisiuni", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void ExecuteToggleTaskManager()
    {
        if (!IsLicensed)
        {
            MessageBox.Show("Pentru a debloca Windows Task Manager pe acest computer de companie, trebuie să introduceți Cheia de Licență a Administratorului de Sistem!",
                "Acces Restricționat de Administrator", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (!CanManageSystemRestrictions)
        {
            MessageBox.Show("Cheia de licență activă nu este de tip FULL / MASTER și NU permite modificarea restricțiilor de Task Manager!",
                "Permisiune Neacordată în Licență", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Same pattern as the USB toggle: flip the mirrored state, and keep it only if the service
        // reports success.
        var targetBlockState = !IsTaskManagerBlocked;
        var result = _systemRestrictionService.SetTaskManagerBlocked(targetBlockState);

        if (result.Success)
        {
            IsTaskManagerBlocked = targetBlockState;
        }
        else
        {
            MessageBox.Show(result.Message, "Eroare Permisiuni", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void ExecuteToggleControlPanel()
    {
        if (!IsLicensed)
        {
            MessageBox.Show("Pentru a debloca Panoul de Control și Dezinstalarea Aplicațiilor, trebuie să introduceți Cheia de Licență a Administratorului de Sistem!",
                "Acces Restricționat de Administrator", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (!CanManageSystemRestrictions)
        {
            MessageBox.Show("Cheia de licență activă nu este de tip FULL / MASTER și NU permite modificarea restricțiilor de Panou de Control / Dezinstalare!",
                "Permisiune Neacordată în Licență", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The mirror flag changes only on success, so a failed registry or permission change
        // leaves the view matching the previous state.
        var targetBlockState = !IsControlPanelBlocked;
        var result = _systemRestrictionService.SetControlPanelBlocked(targetBlockState);

        if (result.Success)
        {
            IsControlPanelBlocked = targetBlockState;
        }
        else
        {
            MessageBox.Show(result.Message, "Eroare Permisiuni", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void ExecuteToggleWebFilter()
    {
        if (!IsLicensed)
        {
            MessageBox.Show("Pentru a debloca Filtrarea Web pe acest computer de companie, trebuie să introduceți Cheia de Licență a Administratorului de Sistem!",
                "Acces Restricționat de Administrator", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (!CanManageSystemRestrictions)
        {
            MessageBox.Show("Cheia de licență activă nu este de tip FULL / MASTER și NU permite modificarea modulului de Filtrare Web!",
                "Permisiune Neacordată în Licență", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // As with installer protection, the flag flips from the mirror without checking a result
        // from the service.
        if (IsWebFilterEnabled)
        {
            _webFilterService.DisableFilter();
            IsWebFilterEnabled = false;
        }
        else
        {
            _webFilterService.EnableFilter();
            IsWebFilterEnabled = true;
        }
    }

    /// <summary>
    /// Has no licence gate. RefreshState runs before the dialog, so the new sync time and domain
    /// counts are already visible behind the message box.
    /// </summary>
    private async System.Threading.Tasks.Task ExecuteSyncCloudRulesAsync()
    {
        var result = await _webFilterService.SyncWithCloudAsync();
        RefreshState();
        MessageBox.Show(result.Message, "Sincronizare Reguli Cloud", MessageBoxButton.OK, 
            result.Success ? MessageBoxImage.Information : MessageBoxImage.Warning);
    }

    /// <summary>
    /// Permission is checked before input, so an unlicensed user gets the refusal even with an
    /// empty box. An empty or whitespace entry returns silently, and the text reaches the service
    /// untrimmed.
    /// </summary>
    private void ExecuteAddWebDomain()
    {
        if (!IsLicensed || !CanManageSystemRestrictions)
        {
            MessageBox.Show("Doar un Master Administrator poate adăuga domenii în lista de filtrare web!", "Permisiune Refuzată", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (string.IsNullOrWhiteSpace(NewDomainInput))
        {
            return;
        }

        // Only on success is the box cleared and the domain list rebuilt from the service; on
        // failure the entry stays for editing and the service message is shown.
        var result = _webFilterService.AddDomain(NewDomainInput);
        if (result.Success)
        {
            NewDomainInput = string.Empty;
            RefreshState();
        }
        else
        {
            MessageBox.Show(result.Message, "Adăugare Domeniu", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Removal is called only for a non-blank name, and its outcome is not checked; the refresh
    /// shows whatever the service now holds.
    /// </summary>
    private void ExecuteRemoveWebDomain(string domain)
    {
        if (!IsLicensed || !CanManageSystemRestrictions)
        {
            MessageBox.Show("Doar un Master Administrator poate elimina domenii din lista de filtrare web!", "Permisiune Refuzată", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (!string.IsNullOrWhiteSpace(domain))
        {
            _webFilterService.RemoveDomain(domain);
            RefreshState();
        }
    }

    /// <summary>
    /// UseShellExecute set to true lets the shell open the address in the default browser. Any
    /// failure is swallowed, so nothing is shown when no browser is available.
    /// </summary>
    private void ExecuteOpenCloudPanel()
    {
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = "http://blocked-access.example/admin/",
                UseShellExecute = true
            });
        }
        catch { }
    }

    /// <summary>
    /// Clipboard access can throw when another process holds the clipboard; the empty catch then
    /// skips the confirmation dialog as well.
    /// </summary>
    private void ExecuteCopyHwid()
    {
        try
        {
            Clipboard.SetText(HardwareId);
            MessageBox.Show($"Hardware ID-ul a fost copiat în Clipboard:\n\n{HardwareId}\n\nTrimiteți acest cod Administratorului de sistem (Mihai) pentru a genera licența de deblocare.", 
                "HWID Copiat", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch { }
    }

    /// <summary>
    /// Only the installer history is cleared. The count is set to 0 even though the web filter's
    /// attempt count is not reset, so the next refresh or block event recomputes it from both
    /// services.
    /// </summary>
    private void ExecuteClearHistory()
    {
        _installerBlockerService.ClearHistory();
        SyncBlockedEvents();
        BlockedCount = 0;
    }

    /// <summary>
    /// Block events can arrive on a service thread, so the insert and the recount are marshalled
    /// onto the UI thread that owns the collection.
    /// </summary>
    private void OnInstallerBlocked(object? sender, BlockedEventInfo info)
    {
        Application.Current?.Dispatcher?.Invoke(() =>
        {
            BlockedEvents.Insert(0, info);
            BlockedCount = _installerBlockerService.BlockedCount + _webFilterService.BlockedAttemptsCount;
        });
    }

    /// <summary>
    /// Builds a display entry for a blocked web domain, stamped with local time, and puts it at the
    /// top of the list alongside the installer events.
    /// </summary>
    private void OnDomainBlocked(object? sender, string domain)
    {
        Application.Current?.Dispatcher?.Invoke(() =>
        {
            var info = new BlockedEventInfo
            {
                Timestamp = DateTime.Now,
                ProcessName = "WebBrowser (Navigare Restricționată)",
                Details = $"Accesul la site-ul '{domain}' a fost interceptat și redirecționat automat către 'blocked-access.example'."
            };
            BlockedEvents.Insert(0, info);
            // Keeps at most 100 entries by dropping the last, which is the oldest; with 100
            // entries, the 101st insert removes the bottom one.
            if (BlockedEvents.Count > 100) BlockedEvents.RemoveAt(BlockedEvents.Count - 1);
            BlockedCount = _installerBlockerService.BlockedCount + _webFilterService.BlockedAttemptsCount;
        });
    }

    /// <summary>
    /// Without an isolation service the command does nothing, not even the licence message. Both
    /// directions change the flag only when the service returns true, and a false result shows no
    /// message.
    /// </summary>
    private async System.Threading.Tasks.Task ExecuteToggleNetworkIsolationAsync()
    {
        if (_networkIsolationService == null) return;

        if (!IsLicensed || !CanManageSystemRestrictions)
        {
            MessageBox.Show("Modulul de Izolare Rețea (Carantină) necesită licență activă de Administrator.",
                "Acces Restricționat", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Lifting isolation needs no confirmation; entering it requires an explicit Yes.
        if (IsNetworkIsolated)
        {
            // Dezactivare carantină
            var success = await _networkIsolationService.UnisolateEndpointAsync();
            if (success)
            {
                IsNetworkIsolated = false;
                MessageBox.Show("Carantina a fost eliminată. Conexiunea completă de rețea a fost restabilită.",
                    "Rețea Restaurată", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
        else
        {
            // Activare carantină cu confirmare de securitate
            var result = MessageBox.Show(
                "Sigur doriți să IZOLAȚI acest PC din rețeaua locală și Internet?\n\nStația va rămâne conectată doar cu serverul central de administrare (192.168.1.111).",
                "Confirmare Izolare Rețea (Carantină)", 
                MessageBoxButton.YesNo, 
                MessageBoxImage.Warning);

            if (result == MessageBoxResult.Yes)
            {
                // The reason string is passed to the service as given, marking this as a manual
                // switch from the local interface.
                var success = await _networkIsolationService.IsolateEndpointAsync("Comutare manuală din interfața locală");
                if (success)
                {
                    IsNetworkIsolated = true;
                    MessageBox.Show("PC-ul a fost izolat în carantină! Tot traficul neautorizat este blocat.",
                        "Stație Izolată", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
        }
    }

    /// <summary>
    /// Public so the refresh can also be triggered from outside. The share query is awaited first,
    /// then the collection is rebuilt on the UI thread; any exception leaves the previous list in
    /// place.
    /// </summary>
    public async System.Threading.Tasks.Task RefreshSharesAsync()
    {
        if (_networkShareAuditService == null) return;

        try
        {
            var shares = await _networkShareAuditService.GetActiveSharesAsync();
            // Clearing and refilling inside one Invoke keeps the bound collection from being
            // changed off the UI thread.
            Application.Current?.Dispatcher?.Invoke(() =>
            {
                NetworkShares.Clear();
                foreach (var share in shares)
                {
                    NetworkShares.Add(share);
                }
            });
        }
        catch { }
    }

    /// <summary>
    /// A blank name or a missing service returns before the licence check, so neither case produces
    /// a message.
    /// </summary>
    private async System.Threading.Tasks.Task ExecuteCloseShareAsync(string shareName)
    {
        if (string.IsNullOrWhiteSpace(shareName) || _networkShareAuditService == null) return;

        if (!IsLicensed || !CanManageSystemRestrictions)
        {
            MessageBox.Show("Închiderea partajărilor de rețea necesită licență de Administrator.",
                "Acces Restricționat", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var result = MessageBox.Show(
            $"Sigur doriți să închideți partajarea de rețea '{shareName}'?",
            "Confirmare Închidere Partajare",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        if (result == MessageBoxResult.Yes)
        {
            // The list is refreshed only after a successful close; on failure the current list
            // stays as it is.
            var success = await _networkShareAuditService.CloseShareAsync(shareName);
            if (success)
            {
                await RefreshSharesAsync();
                MessageBox.Show($"Partajarea '{shareName}' a fost închisă cu succes.",
                    "Partajare Închisă", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                MessageBox.Show($"Eșec la închiderea partajării '{shareName}'.",
                    "Eroare", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }

    /// <summary>
    /// The close is confirmed with a Warning icon because it acts on every share at once; the
    /// refresh runs whether or not any share closed.
    /// </summary>
    private async System.Threading.Tasks.Task ExecuteCloseAllSharesAsync()
    {
        if (_networkShareAuditService == null) return;

        if (!IsLicensed || !CanManageSystemRestrictions)
        {
            MessageBox.Show("Închiderea partajărilor de rețea necesită licență de Administrator.",
                "Acces Restricționat", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var result = MessageBox.Show(
            "Sigur doriți să închideți TOATE partajările de rețea nesigure de pe această stație?",
            "Confirmare Închidere Totală Share-uri",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        if (result == MessageBoxResult.Yes)
        {
            // The count comes from the service, so 0 still produces the success message.
            var count = await _networkShareAuditService.CloseAllSharesAsync();
            await RefreshSharesAsync();
            MessageBox.Show($"{count} partajări de rețea au fost închise cu succes!",
                "Partajări Închise", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    /// <summary>
    /// Replaces the whole list with the installer service's recent events, in the order that
    /// service returns them.
    /// </summary>
    private void SyncBlockedEvents()
    {
        BlockedEvents.Clear();
        foreach (var evt in _installerBlockerService.RecentEvents)
        {
            BlockedEvents.Add(evt);
        }
    }

    /// <summary>
    /// Shows only manually added domains; the list is rebuilt from scratch, so removals and
    /// additions made through the service both appear.
    /// </summary>
    private void SyncWebDomains()
    {
        BlockedWebDomains.Clear();
        foreach (var domain in _webFilterService.ManualDomains)
        {
            BlockedWebDomains.Add(domain);
        }
    }

    /// <summary>
    /// Blank text or a non-positive port falls back to the same defaults as the field initialisers,
    /// and a null password becomes empty. The flags are copied as stored. Any exception leaves the
    /// initial values in place, and the fields are written without change notifications.
    /// </summary>
    private void LoadNasConfig()
    {
        try
        {
            var config = DallaRex.Services.Backup.BackupConfig.Load();
            _nasHost = string.IsNullOrWhiteSpace(config.Host) ? "192.168.1.198" : config.Host;
            // For example, Port 0 becomes "21" and Port 2121 becomes "2121".
            _nasPort = config.Port <= 0 ? "21" : config.Port.ToString();
            _nasUsername = string.IsNullOrWhiteSpace(config.Username) ? "nasuser" : config.Username;
            _nasPassword = config.Password ?? "";
            _nasRemoteDir = string.IsNullOrWhiteSpace(config.RemoteDir) ? "/" : config.RemoteDir;
            _nasUseTls = config.UseTls;
            _nasPassiveMode = config.PassiveMode;
            _nasAdminLocked = config.AdminLocked;
        }
        catch { }
    }

    /// <summary>
    /// Has no licence check, so any user can test the values currently on screen. The finally block
    /// always clears NasIsTesting, and an exception becomes a failed test with its message.
    /// </summary>
    private async System.Threading.Tasks.Task ExecuteTestNasConnectionAsync()
    {
        NasIsTesting = true;
        NasStatusMessage = "Conectare și testare NAS în curs...";
        try
        {
            // TryParse leaves port at 0 on failure, so "abc" becomes 21 and "-5" also becomes 21
            // through the next check.
            int.TryParse(NasPort, out int port);
            if (port <= 0) port = 21;

            // A fresh config built only for this test, with a 15-second timeout; nothing is saved,
            // and AdminLocked is not set on it.
            var config = new DallaRex.Services.Backup.BackupConfig
            {
                Host = NasHost.Trim(),
                Port = port,
                Username = NasUsername.Trim(),
                Password = NasPassword,
                RemoteDir = NasRemoteDir.Trim(),
                UseTls = NasUseTls,
                PassiveMode = NasPassiveMode,
                Timeout = 15
            };

            var syncService = new DallaRex.Services.Backup.FtpBackupSyncService(null);
            var (success, message) = await syncService.TestConnectionAsync(config);
            NasTestSuccess = success;
            NasStatusMessage = message;
        }
        catch (Exception ex)
        {
            NasTestSuccess = false;
            NasStatusMessage = $"Eroare la testare: {ex.Message}";
        }
        finally
        {
            NasIsTesting = false;
        }
    }

    /// <summary>
    /// Loads the stored config and overwrites only the fields shown here, so any other stored
    /// settings keep their saved values. An exception from loading, saving or a NasConfigSaved
    /// handler lands in the catch, which shows the error both in the status text and in a dialog.
    /// </summary>
    private void ExecuteSaveNasConfig()
    {
        if (!IsLicensed || !CanManageSystemRestrictions)
        {
            MessageBox.Show("Doar un Master Administrator poate modifica contul de backup NAS!", "Permisiune Refuzată", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        try
        {
            int.TryParse(NasPort, out int port);
            if (port <= 0) port = 21;

            var config = DallaRex.Services.Backup.BackupConfig.Load();
            config.Host = NasHost.Trim();
            config.Port = port;
            config.Username = NasUsername.Trim();
            config.Password = NasPassword;
            config.RemoteDir = NasRemoteDir.Trim();
            config.UseTls = NasUseTls;
            config.PassiveMode = NasPassiveMode;
            config.AdminLocked = NasAdminLocked;
            config.Save();
            // Raised only after Save returns, so subscribers receive a config that is already
            // persisted.
            NasConfigSaved?.Invoke(config);

            NasStatusMessage = "✅ Configurația NAS a fost salvată și blocată securizat pe această stație!";
            NasTestSuccess = true;
            MessageBox.Show(
                "Configurația contului de backup NAS a fost salvată cu succes!\n\nStația va folosi aceste credențiale securizate, iar utilizatorul obișnuit nu va putea vizualiza parola sau modifica parametrii.",
                "Backup NAS Configurat", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            NasStatusMessage = $"Eroare la salvare: {ex.Message}";
            NasTestSuccess = false;
            MessageBox.Show($"Eroare la salvare: {ex.Message}", "Eroare", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
