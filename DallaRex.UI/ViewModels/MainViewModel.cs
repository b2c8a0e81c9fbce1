using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using DallaRex.Core.Models;
using DallaRex.Services.Logging;
using DallaRex.Services.Remote;
using DallaRex.Services.Security;
using DallaRex.Services.Servers;
using DallaRex.Services.Tools;
using DallaRex.UI.Common;

namespace DallaRex.UI.ViewModels;

/// <summary>
/// DataContext of the main window: creates the services once, hands them to the page view models
/// (the licence service is shared by the admin and backup pages) and switches pages by name.
/// </summary>
public class MainViewModel : ViewModelBase
{
    private string _currentPage = "Chat";

    public ChatViewModel ChatViewModel { get; }
    public BackupViewModel BackupViewModel { get; }
    public ToolsViewModel ToolsViewModel { get; }
    public AdminSecurityViewModel AdminSecurityViewModel { get; }
    public ServerManagerViewModel ServerManagerViewModel { get; }
    public RadioViewModel RadioViewModel { get; }
    public AppSettings Settings { get; } = new AppSettings();

    /// <summary>Chat, Backup, Tools, Security, Servers or Radio.</summary>
    public string CurrentPage
    {
        get => _currentPage;
        set => SetField(ref _currentPage, value);
    }

    public ICommand NavigateCommand { get; }

    public MainViewModel()
    {
        IAppLogger logger = new AppLogger();
        var licenseService = new LicenseService();

        ChatViewModel = new ChatViewModel(logger);
        BackupViewModel = new BackupViewModel(logger, licenseService);
        ToolsViewModel = new ToolsViewModel(new ImageConverterService(), new FileHashService(), new BatchRenamerService(),
            new DnsManagerService(), new DocumentConverterService(logger), logger);
        AdminSecurityViewModel = new AdminSecurityViewModel(licenseService, new InstallerBlockerService(), new UsbStorageBlockerService(),
            new SystemRestrictionService(), new WebFilterService(), new NetworkIsolationService(), new NetworkShareAuditService(),
            new EndpointAgentService(licenseService));
        AdminSecurityViewModel.NasConfigSaved += BackupViewModel.ApplyCloudNasConfig;
        ServerManagerViewModel = new ServerManagerViewModel(new SshServerManagerService(), logger, DomainAndServerProtectionService.Instance);
        RadioViewModel = new RadioViewModel(logger);

        NavigateCommand = new RelayCommand(page =>
        {
            if (page is string name && !string.IsNullOrWhiteSpace(name)) CurrentPage = name;
        });

        _ = BackupViewModel.InitializeAsync();
        _ = ServerManagerViewModel.InitializeAsync();
        _ = RadioViewModel.InitializeAsync();
    }

    /// <summary>
    /// The tray's safe clean-up: deletes the temporary files no program holds open (a file in use
    /// cannot be deleted and is skipped) and shows what was freed.
    /// </summary>
    public async Task RunFullOptimizationAsync()
    {
        var (count, bytes) = await Task.Run(() =>
        {
            int deleted = 0;
            long freed = 0;
            var folders = new[] { Path.GetTempPath(), Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Temp") };
            foreach (var folder in folders.Where(Directory.Exists).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                foreach (var file in Directory.EnumerateFiles(folder, "*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true }))
                {
                    try
                    {
                        long size = new FileInfo(file).Length;
                        File.Delete(file);
                        deleted++;
                        freed += size;
                    }
                    catch
                    {
                        // In use or protected: left in place.
                    }
                }
            }
            return (deleted, freed);
        });

        MessageBox.Show($"Optimizarea rapidă s-a încheiat.\n\n{count} fișiere temporare nefolosite au fost șterse ({bytes / (1024.0 * 1024.0):F1} MB eliberați).",
            "ZALLENOR SRL OPTIMIZER - Optimizare Rapidă", MessageBoxButton.OK, MessageBoxImage.Information);
    }
}
