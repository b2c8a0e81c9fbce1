/*
 * Hosts the application shell: a tray icon with a menu and balloon notifications, Win32 file-drop
 * handling, and close and minimize behaviour gated by the admin view model's
 * CanManageSystemRestrictions. OnSourceInitialized opens the message filter for dropped files and
 * hooks WndProc, which passes WM_DROPFILES to HandleDropFiles. That method routes dropped paths
 * either to the Tools view model's active sub-tab or to a chat attachment for the peer under the
 * cursor. The Loaded handler subscribes to view-model events that raise tray balloons, and
 * _pendingPrivateSenderPc carries the last private sender to the balloon-click handler.
 * ShowAndActivate restores the window for the tray, drops and App's show signal, and moves itself
 * onto the UI thread when needed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Interop;
using Forms = System.Windows.Forms;
using Drawing = System.Drawing;
using DallaRex.Core.Models;
using DallaRex.UI.ViewModels;

namespace DallaRex.UI;

public partial class MainWindow : Window
{
    /// <summary>
    /// Stays null only if the NotifyIcon constructor throws; every later use is null-conditional
    /// except inside the tray menu's own handlers.
    /// </summary>
    private Forms.NotifyIcon? _notifyIcon;
    /// <summary>
    /// Overwritten by each private message. Any balloon click, including backup or tray notices,
    /// opens chat with the most recent private sender selected.
    /// </summary>
    private string? _pendingPrivateSenderPc;

    /// <summary>
    /// Standard Windows message identifiers used for the drop filter and the WndProc check.
    /// </summary>
    private const uint WM_DROPFILES = 0x0233;
    private const uint WM_COPYDATA = 0x004A;
    private const uint WM_COPYGLOBALDATA = 0x0049;
    /// <summary>
    /// Both values are 1, but they belong to different APIs: ADD is for the process-wide filter and
    /// ALLOW is for the per-window Ex filter.
    /// </summary>
    private const uint MSGFLT_ADD = 1;
    private const uint MSGFLT_ALLOW = 1;
    private const int SW_RESTORE = 9;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool ChangeWindowMessageFilter(uint message, uint dwFlag);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool ChangeWindowMessageFilterEx(IntPtr hWnd, uint message, uint action, ref CHANGEFILTERSTRUCT pChangeFilterStruct);

    /// <summary>
    /// cbSize must hold the struct's size before ChangeWindowMessageFilterEx is called.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct CHANGEFILTERSTRUCT
    {
        public uint cbSize;
        public uint ExtStatus;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct POINT
    {
        public int X;
        public int Y;
    }

    [DllImport("user32.dll")]
    private static extern bool ClientToScreen(IntPtr hWnd, ref POINT lpPoint);

    [DllImport("shell32.dll")]
    private static extern void DragAcceptFiles(IntPtr hwnd, bool fAccept);

    [DllImport("shell32.dll", CharSet = CharSet.Auto)]
    private static extern uint DragQueryFile(IntPtr hDrop, uint iFile, [Out] StringBuilder? lpszFile, uint cch);

    [DllImport("shell32.dll")]
    private static extern bool DragQueryPoint(IntPtr hDrop, out POINT lppt);

    [DllImport("shell32.dll")]
    private static extern void DragFinish(IntPtr hDrop);

    [DllImport("ole32.dll")]
    private static extern int RevokeDragDrop(IntPtr hwnd);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hWnd);

    /// <summary>
    /// Delegates to the main constructor with startMinimized false.
    /// </summary>
    public MainWindow() : this(false)
    {
    }

    /// <summary>
    /// The tray icon is created before Loaded, so the startup balloon and the notification handlers
    /// can use it.
    /// </summary>
    public MainWindow(bool startMinimized)
    {
        InitializeComponent();
        InitializeTrayIcon();

        Loaded += (s, e) =>
        {
            // Register Shell Drag and Drop AFTER window handle is fully loaded and ready
            try
            {
                // By Loaded the HWND exists; the zero check guards the registration anyway.
                var handle = new WindowInteropHelper(this).Handle;
                if (handle != IntPtr.Zero)
                {
                    // Revoking any OLE drop target first means Windows delivers drops as
                    // WM_DROPFILES, which WndProc handles, rather than through OLE drag-and-drop.
                    RevokeDragDrop(handle);
                    DragAcceptFiles(handle, true);
                }
            }
            catch { }

            if (DataContext is MainViewModel vm)
            {
                // Subscribed only when the DataContext is already a MainViewModel at Loaded time.
                vm.ChatViewModel.PrivateMessageReceived += (sender, info) =>
                {
                    // Invoke moves work to the UI thread before it touches the tray icon or the
                    // pending-sender field.
                    Dispatcher.Invoke(() =>
                    {
                        _pendingPrivateSenderPc = info.SenderComputerName;

                        // Preview rule: blank text becomes the attachment notice; a 100-character
                        // message becomes its first 80 characters plus "..."; 80 characters or
                        // fewer are shown unchanged.
                        string shortText = string.IsNullOrWhiteSpace(info.MessageText)
                            ? "A trimis un fișier atașat."
                            : (info.MessageText.Length > 80 ? info.MessageText.Substring(0, 80) + "..." : info.MessageText);

                        _notifyIcon?.ShowBalloonTip(5000,
                            $"🔒 Mesaj Privat de la {info.SenderName}",
                            $"Stație: {info.SenderComputerName}\n\"{shortText}\"\nFaceți clic pentru a deschide conversația.",
                            Forms.ToolTipIcon.Info);
                    });
                };

                if (vm.BackupViewModel != null)
                {
                    // The count argument is ignored; only the message text appears in the balloon.
                    vm.BackupViewModel.SyncCompletedNotification += (count, msg) =>
                    {
                        Dispatcher.Invoke(() =>
                        {
                            _notifyIcon?.ShowBalloonTip(4000, "☁️ ZALLENOR Backup Cloud", msg, Forms.ToolTipIcon.Info);
                        });
                    };
                }
            }

            if (startMinimized)
            {
                // Hide and ShowInTaskbar false leave the tray icon as the only visible trace of
                // the app.
                Hide();
                ShowInTaskbar = false;
                _notifyIcon?.ShowBalloonTip(3000, "ZALLENOR SRL OPTIMIZER", "Aplicația a pornit automat la deschiderea Windows-ului și rulează securizat în System Tray.", Forms.ToolTipIcon.Info);
            }
        };
    }

    /// <summary>
    /// Runs once the HWND exists and before Loaded, so drop support is set up before the user can
    /// interact.
    /// </summary>
    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        try
        {
            var hwnd = new WindowInteropHelper(this).Handle;

            // 1. Revocăm proactiv ORICE Shell/OLE drag-drop handler care ar putea intercepta fișierele
            try { RevokeDragDrop(hwnd); } catch { }

            // 2. Permitem mesaje WM_DROPFILES spre procesul nostru (obligatoriu pentru elevated apps)
            try
            {
                // Allows these messages through the integrity filter, both process-wide and for
                // this window, so drops from a lower-integrity shell reach an elevated process.
                ChangeWindowMessageFilter(WM_DROPFILES, MSGFLT_ADD);
                ChangeWindowMessageFilter(WM_COPYDATA, MSGFLT_ADD);
                ChangeWindowMessageFilter(WM_COPYGLOBALDATA, MSGFLT_ADD);

                // Marshal.SizeOf gives the required cbSize: 8 bytes for two uints.
                var cfs = new CHANGEFILTERSTRUCT { cbSize = (uint)Marshal.SizeOf(typeof(CHANGEFILTERSTRUCT)) };
                ChangeWindowMessageFilterEx(hwnd, WM_DROPFILES, MSGFLT_ALLOW, ref cfs);
                ChangeWindowMessageFilterEx(hwnd, WM_COPYDATA, MSGFLT_ALLOW, ref cfs);
                ChangeWindowMessageFilterEx(hwnd, WM_COPYGLOBALDATA, MSGFLT_ALLOW, ref cfs);
            }
            catch { }

            // 3. Înregistrăm DragAcceptFiles din partea pornirii sursei
            DragAcceptFiles(hwnd, true);

            // 4. Hook WM_DROPFILES manual LAST (after base logic, so our hook runs FIRST and returns handled=true)
            var source = HwndSource.FromHwnd(hwnd);
            source?.AddHook(WndProc);
        }
        catch { }
    }

    /// <summary>
    /// Only WM_DROPFILES is marked handled, which keeps WPF from processing it; every other message
    /// passes through because handled stays false.
    /// </summary>
    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg == (int)WM_DROPFILES)
        {
            handled = true;
            HandleDropFiles(wParam);
        }
        return IntPtr.Zero;
    }

    /// <summary>
    /// Collects the dropped paths, routes them by the current page, and always frees the drop
    /// handle.
    /// </summary>
    private void HandleDropFiles(IntPtr hDrop)
    {
        try
        {
            POINT pt;
            // The point is in client coordinates and is converted to screen coordinates later for
            // the chat hit test.
            DragQueryPoint(hDrop, out pt);

            // Passing index 0xFFFFFFFF with a null buffer makes DragQueryFile return the number of
            // dropped items.
            uint count = DragQueryFile(hDrop, 0xFFFFFFFF, null, 0);
            if (count == 0) return;

            var paths = new List<string>();
            for (uint i = 0; i < count; i++)
            {
                // Paths longer than the 1024-character buffer come back truncated, fail the
                // existence check below and are skipped.
                var sb = new StringBuilder(1024);
                DragQueryFile(hDrop, i, sb, (uint)sb.Capacity);
                string path = sb.ToString();
                // Only existing files or directories are kept; if none remain, nothing is routed.
                if (File.Exists(path) || Directory.Exists(path))
                {
                    paths.Add(path);
                }
            }

            if (paths.Count == 0) return;

            if (DataContext is MainViewModel vm)
            {
                // On the Tools page the active sub-tab decides the target list; unrecognised
                // sub-tabs fall through to the general queue.
                if (vm.CurrentPage == "Tools")
                {
                    switch (vm.ToolsViewModel.ActiveSubTab)
                    {
                        case "FileHash":
                            vm.ToolsViewModel.AddFilesToHash(paths);
                            break;
                        // Both sub-tab names lead to the rename list.
                        case "BatchRenamer":
                        case "BatchRename":
                            vm.ToolsViewModel.AddFilesToRename(paths);
                            break;
                        default:
                            vm.ToolsViewModel.AddFilesToQueue(paths);
                            break;
                    }
                }
                else
                {
                    // Any page other than Tools switches to Chat before the file is attached.
                    if (vm.CurrentPage != "Chat")
                        vm.NavigateCommand.Execute("Chat");

                    ChatPeer? targetPeer = null;
                    if (ChatViewControl != null)
                    {
                        try
                        {
                            var wih = new WindowInteropHelper(this);
                            // Converts the client drop point to screen coordinates for the chat
                            // view's peer hit test; targetPeer stays null if nothing is found or
                            // the hit test throws.
                            POINT screenPt = pt;
                            ClientToScreen(wih.Handle, ref screenPt);
                            targetPeer = ChatViewControl.FindPeerAtScreenPoint(new Point(screenPt.X, screenPt.Y));
                        }
                        catch { }
                    }

                    // Only the first valid path is attached; for example, dropping three files
                    // attaches just the first one.
                    vm.ChatViewModel.AttachFileFromPath(paths[0], targetPeer);
                }

                ShowAndActivate();
            }
        }
        catch (Exception) { }
        finally
        {
            // Runs on every path, including the early returns inside try, so the shell's drop
            // handle is always released.
            DragFinish(hDrop);
        }
    }

    private void InitializeTrayIcon()
    {
        try
        {
            _notifyIcon = new Forms.NotifyIcon();
            // When the resource stream is null, the stock application icon is used.
            var iconStream = Application.GetResourceStream(new Uri("pack://application:,,,/DallaRex;component/Assets/app.ico"))?.Stream;
            if (iconStream != null)
            {
                _notifyIcon.Icon = new Drawing.Icon(iconStream);
            }
            else
            {
                _notifyIcon.Icon = Drawing.SystemIcons.Application;
            }

            _notifyIcon.Text = "ZALLENOR SRL OPTIMIZER — Windows 11";
            _notifyIcon.Visible = true;

            // Context Menu
            var contextMenu = new Forms.ContextMenuStrip();
            contextMenu.Items.Add("Deschide ZALLENOR SRL OPTIMIZER", null, (s, e) =>
            {
                ShowAndActivate();
            });
            contextMenu.Items.Add("Optimizare Rapidă (Safe)", null, async (s, e) =>
            {
                if (DataContext is MainViewModel vm)
                {
                    // The handler is async, so the menu returns at once while the optimization
                    // runs.
                    await vm.RunFullOptimizationAsync();
                }
            });
            contextMenu.Items.Add(new Forms.ToolStripSeparator());
            contextMenu.Items.Add("Ieșire", null, (s, e) =>
            {
                if (DataContext is MainViewModel vm2)
                {
                    // Exit is refused unless CanManageSystemRestrictions is true; if the
                    // DataContext is not a MainViewModel, the check is skipped and the app exits.
                    if (!vm2.AdminSecurityViewModel.CanManageSystemRestrictions)
                    {
                        MessageBox.Show("Închiderea aplicației este restricționată conform politicii de securitate a companiei.\n\nPentru a debloca închiderea completă a aplicației sau a efectua mentenanță pe acest PC, este necesară o Licență Master Administrator (Full) activată în secțiunea 'Securitate & Endpoint'.", "ZALLENOR SRL OPTIMIZER — Acces Restricționat", MessageBoxButton.OK, MessageBoxImage.Warning);
                        ShowAndActivate();
                        return;
                    }
                }
                // Hiding and disposing the icon before Shutdown removes it from the tray.
                _notifyIcon.Visible = false;
                _notifyIcon.Dispose();
                Application.Current.Shutdown();
            });
            _notifyIcon.ContextMenuStrip = contextMenu;

            // Only the left button restores the window; the right button still opens the context
            // menu.
            _notifyIcon.MouseClick += (s, e) =>
            {
                // Left click to restore (Teams/WhatsApp style)
                if (e.Button == Forms.MouseButtons.Left)
                {
                    ShowAndActivate();
                }
            };

            _notifyIcon.DoubleClick += (s, e) =>
            {
                ShowAndActivate();
            };

            _notifyIcon.BalloonTipClicked += (s, e) =>
            {
                ShowAndActivate();
                if (DataContext is MainViewModel vm)
                {
                    // Navigates to Chat on every balloon click, whatever the balloon was about.
                    vm.NavigateCommand.Execute("Chat");
                    if (!string.IsNullOrEmpty(_pendingPrivateSenderPc))
                    {
                        vm.ChatViewModel.SelectPeerByComputerName(_pendingPrivateSenderPc);
                    }
                }
            };
        }
        catch { }
    }

    /// <summary>
    /// Single restore routine: shows, un-minimizes, re-enables the taskbar entry and forces the
    /// window to the foreground.
    /// </summary>
    public void ShowAndActivate()
    {
        try
        {
            // Called from another thread, it re-runs itself synchronously on the UI thread and
            // returns.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(ShowAndActivate);
                return;
            }

            if (!IsVisible)
            {
                Show();
            }

            if (WindowState == WindowState.Minimized)
            {
                WindowState = WindowState.Normal;
            }

            // Restore taskbar presence and visibility
            Visibility = Visibility.Visible;
            ShowInTaskbar = true;

            // Restore and bring window to top using reliable Win32 APIs
            var wih = new WindowInteropHelper(this);
            if (wih.Handle != IntPtr.Zero)
            {
                // SW_RESTORE restores a minimized or hidden window at the Win32 level before the
                // foreground request.
                ShowWindow(wih.Handle, SW_RESTORE);
                SetForegroundWindow(wih.Handle);
            }

            Activate();
            Focus();

            // Also do the managed topmost trick for robustness
            Topmost = true;
            Topmost = false;

            // Refresh visual elements to fix blank screen icons
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, new Action(() =>
            {
                InvalidateVisual();
                UpdateLayout();
            }));
        }
        catch { }
    }

    private void BtnMinimize_Click(object sender, RoutedEventArgs e)
    {
        // The MinimizeToTray setting decides between hiding to the tray and a normal taskbar
        // minimize.
        if (DataContext is MainViewModel vm && vm.Settings.MinimizeToTray)
        {
            Hide();
            ShowInTaskbar = false;
            _notifyIcon?.ShowBalloonTip(2000, "ZALLENOR SRL OPTIMIZER", "Aplicația rulează minimizată în System Tray.", Forms.ToolTipIcon.Info);
        }
        else
        {
            WindowState = WindowState.Minimized;
        }
    }

    private void BtnMaximize_Click(object sender, RoutedEventArgs e)
    {
        WindowState = WindowState == WindowState.Normal ? WindowState.Maximized : WindowState.Normal;
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e)
    {
        // During an upgrade the window closes without any licence check.
        if (DallaRex.Services.Security.InstallerBlockerService.IsUpgradeInProgress)
        {
            _notifyIcon?.Dispose();
            Close();
            return;
        }

        if (DataContext is MainViewModel vm)
        {
            // Without the right, the close button hides the window to the tray instead of closing
            // it.
            if (!vm.AdminSecurityViewModel.CanManageSystemRestrictions)
            {
                Hide();
                ShowInTaskbar = false;
                _notifyIcon?.ShowBalloonTip(3000, "ZALLENOR SRL OPTIMIZER — Protecție Activă", "Aplicația a fost minimizată în System Tray pentru a asigura protecția continuă a sistemului.\nFuncția de închidere completă a programului este permisă exclusiv cu Licență Master Administrator.", Forms.ToolTipIcon.Info);
                return;
            }
        }
        _notifyIcon?.Dispose();
        Close();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // An upgrade in progress lets the close go ahead, so the process can exit for the
        // installer.
        if (DallaRex.Services.Security.InstallerBlockerService.IsUpgradeInProgress)
        {
            base.OnClosing(e);
            return;
        }

        if (DataContext is MainViewModel vm)
        {
            // Closes that are not permitted are cancelled and turned into a hide to the tray,
            // whatever started them.
            if (!vm.AdminSecurityViewModel.CanManageSystemRestrictions)
            {
                e.Cancel = true;
                Hide();
                ShowInTaskbar = false;
                _notifyIcon?.ShowBalloonTip(3000, "ZALLENOR SRL OPTIMIZER — Protecție Activă", "Aplicația a fost minimizată în System Tray pentru a asigura protecția continuă a sistemului.\nFuncția de închidere completă a programului este permisă exclusiv cu Licență Master Administrator.", Forms.ToolTipIcon.Info);
                return;
            }
        }
        base.OnClosing(e);
    }

    protected override void OnClosed(EventArgs e)
    {
        // Also runs after BtnClose's own Dispose, so the icon may be disposed twice.
        _notifyIcon?.Dispose();
        base.OnClosed(e);
    }
}
