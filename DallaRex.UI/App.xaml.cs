/*
 * Enforces one running copy per machine with a named global mutex and two named auto-reset events,
 * then installs crash logging and creates the main window. A launch with a shutdown argument only
 * signals the running copy's shutdown event and exits. Any other later launch signals the show
 * event and exits. The first copy owns the mutex and runs a background thread that waits on both
 * events and passes window activation or a forced process exit to the UI dispatcher.
 * ReleaseSingleInstance is called by that shutdown path and by OnExit, so it has to cope with
 * running twice.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using DallaRex.Services.Logging;

namespace DallaRex.UI;

public partial class App : Application
{
    /// <summary>
    /// Shared by both unhandled-exception handlers below.
    /// </summary>
    private readonly IAppLogger _logger = new AppLogger();
    /// <summary>
    /// Set while the warning box is open, so a second dispatcher exception that arrives during the
    /// box's modal loop is logged without opening another dialog.
    /// </summary>
    private static bool _isShowingErrorDialog = false;
    /// <summary>
    /// Starts at MinValue, so the gap check always lets the first error show a popup.
    /// </summary>
    private DateTime _lastErrorPopup = DateTime.MinValue;

    // Single-Instance mechanism variables
    private static System.Threading.Mutex? _singleInstanceMutex;
    /// <summary>
    /// Created only by the first instance and set by each later normal launch.
    /// </summary>
    private static System.Threading.EventWaitHandle? _showInstanceEvent;
    /// <summary>
    /// Created with an access rule that lets Administrators and LocalSystem open and set it from
    /// another process.
    /// </summary>
    private static System.Threading.EventWaitHandle? _shutdownInstanceEvent;
    /// <summary>
    /// The "Global\" prefix places these names in the machine-wide kernel namespace, so launches
    /// from other user sessions find the same objects.
    /// </summary>
    private const string MutexName = "Global\\DallaRex_SingleInstance_Mutex_2026";
    private const string ShowEventName = "Global\\DallaRex_ShowMainWindow_Event_2026";
    private const string ShutdownEventName = "Global\\DallaRex_Shutdown_Event_2026";

    /// <summary>
    /// Both early exits call Shutdown and return before base.OnStartup, so those launches never
    /// create a window or the handlers below.
    /// </summary>
    protected override void OnStartup(StartupEventArgs e)
    {
        // 1. Handle Shutdown from Installer
        bool hasShutdownArg = e.Args.Any(a =>
            a.Equals("--shutdown", StringComparison.OrdinalIgnoreCase) ||
            a.Equals("/shutdown", StringComparison.OrdinalIgnoreCase) ||
            a.Equals("-shutdown", StringComparison.OrdinalIgnoreCase));

        if (hasShutdownArg)
        {
            // OpenExisting throws when no instance is running; the exception is swallowed and the
            // shutdown launch exits quietly.
            try
            {
                // Force-close existing running instances blocking immediate upgrade
                using var shutdownEvent = System.Threading.EventWaitHandle.OpenExisting(ShutdownEventName);
                shutdownEvent.Set();
            }
            catch { }
            Shutdown();
            return;
        }

        // 2. Check Single Instance / Multi-user restrictions
        bool createdNew;
        try
        {
            // With initiallyOwned true, the UI thread owns the mutex only when createdNew comes
            // back true; false means another process already created it.
            _singleInstanceMutex = new System.Threading.Mutex(true, MutexName, out createdNew);
        }
        catch
        {
            // Any exception while creating or opening the mutex counts as "another instance
            // exists", so this launch exits.
            createdNew = false;
        }

        if (!createdNew)
        {
            try
            {
                // If the running copy has not yet created its show event, OpenExisting throws and
                // this signal is dropped; the launch still exits.
                using var existingShowEvent = System.Threading.EventWaitHandle.OpenExisting(ShowEventName);
                existingShowEvent.Set(); // Send signal to the existing instance to display its main window
            }
            catch { }
            Shutdown();
            return;
        }

        // 3. First instance setup: Wait thread for custom launch signals/shutdown events
        try
        {
            // AutoReset clears the event after one WaitAny wakes, so each later launch produces
            // exactly one activation.
            _showInstanceEvent = new System.Threading.EventWaitHandle(false, System.Threading.EventResetMode.AutoReset, ShowEventName);
            // Without this rule set, a process under another account, such as an elevated
            // installer, could not open the shutdown event.
            var shutdownSecurity = new System.Security.AccessControl.EventWaitHandleSecurity();
            shutdownSecurity.AddAccessRule(new System.Security.AccessControl.EventWaitHandleAccessRule(
                new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.BuiltinAdministratorsSid, null),
                System.Security.AccessControl.EventWaitHandleRights.FullControl,
                System.Security.AccessControl.AccessControlType.Allow));
            shutdownSecurity.AddAccessRule(new System.Security.AccessControl.EventWaitHandleAccessRule(
                new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.LocalSystemSid, null),
                System.Security.AccessControl.EventWaitHandleRights.FullControl,
                System.Security.AccessControl.AccessControlType.Allow));
            // Whether the event was newly created is discarded.
            _shutdownInstanceEvent = System.Threading.EventWaitHandleAcl.Create(false, System.Threading.EventResetMode.AutoReset, ShutdownEventName, out _, shutdownSecurity);

            var waitThread = new System.Threading.Thread(() =>
            {
                // The array order fixes WaitAny's return value: 0 means show, 1 means shutdown.
                var events = new System.Threading.WaitHandle[] { _showInstanceEvent, _shutdownInstanceEvent };
                while (true)
                {
                    try
                    {
                        // Blocks the background thread until either event is set and returns that
                        // handle's index.
                        int signaled = System.Threading.WaitHandle.WaitAny(events);
                        if (signaled == 0)
                        {
                            // Show event
                            Dispatcher.BeginInvoke(() =>
                            {
                                // MainWindow is still null if a signal arrives before OnStartup
                                // assigns it; that signal is ignored. BeginInvoke keeps the wait
                                // thread from blocking.
                                if (MainWindow is MainWindow mw)
                                {
                                    mw.ShowAndActivate();
                                }
                            });
                        }
                        else if (signaled == 1)
                        {
                            // Shutdown event: release instance, shutdown, and force-exit to terminate background singletons
                            Dispatcher.Invoke(() =>
                            {
                                // The flag is set before shutdown so MainWindow's close handlers
                                // let the window close rather than hiding it in the tray.
                                DallaRex.Services.Security.InstallerBlockerService.IsUpgradeInProgress = true;
                                // Releases the mutex on the UI thread that acquired it, so a new
                                // launch can become the first instance.
                                ReleaseSingleInstance();
                                Current?.Shutdown(0);
                                // Environment.Exit ends the process even if other foreground
                                // threads are still running. Because it does not return, the break
                                // after Invoke is reached only if Invoke throws.
                                Environment.Exit(0);
                            });
                            break;
                        }
                    }
                    catch
                    {
                        // Any exception ends the loop, for example WaitAny on a handle that
                        // ReleaseSingleInstance has already disposed.
                        break;
                    }
                }
            })
            {
                // A background thread does not keep the process alive once the UI has exited.
                IsBackground = true,
                Name = "SingleInstanceWaitThread"
            };
            waitThread.Start();
        }
        catch { }

        base.OnStartup(e);
        // Runs on each first-instance start; failures are ignored so startup continues.
        try { DallaRex.Services.Security.WorkstationUnlockService.RestoreLockScreenPolicies(); } catch { }

        // This handler only logs; it does not stop the process from terminating.
        AppDomain.CurrentDomain.UnhandledException += (s, args) =>
        {
            if (args.ExceptionObject is Exception ex)
                _logger.LogError("App", "UnhandledAppDomainException", ex);
        };

        DispatcherUnhandledException += (s, args) =>
        {
            _logger.LogError("App", "UnhandledDispatcherException", args.Exception);
            // Marking the exception handled keeps the application running after any UI-thread
            // exception.
            args.Handled = true;

            // FileNotFoundExceptions whose stack trace mentions these font and text components are
            // logged but never shown to the user.
            if (args.Exception is FileNotFoundException && args.Exception.StackTrace?.Contains("TextInterface") == true)
                return;
            if (args.Exception is FileNotFoundException && args.Exception.StackTrace?.Contains("GlyphTypeface") == true)
                return;

            if (_isShowingErrorDialog) return;

            // Rate limit: an error at t=0 s shows a popup, one at t=3 s is only logged, and one at
            // t=6 s shows a popup again.
            if ((DateTime.Now - _lastErrorPopup).TotalSeconds > 5)
            {
                _lastErrorPopup = DateTime.Now;
                _isShowingErrorDialog = true;
                try
                {
                    // The warning shows only the exception Message and points the user to the log
                    // for full details.
                    MessageBox.Show($"A apărut o excepție neașteptată:\n{args.Exception.Message}\n\nDetaliile complete au fost salvate în jurnal.", "ZALLENOR SRL OPTIMIZER - Notificare", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                catch { }
                finally
                {
                    _isShowingErrorDialog = false;
                }
            }
        };

        // When started minimized, the window is shown minimized once so that its Loaded handler
        // subscribes the notifications and then hides it to the tray.
        bool startMinimized = e.Args.Any(a =>
            a.Equals("--minimized", StringComparison.OrdinalIgnoreCase) ||
            a.Equals("-minimized", StringComparison.OrdinalIgnoreCase) ||
            a.Equals("/minimized", StringComparison.OrdinalIgnoreCase) ||
            a.Equals("/silent", StringComparison.OrdinalIgnoreCase) ||
            a.Equals("--silent", StringComparison.OrdinalIgnoreCase));

        var mainWindow = new MainWindow(startMinimized);
        // Assigned before Show so the wait thread's MainWindow check can find the window.
        MainWindow = mainWindow;

        if (startMinimized)
        {
            mainWindow.WindowState = WindowState.Minimized;
        }
        mainWindow.Show();
    }

    /// <summary>
    /// Disposes the show event, then releases and disposes the mutex. ReleaseMutex succeeds only on
    /// the thread that acquired the mutex, and both callers run on the UI thread. Nulling each
    /// field makes a second call do nothing.
    /// </summary>
    public static void ReleaseSingleInstance()
    {
        try
        {
            _showInstanceEvent?.Dispose();
            _showInstanceEvent = null;

            if (_singleInstanceMutex != null)
            {
                _singleInstanceMutex.ReleaseMutex();
                _singleInstanceMutex.Dispose();
                _singleInstanceMutex = null;
            }
        }
        catch { }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Normal exit path; after the upgrade shutdown has already run, this call finds the fields
        // null.
        ReleaseSingleInstance();
        base.OnExit(e);
    }
}
