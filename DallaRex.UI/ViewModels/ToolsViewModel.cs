/*
 * Backs four tool panels: a conversion queue for images and documents, a file hash checker, a
 * batch renamer and a DNS manager. Each panel keeps its own observable collection and status
 * strings, and the commands built in the constructor pass UI actions to the injected services,
 * then write the results back into bound properties. Converter progress arrives through service
 * events that are marshalled onto the UI dispatcher. Hashes are computed per item in tasks that
 * are started but not awaited. DNS info is read at construction, when the DNS tab is opened, on
 * refresh and after a profile is applied successfully.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using DallaRex.Core.Models;
using DallaRex.Services.Logging;
using DallaRex.Services.Tools;
using DallaRex.UI.Common;

namespace DallaRex.UI.ViewModels;

/// <summary>
/// Properties raise change notifications through SetField; derived flags such as CanConvert have no
/// backing field, so every path that changes their inputs raises them by hand.
/// </summary>
public class ToolsViewModel : ViewModelBase
{
    private readonly IImageConverterService _imageConverterService;
    private readonly IDocumentConverterService _documentConverterService;
    private readonly IFileHashService _fileHashService;
    private readonly IBatchRenamerService _batchRenamerService;
    private readonly IDnsManagerService _dnsManagerService;
    /// <summary>
    /// Optional and may be null; the constructor also hands it to the fallback document converter.
    /// </summary>
    private readonly IAppLogger? _logger;

    /// <summary>
    /// A new source is created at the start of every conversion run; its token is checked before
    /// each item and passed to both converters, so one run shares one token.
    /// </summary>
    private CancellationTokenSource? _activeCts;

    /// <summary>
    /// Starts on the converter tab; SetSubTabCommand replaces it with the string passed from the
    /// view.
    /// </summary>
    private string _activeSubTab = "ImageConverter";
    public string ActiveSubTab
    {
        get => _activeSubTab;
        set => SetField(ref _activeSubTab, value);
    }

    // =========================================================================
    // 1. IMAGE CONVERTER
    // =========================================================================

    public ObservableCollection<ImageConversionItem> ImagesQueue { get; } = new();

    /// <summary>
    /// Only "Images" or "Documents" get through SetCategoryCommand, and AddFilesToQueue switches it
    /// after a one-kind drop; the setter refreshes both category flags and the empty-queue hint
    /// only when SetField reports a change.
    /// </summary>
    private string _converterCategory = "Images";
    public string ConverterCategory
    {
        get => _converterCategory;
        set
        {
            if (SetField(ref _converterCategory, value))
            {
                OnPropertyChanged(nameof(IsImagesCategory));
                OnPropertyChanged(nameof(IsDocumentsCategory));
                UpdateCategoryStatusText();
            }
        }
    }

    public bool IsImagesCategory => ConverterCategory == "Images";
    public bool IsDocumentsCategory => ConverterCategory == "Documents";

    /// <summary>
    /// When true, StartConversionAsync removes each successfully converted item from ImagesQueue as
    /// soon as its result arrives.
    /// </summary>
    private bool _autoRemoveConverted = true;
    public bool AutoRemoveConverted
    {
        get => _autoRemoveConverted;
        set => SetField(ref _autoRemoveConverted, value);
    }

    /// <summary>
    /// Mutated in place by SelectOutputFolderCommand, so that command raises the notification
    /// itself rather than relying on this setter.
    /// </summary>
    private ImageConversionOptions _conversionOptions = new();
    public ImageConversionOptions ConversionOptions
    {
        get => _conversionOptions;
        set => SetField(ref _conversionOptions, value);
    }

    private DocumentConversionOptions _docOptions = new();
    public DocumentConversionOptions DocOptions
    {
        get => _docOptions;
        set => SetField(ref _docOptions, value);
    }

    /// <summary>
    /// CanConvert depends on this flag, so a real change also raises CanConvert.
    /// </summary>
    private bool _isConverting;
    public bool IsConverting
    {
        get => _isConverting;
        set
        {
            if (SetField(ref _isConverting, value))
            {
                OnPropertyChanged(nameof(CanConvert));
            }
        }
    }

    /// <summary>
    /// Depends on ImagesQueue.Count as well, which raises no notification of its own; every method
    /// or command that adds to, removes from or clears the queue raises CanConvert explicitly.
    /// </summary>
    public bool CanConvert => !IsConverting && ImagesQueue.Count > 0;

    /// <summary>
    /// Percentage from 0 to 100, written both by the converter progress events and by the per-item
    /// loop in StartConversionAsync.
    /// </summary>
    private double _conversionProgress;
    public double ConversionProgress
    {
        get => _conversionProgress;
        set => SetField(ref _conversionProgress, value);
    }

    private string _conversionStatusText = "Trage fișiere aici sau apasă pe 'Adaugă' pentru a începe.";
    public string ConversionStatusText
    {
        get => _conversionStatusText;
        set => SetField(ref _conversionStatusText, value);
    }

    // =========================================================================
    // 2. FILE HASH VERIFIER
    // =========================================================================

    public ObservableCollection<FileHashItem> HashList { get; } = new();

    /// <summary>
    /// Every change re-evaluates all listed hashes through RecheckHashes, and newly added hash
    /// items copy the raw value as their ExpectedHash.
    /// </summary>
    private string _expectedHashInput = string.Empty;
    public string ExpectedHashInput
    {
        get => _expectedHashInput;
        set
        {
            if (SetField(ref _expectedHashInput, value))
            {
                RecheckHashes();
            }
        }
    }

    private bool _isHashing;
    public bool IsHashing
    {
        get => _isHashing;
        set => SetField(ref _isHashing, value);
    }

    // =========================================================================
    // 3. BATCH RENAMER
    // =========================================================================

    public ObservableCollection<BatchRenameItem> RenameItems { get; } = new();

    /// <summary>
    /// Read only when previews are generated, so edits show up after RefreshRenamePreviewCommand or
    /// for files added later.
    /// </summary>
    private BatchRenameOptions _renameOptions = new();
    public BatchRenameOptions RenameOptions
    {
        get => _renameOptions;
        set => SetField(ref _renameOptions, value);
    }

    private bool _isRenaming;
    public bool IsRenaming
    {
        get => _isRenaming;
        set => SetField(ref _isRenaming, value);
    }

    private string _renameStatusText = "Adaugă fișiere pentru a previzualiza noile nume.";
    public string RenameStatusText
    {
        get => _renameStatusText;
        set => SetField(ref _renameStatusText, value);
    }

    // =========================================================================
    // 4. DNS MANAGER
    // =========================================================================

    public ObservableCollection<DnsProfile> DnsProfiles { get; } = new();

    /// <summary>
    /// The constructor selects the first predefined profile; it stays null if the service returns
    /// none, and ApplySelectedDnsAsync then returns without doing anything.
    /// </summary>
    private DnsProfile? _selectedDnsProfile;
    public DnsProfile? SelectedDnsProfile
    {
        get => _selectedDnsProfile;
        set => SetField(ref _selectedDnsProfile, value);
    }

    /// <summary>
    /// The three DNS display strings keep their placeholder values until a RefreshDnsInfoAsync call
    /// succeeds.
    /// </summary>
    private string _currentPrimaryDns = "-";
    public string CurrentPrimaryDns
    {
        get => _currentPrimaryDns;
        set => SetField(ref _currentPrimaryDns, value);
    }

    private string _currentSecondaryDns = "-";
    public string CurrentSecondaryDns
    {
        get => _currentSecondaryDns;
        set => SetField(ref _currentSecondaryDns, value);
    }

    private string _currentDnsMode = "Necunoscut";
    public string CurrentDnsMode
    {
        get => _currentDnsMode;
        set => SetField(ref _currentDnsMode, value);
    }

    /// <summary>
    /// Guards ApplySelectedDnsAsync against a second apply starting while one is still awaiting the
    /// service.
    /// </summary>
    private bool _isApplyingDns;
    public bool IsApplyingDns
    {
        get => _isApplyingDns;
        set => SetField(ref _isApplyingDns, value);
    }

    private string _dnsStatusMessage = "Gata pentru optimizare DNS.";
    public string DnsStatusMessage
    {
        get => _dnsStatusMessage;
        set => SetField(ref _dnsStatusMessage, value);
    }

    // =========================================================================
    // COMMANDS
    // =========================================================================

    public RelayCommand SetSubTabCommand { get; }
    public RelayCommand SetCategoryCommand { get; }

    // Image Converter Commands
    public RelayCommand AddImagesCommand { get; }
    public RelayCommand AddDocumentsCommand { get; }
    public RelayCommand StartConversionCommand { get; }
    public RelayCommand ClearImagesCommand { get; }
    public RelayCommand RemoveImageCommand { get; }
    public RelayCommand SelectOutputFolderCommand { get; }
    public RelayCommand OpenOutputFolderCommand { get; }

    // Hash Commands
    public RelayCommand AddHashFilesCommand { get; }
    public RelayCommand ClearHashesCommand { get; }
    public RelayCommand PasteExpectedHashCommand { get; }
    public RelayCommand CopyHashCommand { get; }

    // Rename Commands
    public RelayCommand AddRenameFilesCommand { get; }
    public RelayCommand RefreshRenamePreviewCommand { get; }
    public RelayCommand ApplyRenameCommand { get; }
    public RelayCommand ClearRenameFilesCommand { get; }

    // DNS Commands
    public RelayCommand ApplyDnsProfileCommand { get; }
    public RelayCommand FlushDnsCommand { get; }
    public RelayCommand RefreshDnsCommand { get; }

    /// <summary>
    /// The document converter is optional; without one, a DocumentConverterService is created here
    /// using the same optional logger.
    /// </summary>
    public ToolsViewModel(
        IImageConverterService imageConverterService,
        IFileHashService fileHashService,
        IBatchRenamerService batchRenamerService,
        IDnsManagerService dnsManagerService,
        IDocumentConverterService? documentConverterService = null,
        IAppLogger? logger = null)
    {
        _imageConverterService = imageConverterService;
        _fileHashService = fileHashService;
        _batchRenamerService = batchRenamerService;
        _dnsManagerService = dnsManagerService;
        _documentConverterService = documentConverterService ?? new DocumentConverterService(logger);
        _logger = logger;

        // Dispatcher.Invoke runs the update on the UI thread whichever thread raises the event; if
        // Application.Current is null the update is skipped. Example: processed 3 of total 4 gives
        // 75; a total of 0 yields 0 instead of dividing by zero.
        _imageConverterService.ProgressChanged += (processed, total, currentFile) =>
        {
            Application.Current?.Dispatcher?.Invoke(() =>
            {
                ConversionProgress = total > 0 ? (processed * 100.0 / total) : 0;
                ConversionStatusText = $"Conversie Imagine ({processed}/{total}): {currentFile}...";
            });
        };

        // Same progress mapping as the image handler; only the status prefix differs, so the label
        // shows which converter is reporting.
        _documentConverterService.ProgressChanged += (processed, total, currentFile) =>
        {
            Application.Current?.Dispatcher?.Invoke(() =>
            {
                ConversionProgress = total > 0 ? (processed * 100.0 / total) : 0;
                ConversionStatusText = $"Conversie Document ({processed}/{total}): {currentFile}...";
            });
        };

        // The profile list is filled once here; nothing else in this class adds or removes
        // profiles.
        foreach (var profile in _dnsManagerService.GetPredefinedProfiles())
        {
            DnsProfiles.Add(profile);
        }
        SelectedDnsProfile = DnsProfiles.FirstOrDefault();

        // Non-string parameters are ignored. Opening the "DnsManager" tab starts a refresh without
        // awaiting it; RefreshDnsInfoAsync catches its own errors, so nothing escapes from the
        // discarded task.
        SetSubTabCommand = new RelayCommand(p =>
        {
            if (p is string tabName)
            {
                ActiveSubTab = tabName;
                if (tabName == "DnsManager")
                {
                    _ = RefreshDnsInfoAsync();
                }
            }
        });

        // Any value other than the two category names leaves the category unchanged.
        SetCategoryCommand = new RelayCommand(p =>
        {
            if (p is string cat && (cat == "Images" || cat == "Documents"))
            {
                ConverterCategory = cat;
            }
        });

        AddImagesCommand = new RelayCommand(_ => PickImagesViaDialog());
        AddDocumentsCommand = new RelayCommand(_ => PickDocumentsViaDialog());
        // StartConversionAsync catches every exception itself, so awaiting it inside the command
        // lambda only surfaces errors it sets as status text.
        StartConversionCommand = new RelayCommand(async _ => await StartConversionAsync());
        // Progress is reset along with the queue, and CanConvert is raised because the queue is
        // now empty.
        ClearImagesCommand = new RelayCommand(_ =>
        {
            ImagesQueue.Clear();
            ConversionProgress = 0;
            ConversionStatusText = "Coada de conversie a fost curățată.";
            OnPropertyChanged(nameof(CanConvert));
        });

        RemoveImageCommand = new RelayCommand(item =>
        {
            if (item is ImageConversionItem conv)
            {
                ImagesQueue.Remove(conv);
                OnPropertyChanged(nameof(CanConvert));
            }
        });

        // Uses the Windows Forms folder picker; the chosen path goes into both option objects, so
        // images and documents share one output folder.
        SelectOutputFolderCommand = new RelayCommand(_ =>
        {
            using var dialog = new System.Windows.Forms.FolderBrowserDialog
            {
                Description = "Selectează folderul unde vor fi salvate fișierele convertite",
                UseDescriptionForTitle = true
            };

            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                ConversionOptions.OutputFolder = dialog.SelectedPath;
                DocOptions.OutputFolder = dialog.SelectedPath;
                OnPropertyChanged(nameof(ConversionOptions));
                OnPropertyChanged(nameof(DocOptions));
            }
        });

        OpenOutputFolderCommand = new RelayCommand(_ =>
        {
            // Prefers the image output folder, then the document folder, else null. Example: both
            // are blank, so targetPath is null and the Desktop check below takes over.
            string? targetPath = !string.IsNullOrWhiteSpace(ConversionOptions.OutputFolder)
                ? ConversionOptions.OutputFolder
                : !string.IsNullOrWhiteSpace(DocOptions.OutputFolder) ? DocOptions.OutputFolder : null;

            // A folder that was set but no longer exists also falls back to the Desktop.
            if (string.IsNullOrWhiteSpace(targetPath) || !Directory.Exists(targetPath))
            {
                targetPath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            }

            try
            {
                // UseShellExecute hands the folder path to the shell, which opens it in the
                // default file browser; any failure to start is swallowed.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = targetPath,
                    UseShellExecute = true
                });
            }
            catch
            {
                // Ignorăm
            }
        });

        AddHashFilesCommand = new RelayCommand(_ => PickHashFilesViaDialog());
        ClearHashesCommand = new RelayCommand(_ => HashList.Clear());
        // Assigning the trimmed clipboard text triggers RecheckHashes through the
        // ExpectedHashInput setter; clipboard access errors are ignored.
        PasteExpectedHashCommand = new RelayCommand(_ =>
        {
            try
            {
                if (Clipboard.ContainsText())
                {
                    ExpectedHashInput = Clipboard.GetText().Trim();
                }
            }
            catch
            {
                // Ignorăm
            }
        });

        // Only non-blank strings are copied; a clipboard failure is swallowed so the command never
        // throws.
        CopyHashCommand = new RelayCommand(p =>
        {
            if (p is string hash && !string.IsNullOrWhiteSpace(hash))
            {
                try { Clipboard.SetText(hash); } catch { }
            }
        });

        AddRenameFilesCommand = new RelayCommand(_ => PickRenameFilesViaDialog());
        RefreshRenamePreviewCommand = new RelayCommand(_ => UpdateRenamePreview());
        ApplyRenameCommand = new RelayCommand(async _ => await ApplyRenameAsync());
        // Clears the rename list only; files on disk are untouched.
        ClearRenameFilesCommand = new RelayCommand(_ =>
        {
            RenameItems.Clear();
            RenameStatusText = "Fișierele au fost eliminate din listă.";
        });

        ApplyDnsProfileCommand = new RelayCommand(async _ => await ApplySelectedDnsAsync());
        FlushDnsCommand = new RelayCommand(async _ => await FlushDnsAsync());
        RefreshDnsCommand = new RelayCommand(async _ => await RefreshDnsInfoAsync());

        // Initial DNS read, started but not awaited so construction does not block on the service.
        _ = RefreshDnsInfoAsync();
    }

    // =========================================================================
    // IMAGE CONVERTER LOGIC
    // =========================================================================

    private void UpdateCategoryStatusText()
    {
        // The hint changes only while the queue is empty; a non-empty queue keeps the summary
        // written by AddFilesToQueue.
        if (ImagesQueue.Count == 0)
        {
            if (IsDocumentsCategory)
            {
                ConversionStatusText = "Trage documente aici (PDF, DOCX, TXT, RTF, HTML, MD, CSV) sau apasă 'Adaugă Documente'.";
            }
            else
            {
                ConversionStatusText = "Trage imagini aici (PNG, JPG, WebP, BMP, TIFF, GIF, ICO) sau apasă 'Adaugă Imagini'.";
            }
        }
    }

    /// <summary>
    /// Accepts files and folders; a folder contributes only its top-level files. Each file is
    /// classed by extension without regard to case, images first, then documents; unknown
    /// extensions and paths already queued (compared ignoring case) are skipped. Each new item
    /// records the target format current at the time it is added.
    /// </summary>
    public void AddFilesToQueue(IEnumerable<string> files)
    {
        // Path.GetExtension returns the dot, so the sets store extensions with their leading dot.
        var validImgExts = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { ".png", ".jpg", ".jpeg", ".bmp", ".gif", ".tiff", ".tif", ".ico", ".webp", ".jfif" };
        var validDocExts = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { ".pdf", ".docx", ".doc", ".txt", ".rtf", ".html", ".htm", ".md", ".markdown", ".csv" };

        int addedImages = 0;
        int addedDocs = 0;

        void ProcessFile(string path)
        {
            // A path that no longer exists as a file is skipped silently.
            if (!File.Exists(path)) return;
            var ext = Path.GetExtension(path);
            if (validImgExts.Contains(ext))
            {
                // The duplicate check scans the whole queue, so a path already queued is never
                // added twice.
                if (!ImagesQueue.Any(x => string.Equals(x.OriginalPath, path, StringComparison.OrdinalIgnoreCase)))
                {
                    var info = new FileInfo(path);
                    ImagesQueue.Add(new ImageConversionItem
                    {
                        OriginalPath = path,
                        OriginalFileName = Path.GetFileName(path),
                        OriginalSizeBytes = info.Length,
                        Category = "Image",
                        TargetFormat = ConversionOptions.TargetFormat
                    });
                    addedImages++;
                }
            }
            else if (validDocExts.Contains(ext))
            {
                // Same duplicate check as for images; documents share ImagesQueue and are told
                // apart only by Category.
                if (!ImagesQueue.Any(x => string.Equals(x.OriginalPath, path, StringComparison.OrdinalIgnoreCase)))
                {
                    var info = new FileInfo(path);
                    ImagesQueue.Add(new ImageConversionItem
                    {
                        OriginalPath = path,
                        OriginalFileName = Path.GetFileName(path),
                        OriginalSizeBytes = info.Length,
                        Category = "Document",
                        TargetDocFormat = DocOptions.TargetFormat
                    });
                    addedDocs++;
                }
            }
        }

        // A folder that cannot be listed is skipped as a whole, and the remaining inputs are still
        // processed.
        foreach (var f in files)
        {
            if (Directory.Exists(f))
            {
                try
                {
                    foreach (var subFile in Directory.GetFiles(f, "*.*", SearchOption.TopDirectoryOnly))
                    {
                        ProcessFile(subFile);
                    }
                }
                catch
                {
                    // Dosar inaccesibil
                }
            }
            else
            {
                ProcessFile(f);
            }
        }

        // The category switches only when a single kind was added. Example: 2 documents and 0
        // images selects "Documents"; a mixed drop or a drop that adds nothing leaves the category
        // unchanged.
        if (addedDocs > 0 && addedImages == 0)
        {
            ConverterCategory = "Documents";
        }
        else if (addedImages > 0 && addedDocs == 0)
        {
            ConverterCategory = "Images";
        }

        // The summary is shown whenever the queue holds anything, even if this call added nothing.
        // Example: 3 queued images plus an unsupported file still show "3 elemente (3 imagini, 0
        // documente)".
        if (addedImages > 0 || addedDocs > 0 || ImagesQueue.Count > 0)
        {
            int totalImgs = ImagesQueue.Count(x => x.Category == "Image");
            int totalDocs = ImagesQueue.Count(x => x.Category == "Document");
            ConversionStatusText = $"Coada conține {ImagesQueue.Count} elemente ({totalImgs} imagini, {totalDocs} documente) gata de conversie.";
        }
        else
        {
            ConversionStatusText = "Fișierele trase nu sunt acceptate (Imagini: PNG, JPG, WebP, BMP, ICO | Documente: PDF, DOCX, TXT, RTF, HTML, MD, CSV).";
        }
        // Raised unconditionally because the queue may have grown.
        OnPropertyChanged(nameof(CanConvert));
    }

    /// <summary>
    /// The dialog also allows "all files", but AddFilesToQueue still filters by extension, so
    /// unsupported picks are dropped there.
    /// </summary>
    private void PickImagesViaDialog()
    {
        using var dialog = new System.Windows.Forms.OpenFileDialog
        {
            Title = "Selectează imagini pentru conversie",
            Filter = "Fișiere Imagini (*.png;*.jpg;*.jpeg;*.bmp;*.webp;*.ico;*.tiff;*.gif)|*.png;*.jpg;*.jpeg;*.bmp;*.webp;*.ico;*.tiff;*.gif|Toate fișierele (*.*)|*.*",
            Multiselect = true
        };

        if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
        {
            AddFilesToQueue(dialog.FileNames);
        }
    }

    /// <summary>
    /// Same flow as PickImagesViaDialog; the filter only narrows what the dialog lists.
    /// </summary>
    private void PickDocumentsViaDialog()
    {
        using var dialog = new System.Windows.Forms.OpenFileDialog
        {
            Title = "Selectează documente pentru conversie",
            Filter = "Documente Office & PDF (*.docx;*.doc;*.pdf;*.txt;*.rtf;*.html;*.md;*.csv)|*.docx;*.doc;*.pdf;*.txt;*.rtf;*.html;*.htm;*.md;*.markdown;*.csv|Toate fișierele (*.*)|*.*",
            Multiselect = true
        };

        if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
        {
            AddFilesToQueue(dialog.FileNames);
        }
    }

    /// <summary>
    /// Returns early when the queue is empty or a run is active. Items are processed one at a time,
    /// in queue order, with the matching converter, and the result fields are copied back onto the
    /// queued item so its row updates. Progress advances once per item whatever the outcome.
    /// </summary>
    public async Task StartConversionAsync()
    {
        if (ImagesQueue.Count == 0 || IsConverting) return;
        IsConverting = true;
        ConversionProgress = 0;
        _activeCts = new CancellationTokenSource();

        try
        {
            // ToList takes a snapshot, so removing converted items from ImagesQueue inside the
            // loop does not disturb the enumeration; items whose Status is already "Finalizat" are
            // left out.
            var itemsToConvert = ImagesQueue.Where(x => x.Status != "Finalizat").ToList();
            int total = itemsToConvert.Count;
            int processed = 0;
            int successCount = 0;

            foreach (var item in itemsToConvert)
            {
                // Cancellation is checked before each item starts; the item being converted
                // receives the token through the service call.
                _activeCts.Token.ThrowIfCancellationRequested();
                item.Status = "În conversie...";
                item.StatusColor = "#3B82F6";
                ImageConversionItem resultItem;
                if (item.Category == "Document")
                {
                    // The format is re-read from the current options, so changing the target after
                    // queueing still applies to this run.
                    item.TargetDocFormat = DocOptions.TargetFormat;
                    resultItem = await _documentConverterService.ConvertSingleAsync(item.OriginalPath, DocOptions, _activeCts.Token);
                }
                else
                {
                    item.TargetFormat = ConversionOptions.TargetFormat;
                    resultItem = await _imageConverterService.ConvertSingleAsync(item.OriginalPath, ConversionOptions, _activeCts.Token);
                }

                // The service returns a separate item, so its outcome is copied field by field
                // onto the bound queue item.
                item.Status = resultItem.Status;
                item.StatusColor = resultItem.StatusColor;
                item.ResultPath = resultItem.ResultPath;
                item.ResultSizeBytes = resultItem.ResultSizeBytes;
                item.ErrorMessage = resultItem.ErrorMessage;

                processed++;
                // total is at least 1 whenever the loop body runs. Example: with 4 items the
                // progress reads 25, 50, 75 and then 100.
                ConversionProgress = processed * 100.0 / total;

                if (resultItem.IsSuccess)
                {
                    successCount++;
                    if (AutoRemoveConverted)
                    {
                        ImagesQueue.Remove(item);
                    }
                }
            }

            // Picks the final message. Example: auto-remove on, 5 items and 4 successes leave 1 in
            // the queue, so the third message reports "4 reușite, 1 rămase"; with auto-remove off
            // and all 5 succeeding, the second message is shown.
            if (AutoRemoveConverted && ImagesQueue.Count == 0)
            {
                ConversionStatusText = $"✅ Toate cele {successCount} fișiere au fost convertite cu succes și eliminate din listă!";
            }
            else if (successCount == processed)
            {
                ConversionStatusText = $"✅ Conversie finalizată cu succes pentru toate cele {successCount} fișiere!";
            }
            else
            {
                ConversionStatusText = $"Conversie finalizată: {successCount} reușite, {ImagesQueue.Count} rămase în listă.";
            }
        }
        catch (OperationCanceledException)
        {
            ConversionStatusText = "Conversia a fost oprită de utilizator.";
        }
        catch (Exception ex)
        {
            ConversionStatusText = "Eroare la conversie: " + ex.Message;
        }
        finally
        {
            // Runs on success, cancellation and error alike; CanConvert is raised again because
            // the queue may have shrunk during the run.
            IsConverting = false;
            OnPropertyChanged(nameof(CanConvert));
        }
    }

    // =========================================================================
    // FILE HASH LOGIC
    // =========================================================================

    public void AddFilesToHash(IEnumerable<string> files)
    {
        // Each existing file not already listed (compared ignoring case) becomes an item marked as
        // calculating, and its hash task starts at once without being awaited, so this method
        // returns before any digest is known.
        void AddHashItem(string filePath)
        {
            if (File.Exists(filePath))
            {
                var info = new FileInfo(filePath);
                if (!HashList.Any(p => string.Equals(p.FilePath, filePath, StringComparison.OrdinalIgnoreCase)))
                {
                    var item = new FileHashItem
                    {
                        FilePath = filePath,
                        FileName = Path.GetFileName(filePath),
                        FileSizeBytes = info.Length,
                        ExpectedHash = ExpectedHashInput,
                        IsCalculating = true
                    };
                    HashList.Add(item);
                    _ = CalculateHashForItemAsync(item);
                }
            }
        }

        foreach (var file in files)
        {
            // Folders contribute only their top-level files; a folder that cannot be listed is
            // skipped.
            if (Directory.Exists(file))
            {
                try
                {
                    foreach (var subFile in Directory.GetFiles(file, "*.*", SearchOption.TopDirectoryOnly))
                    {
                        AddHashItem(subFile);
                    }
                }
                catch
                {
                    // Dosar inaccesibil
                }
            }
            else
            {
                AddHashItem(file);
            }
        }
    }

    /// <summary>
    /// Any file type is accepted; items are added through AddFilesToHash, so duplicates are ignored
    /// there.
    /// </summary>
    private void PickHashFilesViaDialog()
    {
        using var dialog = new System.Windows.Forms.OpenFileDialog
        {
            Title = "Selectează fișiere pentru calculare hash",
            Filter = "Toate fișierele (*.*)|*.*",
            Multiselect = true
        };

        if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
        {
            AddFilesToHash(dialog.FileNames);
        }
    }

    /// <summary>
    /// Runs detached from AddFilesToHash, so every exception is caught here and turned into an
    /// error status on the item instead of escaping.
    /// </summary>
    private async Task CalculateHashForItemAsync(FileHashItem item)
    {
        try
        {
            // The expected hash is read when the call starts. If the input changed meanwhile, the
            // finished item is checked again against the current input.
            var expected = ExpectedHashInput;
            var calculatedData = await _fileHashService.CalculateHashAsync(item.FilePath, expected);
            // All four digests are stored, which lets RecheckHashes match the input against any of
            // them later without hashing again.
            item.Md5 = calculatedData.Md5;
            item.Sha1 = calculatedData.Sha1;
            item.Sha256 = calculatedData.Sha256;
            item.Sha512 = calculatedData.Sha512;
            item.MatchStatus = calculatedData.MatchStatus;
            item.MatchColor = calculatedData.MatchColor;
            if (expected != ExpectedHashInput) RecheckHashes();
        }
        catch (Exception ex)
        {
            // Eroare la citirea/calculul hash-ului
            item.MatchStatus = $"Eroare: {ex.Message}";
            // The item gets no digests, so later rechecks skip it and this error text stays
            // visible.
            item.MatchColor = "#EF4444";
        }
        finally
        {
            // Cleared on both success and failure so the row stops showing its busy state.
            item.IsCalculating = false;
        }
    }

    /// <summary>
    /// Compares the input against all four algorithms without regard to case. A value of any
    /// supported length can match, so there is no need to pick an algorithm. An empty input resets
    /// every hashed item to plain success. Items still being hashed or whose hash failed keep their
    /// status.
    /// </summary>
    private void RecheckHashes()
    {
        // Example: "  AB12 " becomes "ab12". A null input is treated as empty.
        string normExpected = ExpectedHashInput?.Trim().ToLowerInvariant() ?? string.Empty;
        foreach (var item in HashList)
        {
            // Written before the skip below, so items still being hashed already carry the new
            // expected value.
            item.ExpectedHash = normExpected;
            // An empty Sha256 is taken to mean the item has no digests yet or its hashing failed.
            if (string.IsNullOrEmpty(item.Sha256)) continue;
            if (!string.IsNullOrEmpty(normExpected))
            {
                if (string.Equals(item.Sha256, normExpected, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(item.Md5, normExpected, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(item.Sha1, normExpected, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(item.Sha512, normExpected, StringComparison.OrdinalIgnoreCase))
                {
                    item.MatchStatus = "✓ Identic (Autentic)";
                    item.MatchColor = "#10B981";
                }
                else
                {
                    item.MatchStatus = "⚠ Discrepanță (Modificat/Corupt)";
                    item.MatchColor = "#EF4444";
                }
            }
            else
            {
                item.MatchStatus = "Calculat cu succes";
                item.MatchColor = "#10B981";
            }
        }
    }

    // =========================================================================
    // BATCH RENAMER LOGIC
    // =========================================================================

    public void AddFilesToRename(IEnumerable<string> files)
    {
        // Only paths that are new to the list are collected; files already listed, compared
        // ignoring case, are skipped.
        var newPaths = new List<string>();

        void AddRenamePath(string p)
        {
            if (File.Exists(p) && !RenameItems.Any(s => string.Equals(s.OriginalPath, p, StringComparison.OrdinalIgnoreCase)))
            {
                newPaths.Add(p);
            }
        }

        foreach (var file in files)
        {
            // As with the other tools, folders add only their top-level files, and unreadable
            // folders are skipped.
            if (Directory.Exists(file))
            {
                try
                {
                    foreach (var subFile in Directory.GetFiles(file, "*.*", SearchOption.TopDirectoryOnly))
                    {
                        AddRenamePath(subFile);
                    }
                }
                catch
                {
                    // Dosar inaccesibil
                }
            }
            else
            {
                AddRenamePath(file);
            }
        }

        // Only the new paths are previewed, using the current RenameOptions; rows already listed
        // keep the names computed when they were added until UpdateRenamePreview runs.
        var previews = _batchRenamerService.GeneratePreview(newPaths, RenameOptions);
        foreach (var preview in previews)
        {
            RenameItems.Add(preview);
        }
        RenameStatusText = $"Gata de redenumit: {RenameItems.Count} fișiere în listă.";
    }

    /// <summary>
    /// Any file type is accepted; filtering and duplicate checks happen in AddFilesToRename.
    /// </summary>
    private void PickRenameFilesViaDialog()
    {
        using var dialog = new System.Windows.Forms.OpenFileDialog
        {
            Title = "Selectează fișiere pentru redenumire în masă",
            Filter = "Toate fișierele (*.*)|*.*",
            Multiselect = true
        };

        if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
        {
            AddFilesToRename(dialog.FileNames);
        }
    }

    public void UpdateRenamePreview()
    {
        // The original paths are captured before Clear, which would otherwise discard them; every
        // row is then regenerated in one call with the current options.
        var currentPaths = RenameItems.Select(r => r.OriginalPath).ToList();
        RenameItems.Clear();
        var previews = _batchRenamerService.GeneratePreview(currentPaths, RenameOptions);
        foreach (var preview in previews)
        {
            RenameItems.Add(preview);
        }
        RenameStatusText = $"Previzualizare actualizată pentru {RenameItems.Count} fișiere.";
    }

    /// <summary>
    /// Returns early when the list is empty or a rename is running. The live RenameItems collection
    /// is passed to the service, and the status shows the count the service reports; rows stay in
    /// the list afterwards.
    /// </summary>
    private async Task ApplyRenameAsync()
    {
        if (RenameItems.Count == 0 || IsRenaming) return;
        IsRenaming = true;
        try
        {
            int successCount = await _batchRenamerService.ApplyRenameAsync(RenameItems);
            RenameStatusText = $"Au fost redenumite cu succes {successCount} fișiere!";
        }
        catch (Exception ex)
        {
            RenameStatusText = "Eroare la redenumire: " + ex.Message;
        }
        finally
        {
            IsRenaming = false;
        }
    }

    // =========================================================================
    // DNS MANAGER LOGIC
    // =========================================================================

    private async Task RefreshDnsInfoAsync()
    {
        // On any error the display strings keep their previous values, which are the placeholders
        // if no read has succeeded yet.
        try
        {
            var (primary, secondary, isDhcp) = await _dnsManagerService.GetCurrentDnsAsync();
            CurrentPrimaryDns = primary;
            CurrentSecondaryDns = secondary;
            // The DHCP flag from the service picks between the automatic and static mode labels.
            CurrentDnsMode = isDhcp ? "DHCP Automat" : "Manual / Static";
        }
        catch
        {
            // Ignorăm erorile de citire individuale
        }
    }

    /// <summary>
    /// Returns early when nothing is selected or an apply is already running. After a successful
    /// apply the display is refreshed so the shown servers reflect the change; a false result is
    /// reported as a permissions problem.
    /// </summary>
    private async Task ApplySelectedDnsAsync()
    {
        if (SelectedDnsProfile == null || IsApplyingDns) return;
        IsApplyingDns = true;
        DnsStatusMessage = "Se aplică profilul " + SelectedDnsProfile.Name + "...";
        try
        {
            bool success = await _dnsManagerService.ApplyDnsProfileAsync(SelectedDnsProfile);
            if (success)
            {
                DnsStatusMessage = "Profilul " + SelectedDnsProfile.Name + " a fost aplicat cu succes!";
                await RefreshDnsInfoAsync();
            }
            else
            {
                DnsStatusMessage = "Nu s-a putut aplica profilul DNS. Verificați permisiunile de administrator.";
            }
        }
        catch (Exception ex)
        {
            DnsStatusMessage = "Eroare: " + ex.Message;
        }
        finally
        {
            IsApplyingDns = false;
        }
    }

    /// <summary>
    /// The progress message is shown before the call and replaced by the outcome; the displayed
    /// server addresses are not re-read here.
    /// </summary>
    private async Task FlushDnsAsync()
    {
        try
        {
            DnsStatusMessage = "Golire cache DNS în curs...";
            bool success = await _dnsManagerService.FlushDnsCacheAsync();
            DnsStatusMessage = success ? "✓ Cache DNS golit cu succes (Flush DNS complet)!" : "Nu s-a putut goli cache-ul DNS.";
        }
        catch (Exception ex)
        {
            DnsStatusMessage = "Eroare: " + ex.Message;
        }
    }
}
