/*
 * Runs the tray-resident desktop agent's startup and shutdown. Startup goes in order: set up
 * logging, hold a per-session named mutex so only one instance runs, build the tray icon and its
 * menu, start the idle shutdown service from the saved config, then show the main window. Tray
 * menu items and the employee-switched event route into the shared static ShutdownService and into
 * the main window. OnExit and the tray "Exit Agent" item run the same teardown steps.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using System.IO;
using SyraRex.DesktopAgent.Models;
using SyraRex.DesktopAgent.Services;

namespace SyraRex.DesktopAgent;

/// <summary>
/// Fixed connection defaults and candidate base URLs for the agent, all held as compile-time
/// constants or a static array.
/// </summary>
public static class AppConfig
{
    // The SyraRex server host.
    public const string DefaultServerHost = "erp.talderen.com";

    public const string DefaultBaseUrl = "https://erp.talderen.com";

    public const string DefaultTimesheetStartDate = "2026-10-01";

    // Candidate URLs.
    public static readonly string[] CandidateUrls = new[]
    {
        "https://erp.talderen.com",
        "https://erp.talderen.com/public"
    };
}

/// <summary>
/// Interaction logic for App.xaml
/// </summary>
public partial class App : Application
{
    /// <summary>
    /// The "Local\" prefix scopes the named mutex to the current Windows session, so each logged-in
    /// user session can run its own instance.
    /// </summary>
    private const string AppMutexName = "Local\\SyraRex_DesktopAgent_SingleInstance_Mutex";
    /// <summary>
    /// Set only when this process created the mutex; it stays null otherwise, so OnExit releases
    /// only a mutex this process owns.
    /// </summary>
    private static Mutex? _singleInstanceMutex;

    [DllImport("user32.dll")]
    private static extern bool SetProcessDPIAware();

    private System.Windows.Forms.NotifyIcon? _notifyIcon;
    /// <summary>
    /// Reused across tray clicks while still loaded; ShowFloatingWidget replaces it once it has
    /// been closed.
    /// </summary>
    private SyraRex.DesktopAgent.Views.FloatingWidgetWindow? _floatingWidget;

    /// <summary>
    /// Global auto-shutdown background service instance shared across application windows.
    /// </summary>
    public static IdleShutdownService? ShutdownService { get; private set; }

    /// <summary>
    /// Each step after the mutex check is wrapped so that a failure is logged and startup goes on
    /// to show the main window.
    /// </summary>
    private void Application_Startup(object sender, StartupEventArgs e)
    {
        // Keep "7." in the bound hours boxes while typing 7.5; otherwise WPF writes back the re-read "7".
        FrameworkCompatibilityPreferences.KeepTextBoxDisplaySynchronizedWithTextProperty = false;
        // Closing the main window will not end the process; only an explicit Shutdown call, such
        // as the tray "Exit Agent" item, does.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;

        // Log file path: %LocalAppData%\SyraRex\Agent\agent.log. OnExit builds the same path again
        // because logPath is local to this method.
        string logDir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SyraRex", "Agent");
        try { Directory.CreateDirectory(logDir); } catch {}
        string logPath = System.IO.Path.Combine(logDir, "agent.log");

        // Writes one timestamped line per call and swallows I/O errors, so logging can never stop
        // startup.
        void Log(string msg)
        {
            try { System.IO.File.AppendAllText(logPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {msg}\n"); } catch {}
        }
        Log("Agent starting...");

        // Setting Handled keeps UI-thread exceptions from ending the agent; they are only logged.
        this.DispatcherUnhandledException += (s, args) =>
        {
            Log("Dispatcher Exception: " + args.Exception?.ToString());
            args.Handled = true; // Mark handled to prevent crash termination
        };

        // Non-UI-thread exceptions cannot be marked handled here, so this only records them before
        // the process may end.
        AppDomain.CurrentDomain.UnhandledException += (s, args) =>
        {
            Log("AppDomain Exception: " + args.ExceptionObject?.ToString());
        };

        // 1. Single-Instance Lockdown Check
        try
        {
            // initiallyOwned is true, so the first instance owns the mutex at once and keeps it
            // until OnExit releases it.
            _singleInstanceMutex = new Mutex(true, AppMutexName, out bool createdNew);
            Log($"Mutex createdNew: {createdNew}");
            if (!createdNew)
            {
                Log("Another instance is already running. Shutting down.");
                _singleInstanceMutex = null; // Explicitly null the mutex so App.OnExit doesn't call ReleaseMutex on a mutex we don't own
                Current.Shutdown(0);
                return;
            }
        }
        catch (Exception ex)
        {
            // If creating the mutex throws, the field stays null and startup continues without the
            // single-instance lock.
            Log("Mutex check error: " + ex.Message);
        }

        // 2. High-DPI compatibility
        try { SetProcessDPIAware(); } catch { }

        // 3. Initialize NotifyIcon System Tray integration
        SetupTrayIcon();
        Log("Tray icon set up.");

        // 4. Initialize idle auto-shutdown service
        try
        {
            // The service gets its own ApiService built from the saved ApiBaseUrl. If the config
            // fails to load, ShutdownService stays null and the tray exemption item does nothing.
            var initConfig = LocalStorageService.LoadConfig();
            ShutdownService = new IdleShutdownService(new ApiService(initConfig.ApiBaseUrl), initConfig);
            ShutdownService.Start();
            Log("IdleShutdownService initialized and started.");
        }
        catch (Exception ex)
        {
            Log("IdleShutdownService init error: " + ex.Message);
        }

        // Subscribe to employee switches
        EmployeeSwitched += (emp) =>
        {
            if (ShutdownService != null && emp != null)
            {
                ShutdownService.UpdateEmployee(emp.Id);
            }
        };

        // Hands the notification service a callback that opens the floating widget.
        SyraRex.DesktopAgent.Services.NotificationService.Initialize(() =>
        {
            ShowFloatingWidget();
        });

        var mainWindow = new MainWindow();
        base.MainWindow = mainWindow;

        Log("Showing main window...");
        mainWindow.Show();
        Log("Main window shown.");
    }

    private void SetupTrayIcon()
    {
        try
        {
            _notifyIcon = new System.Windows.Forms.NotifyIcon();

            // Use framework default application icon
            _notifyIcon.Icon = System.Drawing.SystemIcons.Application;
            _notifyIcon.Visible = true;
            _notifyIcon.Text = "SyraRex Desktop Timesheet Agent";

            // Build contextual right-click menu
            var contextMenu = new System.Windows.Forms.ContextMenuStrip();

            // Option 1: Open Floating Widget
            contextMenu.Items.Add("⚡ Quick Floater Hub", null, (s, e) =>
            {
                ShowFloatingWidget();
            });

            // Option 2: Open Today's Tasks Activity Panel
            contextMenu.Items.Add("📋 Today's Full Tasks", null, (s, e) =>
            {
                ShowTodayTasks();
            });

            // Option 3: Past Timesheets / Full Window
            contextMenu.Items.Add("🔍 Check Past Timesheets", null, (s, e) =>
            {
                // The lock is set up before the window is shown and brought to the front.
                if (base.MainWindow is MainWindow main)
                {
                    main.ShowMultiScreenLock();
                    main.Show();
                    main.Activate();
                }
            });

            contextMenu.Items.Add("-");

            // Option 4: Exemption Toggle
            var exemptionMenuItem = new System.Windows.Forms.ToolStripMenuItem("🛡\uFE0F Exclude System from Shutdown (Today)");
            // Toggles the exemption: if today is already exempt, it asks for confirmation and
            // revokes; otherwise it requests one straight away. The result of either call is shown
            // as a toast.
            exemptionMenuItem.Click += async (s, e) =>
            {
                if (ShutdownService != null)
                {
                    if (ShutdownService.IsExemptToday())
                    {
                        var response = MessageBox.Show(
                            "This PC is currently EXEMPTED from auto-shutdown for today.\n\nDo you want to CANCEL the exemption and RESUME idle auto-shutdown protection?",
                            "Cancel Shutdown Exemption",
                            MessageBoxButton.YesNo,
                            MessageBoxImage.Question);

                        if (response == MessageBoxResult.Yes)
                        {
                            var result = await ShutdownService.RevokeExemptionForTodayAsync("User cancelled exemption via system tray");
                            NotificationService.ShowToast(
                                result.success ? "Exemption Cancelled" : "Cancellation Error",
                                result.success ? "✓ Auto-shutdown protection resumed for this system." : result.message,
                                result.success ? "⚡" : "⚠\uFE0F");
                        }
                    }
                    else
                    {
                        var (ok, error) = await ShutdownService.RequestExemptionForTodayAsync("User requested daily exemption via system tray");
                        if (ok)
                        {
                        SyraRex.DesktopAgent.Services.NotificationService.ShowToast("Exemption Granted", "✓ PC will not auto-shutdown today.", "🛡\uFE0F");
                        }
                        else
                        {
                            SyraRex.DesktopAgent.Services.NotificationService.ShowToast("Exemption Failed", error, "⚠\uFE0F");
                        }
                    }
                }
            };

            // The label is recomputed each time the menu opens, so it matches the service's
            // current exemption state rather than the state when the menu was built.
            contextMenu.Opening += (s, e) =>
            {
                if (ShutdownService != null && ShutdownService.IsExemptToday())
                {
                    exemptionMenuItem.Text = "🚫 Cancel Shutdown Exemption (Resume Protection)";
                }
                else
                {
                    exemptionMenuItem.Text = "🛡\uFE0F Exclude System from Shutdown (Today)";
                }
            };
            contextMenu.Items.Add(exemptionMenuItem);

            // Option 5: Switch Employee / Logout
            contextMenu.Items.Add("👤 Switch Account / Employee", null, (s, e) =>
            {
                PromptSwitchAccount();
            });

            contextMenu.Items.Add("-");

            // Option 6: Clean Application Exit
            contextMenu.Items.Add("Exit Agent", null, (s, e) =>
            {
                // Stop background service on exit
                ShutdownService?.Stop();

                if (base.MainWindow is MainWindow main)
                {
                    main.CloseSecondaryScreens();
                }
                _floatingWidget?.Close();
                if (_notifyIcon != null)
                {
                    _notifyIcon.Visible = false;
                    _notifyIcon.Dispose();
                }
                Shutdown();
            });

            _notifyIcon.ContextMenuStrip = contextMenu;

            // Bind Double Click to open floater
            _notifyIcon.DoubleClick += (s, e) =>
            {
                ShowFloatingWidget();
            };
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// A closed WPF window cannot be shown again, and IsLoaded is false after closing, so a new
    /// instance is created in that case.
    /// </summary>
    public void ShowFloatingWidget()
    {
        if (_floatingWidget == null || !_floatingWidget.IsLoaded)
        {
            _floatingWidget = new SyraRex.DesktopAgent.Views.FloatingWidgetWindow();
        }
        _floatingWidget.Show();
        _floatingWidget.Activate();
    }

    /// <summary>
    /// Each call opens a separate new window; earlier ones are not reused or closed.
    /// </summary>
    public void ShowTodayTasks()
    {
        var win = new SyraRex.DesktopAgent.Views.TodayTasksWindow();
        win.Show();
        win.Activate();
    }

    /// <summary>
    /// Static so that any window can raise or observe a switch without holding a reference to App.
    /// </summary>
    public static event Action<EmployeeProfile>? EmployeeSwitched;

    /// <summary>
    /// The null-forgiving operator lets a null profile reach subscribers, so each handler must
    /// check for null itself.
    /// </summary>
    public static void NotifyEmployeeSwitched(EmployeeProfile? emp)
    {
        EmployeeSwitched?.Invoke(emp!);
    }

    /// <summary>
    /// Fire the existing employee-ID prompt. Used by the "Switch Account"
    /// row in the tray menu.
    /// </summary>
    public static void PromptSwitchAccount()
    {
        // Dispatcher.Invoke runs the prompt on the UI thread and blocks the caller until the
        // dialog call returns, so this can be called from background threads.
        Application.Current.Dispatcher.Invoke(() =>
        {
            if (Application.Current.MainWindow is MainWindow main)
            {
                main.PromptEmployeeIdDialog("Enter Employee Code (e.g. EMP001 / S78626):");
            }
        });
    }

    /// <summary>
    /// Runs for any application shutdown, whether from the tray Exit item or the early exit of a
    /// duplicate instance.
    /// </summary>
    protected override void OnExit(ExitEventArgs e)
    {
        var logFile = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "SyraRex", "Agent", "agent.log");
        try
        {
            System.IO.File.AppendAllText(logFile, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] App.OnExit called with ExitCode: {e.ApplicationExitCode}\nStackTrace:\n{Environment.StackTrace}\n");
        }
        catch {}

        // Release mutex lock on graceful closure
        if (_singleInstanceMutex != null)
        {
            try
            {
                // ReleaseMutex throws if the calling thread does not own the mutex; that is
                // swallowed so disposal and the rest of the teardown still run.
                _singleInstanceMutex.ReleaseMutex();
            }
            catch {}
            _singleInstanceMutex.Dispose();
            _singleInstanceMutex = null;
        }

        // Always stop the auto-shutdown timer on app close so background threads do not linger
        ShutdownService?.Stop();

        // Uses Application.Current here, while the tray handlers use base.MainWindow; both reach
        // the same main window when it is a MainWindow.
        if (Application.Current.MainWindow is MainWindow main)
        {
            main.CloseSecondaryScreens();
        }
        _floatingWidget?.Close();
        if (_notifyIcon != null)
        {
            _notifyIcon.Visible = false;
            _notifyIcon.Dispose();
        }
        base.OnExit(e);
    }
}
