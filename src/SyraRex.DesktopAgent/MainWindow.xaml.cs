/*
 * Keeps a full-screen lock window over every monitor, with the keyboard lock enabled, until the
 * server reports that the identified employee's timesheets are accounted for; then it hides itself
 * and hands over to the floating widget. Control starts at the load handler: ShowMultiScreenLock
 * covers the screens, InitializeEmployeeAsync resolves the employee, and CheckTimesheetStatusAsync
 * decides whether to unlock, re-lock, or pick a day through SelectDayAsync and
 * LoadTasksForDateAsync. A 15-second timer plus power, session and clock events call the same
 * status check again, so a lock can come back after an unlock. The selected date, loaded tasks,
 * catalogs and latest status are shared fields that the calendar bar, the cascading add-task
 * dropdowns and the submit, leave and week-lock handlers all read. Prompts go through an in-window
 * dialog whose result comes from a TaskCompletionSource.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Collections.ObjectModel;
using Microsoft.Win32;
using SyraRex.DesktopAgent.Models;
using SyraRex.DesktopAgent.Services;
using SyraRex.DesktopAgent.Views;
using SyraRex.DesktopAgent.Helpers;

namespace SyraRex.DesktopAgent
{
    public partial class MainWindow : Window
    {
        [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
        private static extern bool SetWindowPos(nint hWnd, nint hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);

        /// <summary>
        /// Window-positioning flag passed with the top-most insert-after handle in
        /// ShowMultiScreenLock, so the same native call that moves and sizes the window also shows
        /// it.
        /// </summary>
        private const uint SWP_SHOWWINDOW = 0x0040;
        // The config file's developer_bypass_code; empty (the default) means no bypass.
        private string DeveloperBypassCode => _config.DeveloperBypassCode;
        private static readonly nint HWND_TOPMOST = new IntPtr(-1);

        /// <summary>
        /// Created once in the constructor from the configured base URL; every identification,
        /// status, task-load, submit and lock call in this window goes through this instance.
        /// </summary>
        private readonly ApiService _api;
        /// <summary>
        /// Loaded in the constructor, then changed and written back with SaveConfig when an
        /// employee is identified or switched and after a successful week lock.
        /// </summary>
        private LocalAgentConfig _config;
        /// <summary>
        /// Stays null until identification succeeds; the status check, task loading, submission and
        /// lock methods all return early while it is null.
        /// </summary>
        private EmployeeProfile? _currentEmployee;
        /// <summary>
        /// Replaced by every CheckTimesheetStatusAsync call, even with null when the server cannot
        /// be reached, but only by non-null results in SelectDayAsync; its LockedDates feed the
        /// calendar badges and the day-lock check in LoadTasksForDateAsync.
        /// </summary>
        private TimesheetStatusResponse? _latestStatus;

        /// <summary>
        /// The three catalogs map department to stage to deliverable names; each is overwritten
        /// only when a task-load response carries it, so a later response without one keeps the
        /// earlier copy for GetActiveCatalog.
        /// </summary>
        private Dictionary<string, Dictionary<string, List<string>>>? _deliverablesCatalog;
        private Dictionary<string, Dictionary<string, List<string>>>? _pharmaCatalog;
        private Dictionary<string, Dictionary<string, List<string>>>? _solarCatalog;

        /// <summary>
        /// Set on every task load from the response flag or the status LockedDates; the hours,
        /// status-combo and remove handlers and the day submit all stop early while it is true.
        /// </summary>
        private bool _isDateLocked = false;

        /// <summary>
        /// The selected day as a yyyy-MM-dd string, the same format used for calendar card tags and
        /// MissingDayInfo.Date, so plain string equality decides which card is selected.
        /// </summary>
        private string _targetDate = string.Empty;
        /// <summary>
        /// Rebuilt on each non-background-free status check from the server's list, with a
        /// synthetic eight-hour entry for today appended when the server did not include today.
        /// </summary>
        private List<MissingDayInfo> _missingDays = new List<MissingDayInfo>();
        /// <summary>
        /// The task list control is given this exact instance in the constructor, so the code only
        /// clears and refills it and never assigns a new collection to the field.
        /// </summary>
        private ObservableCollection<TimesheetTaskItem> _tasks = new ObservableCollection<TimesheetTaskItem>();
        /// <summary>
        /// Candidates for the add-task modal, replaced on each task load; PopulateProjectDropdown
        /// appends the standard internal tasks when none with the INTERNAL code are present.
        /// </summary>
        private List<TimesheetTaskItem> _availableTasks = new List<TimesheetTaskItem>();
        /// <summary>
        /// One cover window per non-primary monitor, rebuilt by each ShowMultiScreenLock call and
        /// emptied by CloseSecondaryScreens.
        /// </summary>
        private readonly List<SecondaryScreenCoverWindow> _secondaryCovers = new List<SecondaryScreenCoverWindow>();
        /// <summary>
        /// Holds "PHARMA" or "SOLAR" in upper case; GetActiveCatalog branches on it and the
        /// unlisted-project task stores it as the division.
        /// </summary>
        private string _selectedDivision = "PHARMA";
        /// <summary>
        /// Digits typed while the window has keyboard focus, matched against the bypass code;
        /// cleared by Escape, Backspace, three seconds of inactivity or growing past ten digits.
        /// </summary>
        private string _secretKeyBuffer = "";
        /// <summary>
        /// Days added to today before the calendar bar finds its Monday, so multiples of seven move
        /// whole weeks; the week buttons change it by seven and SelectDayAsync sets it to the gap
        /// between the current and target weeks.
        /// </summary>
        private int _calendarOffset;
        /// <summary>
        /// The pending in-window dialog; its task completes with true for the confirm button and
        /// false for cancel, close, or a newer dialog replacing it.
        /// </summary>
        private TaskCompletionSource<bool>? _dialogTcs;

        /// <summary>
        /// Chooses the icon, colours and subtitle that ShowModernDialogAsync applies; it does not
        /// change which buttons appear, which depends only on whether cancel text is given.
        /// </summary>
        public enum ModernDialogType
        {
            Info,
            Success,
            Warning,
            Error,
            LockRequired,
            Confirm
        }

        /// <summary>
        /// Set true by any of the bypass paths; nothing in this class sets it back, so the polling,
        /// power, session and time handlers and the status check stay inert for the rest of the
        /// window's life.
        /// </summary>
        private bool _isDeveloperBypassed = false;
        /// <summary>
        /// Created lazily on the first digit and reused afterwards; its tick empties the digit
        /// buffer and stops itself.
        /// </summary>
        private DispatcherTimer? _secretBufferTimer;
        /// <summary>
        /// Created and started in the constructor and stopped in OnClosed; each tick runs a
        /// background status check.
        /// </summary>
        private readonly DispatcherTimer _liveComplianceTimer;
        /// <summary>
        /// True only while a submit, leave or week-lock request is awaiting the server, so the
        /// polling tick does not start a status check in the middle of one.
        /// </summary>
        private bool _isSubmitting = false;

        /// <summary>
        /// Sets up configuration, the API client, list binding, the key handler, the polling timer,
        /// system event hooks and the exemption button, in that order; the window is not shown or
        /// locked here, which happens in the load handler.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();

            // Configuration must be loaded first because the API client below is built from its
            // base URL.
            _config = LocalStorageService.LoadConfig();
            _api = new ApiService(_config.ApiBaseUrl);

            TasksItemsControl.ItemsSource = _tasks;
            // Preview key events tunnel from the window down to the focused element, so digits are
            // seen here even while a text box has focus; the handler only marks the event handled
            // on a full match, so ordinary typing still reaches the control.
            PreviewKeyDown += MainWindow_PreviewKeyDown;

            // 1. Live Compliance Polling Timer (Checks timesheet/weekly status every 15s while active!)
            _liveComplianceTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(15)
            };
            // Runs every 15 seconds on the UI thread; it does nothing while bypassed, before an
            // employee is known, or while a submission is in flight, and passes the background
            // flag so status text is left alone and the selected day is not reloaded.
            _liveComplianceTimer.Tick += async (s, e) =>
            {
                if (_isDeveloperBypassed) return;

                if (_currentEmployee != null && !_isSubmitting)
                {
                    await CheckTimesheetStatusAsync(isBackgroundPoll: true);
                }
            };
            _liveComplianceTimer.Start();

            // 2. Sleep / Wake Down / Time Spoofing Hooks
            SystemEvents.PowerModeChanged += SystemEvents_PowerModeChanged;
            SystemEvents.TimeChanged += SystemEvents_TimeChanged;
            SystemEvents.SessionSwitch += SystemEvents_SessionSwitch;

            // Initialize Exemption Button Visual State
            if (App.ShutdownService != null)
            {
                // Shows the current exemption state once at start; later changes arrive through
                // the event subscribed below.
                UpdateExemptionButtonVisual(App.ShutdownService.IsExemptToday());

                // Listen for external exemption state changes
                App.ShutdownService.OnExemptionStatusChanged += (isExempt) =>
                {
                    // Invoke moves the update onto the UI thread whichever thread raises the
                    // exemption event, since the button may only be touched from the thread that
                    // owns it.
                    Dispatcher.Invoke(() => UpdateExemptionButtonVisual(isExempt));
                };
            }
        }

        /// <summary>
        /// Turns top-row and numeric-pad digit keys into characters, appends them to the buffer and
        /// compares against the bypass code; any other key except Escape and Backspace leaves the
        /// buffer as it is.
        /// </summary>
        private void MainWindow_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            char digitChar = '\0';
            if (e.Key >= System.Windows.Input.Key.D0 && e.Key <= System.Windows.Input.Key.D9)
            {
                // The digit keys are consecutive enum values, so subtracting D0 gives 0 to 9; for
                // example D7 minus D0 is 7 and yields the character '7'.
                digitChar = (char)('0' + (e.Key - System.Windows.Input.Key.D0));
            }
            else if (e.Key >= System.Windows.Input.Key.NumPad0 && e.Key <= System.Windows.Input.Key.NumPad9)
            {
                digitChar = (char)('0' + (e.Key - System.Windows.Input.Key.NumPad0));
            }
            else if (e.Key == System.Windows.Input.Key.Escape || e.Key == System.Windows.Input.Key.Back)
            {
                // Escape and Backspace discard every digit typed so far rather than removing one.
                _secretKeyBuffer = "";
                return;
            }

            if (digitChar != '\0')
            {
                _secretKeyBuffer += digitChar;

                // The timer is built once and then only restarted, so a burst of key presses
                // shares one timer instead of creating a new one per key.
                if (_secretBufferTimer == null)
                {
                    _secretBufferTimer = new DispatcherTimer
                    {
                        Interval = TimeSpan.FromSeconds(3)
                    };
                    _secretBufferTimer.Tick += (s, ev) =>
                    {
                        _secretKeyBuffer = "";
                        _secretBufferTimer?.Stop();
                    };
                }

                // Stopping and starting restarts the three-second countdown, so the buffer clears
                // three seconds after the last digit rather than the first.
                _secretBufferTimer.Stop();
                _secretBufferTimer.Start();

                // Checking the end of the buffer lets the code match even when stray digits were
                // typed before it, for example one wrong digit followed by the full code.
                if (DeveloperBypassCode.Length > 0 && _secretKeyBuffer.EndsWith(DeveloperBypassCode))
                {
                    _secretKeyBuffer = "";
                    _secretBufferTimer?.Stop();

                    // Setting the flag before unlocking makes the status check and the system
                    // event handlers return early from now on, so the window is not locked again.
                    _isDeveloperBypassed = true;
                    TxtStatusMessage.Text = "🔓 Developer bypass verified (••••). Workstation unlocked.";
                    UnlockAndHide();
                    e.Handled = true;
                    return;
                }

                // While the buffer is still a prefix of the code, the typed length is echoed as
                // bullets and the method returns, skipping the length cap below.
                if (_secretKeyBuffer.Length > 0 && DeveloperBypassCode.StartsWith(_secretKeyBuffer))
                {
                    TxtStatusMessage.Text = "PIN: " + new string('•', _secretKeyBuffer.Length);
                    return;
                }

                // A buffer that is not a prefix and has grown past ten digits is dropped so it
                // cannot grow without limit.
                if (_secretKeyBuffer.Length > 10)
                {
                    _secretKeyBuffer = "";
                }
            }
        }

        /// <summary>
        /// After the machine resumes from sleep the status is checked again, so an unaccounted
        /// timesheet re-locks the screen on wake.
        /// </summary>
        private async void SystemEvents_PowerModeChanged(object sender, PowerModeChangedEventArgs e)
        {
            if (_isDeveloperBypassed) return;

            if (e.Mode == PowerModes.Resume)
            {
                // The work is queued on the UI thread because the power event can arrive on
                // another thread; awaiting InvokeAsync with an async lambda returns once the
                // lambda reaches its first await, and the rest of the check continues on the UI
                // thread.
                await Dispatcher.InvokeAsync(async () =>
                {
                    TxtStatusMessage.Text = "System resumed. Checking timesheet compliance...";
                    await CheckTimesheetStatusAsync();
                });
            }
        }

        private async void SystemEvents_SessionSwitch(object sender, SessionSwitchEventArgs e)
        {
            if (_isDeveloperBypassed) return;

            // Only an unlock or a logon triggers a check; locking, logoff and the other switch
            // reasons are ignored.
            if (e.Reason == SessionSwitchReason.SessionUnlock || e.Reason == SessionSwitchReason.SessionLogon)
            {
                await Dispatcher.InvokeAsync(async () =>
                {
                    TxtStatusMessage.Text = "Workstation unlocked. Checking timesheet compliance...";
                    await CheckTimesheetStatusAsync();
                });
            }
        }

        /// <summary>
        /// A change of system clock, including moving the date, re-runs the status check so the
        /// server's view of the current day is applied again.
        /// </summary>
        private async void SystemEvents_TimeChanged(object sender, EventArgs e)
        {
            if (_isDeveloperBypassed) return;

            await Dispatcher.InvokeAsync(async () =>
            {
                await CheckTimesheetStatusAsync();
            });
        }

        /// <summary>
        /// Locking the screens comes before any network call so the lock is in place while
        /// identification and the status check are still awaiting the server.
        /// </summary>
        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // 1. Show multi-screen lock instantly on start (absolute priority)
            ShowMultiScreenLock();

            // 2. Enable Global Keyboard Lock hook
            KeyboardLockService.EnableLock();

            // 3. Initialize Employee
            await InitializeEmployeeAsync();
        }

        /// <summary>
        /// Lock and cover all physical monitors with absolute top-most lock overlays
        /// </summary>
        public void ShowMultiScreenLock()
        {
            // Closes any covers from an earlier call first, so calling this again after a re-lock
            // does not stack extra cover windows.
            CloseSecondaryScreens();

            try
            {
                // Falls back to the first entry of AllScreens when no primary screen is reported.
                var primary = System.Windows.Forms.Screen.PrimaryScreen ?? System.Windows.Forms.Screen.AllScreens[0];
                // The WPF Left, Top, Width and Height properties take the converted values from
                // the helper, while the native call below takes the raw Bounds values.
                var dipBounds = Helpers.ScreenHelper.ToDipBounds(primary.Bounds, this);
                Left = dipBounds.left;
                Top = dipBounds.top;
                Width = dipBounds.width;
                Height = dipBounds.height;

                var helper = new System.Windows.Interop.WindowInteropHelper(this);
                // Creates the native window handle even when the window has not been shown yet, so
                // the positioning call has a handle to act on.
                helper.EnsureHandle();
                // Places the window on the primary monitor above all non-top-most windows using
                // the raw screen bounds, and shows it through the flag.
                Helpers.ScreenHelper.SetWindowPos(helper.Handle, Helpers.ScreenHelper.HWND_TOPMOST,
                    primary.Bounds.Left, primary.Bounds.Top, primary.Bounds.Width, primary.Bounds.Height, SWP_SHOWWINDOW);
                // Keeps the WPF Topmost property consistent with the native top-most placement
                // just applied.
                Topmost = true;

                // Cover all other secondary monitors
                foreach (var screen in System.Windows.Forms.Screen.AllScreens)
                {
                    // Each non-primary monitor gets its own cover; it is shown before being
                    // positioned on that monitor's bounds and then kept in the list for later
                    // closing.
                    if (!screen.Primary)
                    {
                        var cover = new SecondaryScreenCoverWindow();
                        cover.Show();
                        cover.PositionOnScreen(screen.Bounds);
                        _secondaryCovers.Add(cover);
                    }
                }

                // Enabled again here because UnlockAndHide disables the keyboard lock, and this
                // method is also the re-lock path when a later status check finds the timesheet
                // incomplete.
                KeyboardLockService.EnableLock();
                Activate();
                Focus();
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("Multi-screen initialization error: " + ex.Message);
            }
        }

        /// <summary>
        /// Whenever another window takes activation while this one is visible, top-most is asserted
        /// again on this window and on every cover; a hidden window is left alone.
        /// </summary>
        private void MainWindow_Deactivated(object sender, EventArgs e)
        {
            if (IsVisible)
            {
                Topmost = true;
                foreach (var cover in _secondaryCovers)
                {
                    cover.EnsureTopmost();
                }
            }
        }

        /// <summary>
        /// Each cover is closed inside its own try, so one failing close does not stop the rest,
        /// and the list is emptied afterwards either way.
        /// </summary>
        public void CloseSecondaryScreens()
        {
            foreach (var cover in _secondaryCovers)
            {
                try { cover.Close(); } catch { }
            }
            _secondaryCovers.Clear();
        }

        /// <summary>
        /// Releases the keyboard lock, closes the covers and hides rather than closes this window,
        /// so the same instance can be shown and locked again by the status check.
        /// </summary>
        private void UnlockAndHide()
        {
            KeyboardLockService.DisableLock();
            CloseSecondaryScreens();
            Hide();
            // The floating widget is shown only when the running application object is the App
            // type.
            if (Application.Current is App app) app.ShowFloatingWidget();
        }

        /// <summary>
        /// Stops the timer and detaches the static system event handlers so they no longer hold
        /// this window, then releases the keyboard lock and closes the covers before the base close
        /// logic runs.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            _liveComplianceTimer.Stop();
            SystemEvents.PowerModeChanged -= SystemEvents_PowerModeChanged;
            SystemEvents.TimeChanged -= SystemEvents_TimeChanged;
            SystemEvents.SessionSwitch -= SystemEvents_SessionSwitch;
            KeyboardLockService.DisableLock();
            CloseSecondaryScreens();
            base.OnClosed(e);
        }

        /// <summary>
        /// Resolves the employee in three steps: the cached id from config, then the current
        /// Windows user name, then a manual prompt; on success the result is saved to config,
        /// broadcast to the app and followed by a status check.
        /// </summary>
        private async Task InitializeEmployeeAsync()
        {
            TxtStatusMessage.Text = "Checking employee mapping...";

            // 1. Try matching cached EmployeeId first
            if (_config.EmployeeId > 0)
            {
                // Tried only when a positive id was cached; the stored Windows user name goes
                // along with it.
                _currentEmployee = await _api.IdentifyEmployeeAsync(_config.WindowsUsername, null, _config.EmployeeId);
            }

            // 2. If not cached, try looking up by current OS Windows Username alias
            if (_currentEmployee == null)
            {
                // A cached id that did not resolve also falls through to this lookup by the
                // current Windows user name, with no code and a zero id.
                _currentEmployee = await _api.IdentifyEmployeeAsync(Environment.UserName, null, 0);
            }

            // 3. Prompt for Employee ID if match fails
            if (_currentEmployee == null)
            {
                // The prompt window is modal, and this method returns right after it closes
                // without a status check; a successful switch inside the prompt runs its own
                // status check.
                PromptEmployeeIdDialog($"Auto-mapping for '{Environment.UserName}' not found.\nPlease enter your Employee Code / ID:");
                return;
            }

            // Caches the identified employee so the next start can try the id lookup first.
            _config.EmployeeId = _currentEmployee.Id;
            _config.EmployeeCode = _currentEmployee.EmployeeCode;
            _config.EmployeeName = _currentEmployee.Name;
            _config.WindowsUsername = Environment.UserName;
            LocalStorageService.SaveConfig(_config);
            App.NotifyEmployeeSwitched(_currentEmployee);

            UpdateEmployeeHeader();

            await CheckTimesheetStatusAsync();
        }

        /// <summary>
        /// Fills the header from the current employee; a blank designation shows nothing and a
        /// blank department shows "Engineering".
        /// </summary>
        private void UpdateEmployeeHeader()
        {
            if (_currentEmployee != null)
            {
                TxtEmployeeName.Text = _currentEmployee.Name;
                TxtEmployeeDesignation.Text = !string.IsNullOrWhiteSpace(_currentEmployee.Designation) ? "• " + _currentEmployee.Designation : "";
                TxtEmployeeDept.Text = !string.IsNullOrWhiteSpace(_currentEmployee.Department) ? _currentEmployee.Department : "Engineering";
                TxtEmployeeCode.Text = _currentEmployee.EmployeeCode;
                TxtEmployeeNumericId.Text = $"ID: {_currentEmployee.Id}";
            }
        }

        /// <summary>
        /// Central decision step: fetch status, refresh the weekly card and attendance, then either
        /// unlock when accounted or lock, rebuild missing days and the calendar, and pick a day or
        /// a pending week; background polls stop before changing the selected day.
        /// </summary>
        private async Task CheckTimesheetStatusAsync(bool isBackgroundPoll = false)
        {
            // Checked again here because the timer and event handlers only check the flag before
            // queueing work, and the flag may have been set since.
            if (_isDeveloperBypassed) return;
            if (_currentEmployee == null) return;

            if (!isBackgroundPoll)
            {
                TxtStatusMessage.Text = "Checking timesheet status...";
            }

            // Passing null for the dates lets the server choose the target day and week.
            var status = await _api.CheckTimesheetStatusAsync(_currentEmployee.Id, null, null);
            _latestStatus = status;

            // A null status is treated as the server being unreachable: the lock state is left as
            // it is and the next poll or event tries again.
            if (status == null)
            {
                if (!isBackgroundPoll)
                {
                    TxtStatusMessage.Text = "Unable to reach SyraRex server. Will retry...";
                }
                return;
            }

            // Update Weekly Utilization & Performance Card
            UpdateWeeklyStatsUI(status);

            // Update Selected Date Attendance Punch space
            if (status.TodayAttendance != null)
            {
                TxtClockIn.Text = status.TodayAttendance.DisplayCheckIn;
                TxtClockOut.Text = status.TodayAttendance.DisplayCheckOut;

                TxtAttendanceStatus.Text = status.TodayAttendance.Status;
                // A non-blank check-in time picks one foreground brush for the attendance status
                // and a missing check-in picks the other.
                if (!string.IsNullOrWhiteSpace(status.TodayAttendance.CheckIn))
                {
                    TxtAttendanceStatus.Foreground = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#34D399");
                }
                else
                {
                    TxtAttendanceStatus.Foreground = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#F59E0B");
                }
            }

            // When accounted, nothing happens unless the window is visible, so an already hidden
            // window is not unlocked twice.
            if (status.IsAccounted)
            {
                if (Visibility == Visibility.Visible)
                {
                    // The message shows which kind of permission caused the unlock: a remote
                    // unlock first, then an exemption, otherwise plain completion.
                    if (status.IsRemoteUnlocked)
                    {
                        TxtStatusMessage.Text = $"🔓 Remote unlock active ({status.RemoteUnlockReason}). Screen unlocked.";
                        NotificationService.ShowSavedToast($"Remote unlock active until {status.RemoteUnlockUntil}\n{status.RemoteUnlockReason}");
                    }
                    else if (status.IsExempt)
                    {
                        TxtStatusMessage.Text = $"✨ Timesheet enforcement exempt ({status.ExemptionReason}). Screen unlocked.";
                    }
                    else
                    {
                        TxtStatusMessage.Text = $"✓ All daily timesheets and weekly criteria accounted! Screen unlocked.";
                    }

                    // A background poll tells the user with a toast; a direct check pauses 800
                    // milliseconds so the status text can be read before the window hides.
                    if (isBackgroundPoll)
                    {
                        NotificationService.ShowSavedToast("Timesheet updated & accounted in SyraRex. Screen unlocked!");
                    }
                    else
                    {
                        await Task.Delay(800);
                    }

                    UnlockAndHide();
                }
            }
            else
            {
                // An unaccounted status while hidden means an unlock has ended or a new gap
                // appeared, so the window is shown and every screen is locked again.
                if (Visibility != Visibility.Visible)
                {
                    // The await on the status request above leaves time for a bypass to be
                    // entered, so the flag is checked again before re-locking.
                    if (_isDeveloperBypassed) return;

                    Show();
                    ShowMultiScreenLock();
                    Activate();
                    Focus();

                    TxtStatusMessage.Text = $"🔒 Timesheet incomplete or unlock ended. Screen locked.";
                    NotificationService.ShowSavedToast("Timesheet lock re-enabled. Please complete and submit your timesheet.");
                }

                // Today is added with 0 of 8 hours when the server omitted it, so the calendar
                // always has a summary for today's card.
                _missingDays = status.MissingDays ?? new List<MissingDayInfo>();
                string todayStr = DateTime.Today.ToString("yyyy-MM-dd");
                if (!_missingDays.Any(d => d.Date == todayStr))
                {
                    _missingDays.Add(new MissingDayInfo
                    {
                        Date = todayStr,
                        DateFormatted = "Today (" + DateTime.Today.ToString("ddd, dd MMM") + ")",
                        LoggedHours = 0,
                        RequiredHours = 8,
                        MissingHours = 8,
                        HasLeave = false
                    });
                }

                // The calendar is rebuilt even for background polls so its badges follow the
                // newest status.
                PopulateMiniCalendarBar();

                // Background polls stop here so the selected day and the task list being edited
                // are not reloaded under the user.
                if (isBackgroundPoll) return;

                if (status.MissingDaysCount > 0)
                {
                    // Keeps the current day when it is still among the missing days; otherwise the
                    // server's target date is used, for example after the current day was just
                    // completed.
                    string selection = !string.IsNullOrEmpty(_targetDate) && _missingDays.Any(d => d.Date == _targetDate) ? _targetDate : status.TargetDate;
                    await SelectDayAsync(selection);
                }
                else if (status.IsWeekLockPending)
                {
                    _targetDate = status.PrevWeekEnd;
                    TxtActiveDateHeader.Text = status.PrevWeekFormatted + " (Weekly Lock Required)";
                    TxtModalTargetDate.Text = "Weekly Submission for " + status.PrevWeekFormatted;

                    BtnSubmitTimesheet.Visibility = Visibility.Collapsed;
                    BtnLockWeek.Visibility = Visibility.Visible;
                    // The label carries the logged hours of that week to one decimal place, taken
                    // from the status response.
                    BtnLockWeek.Content = $"🔒 Submit & Lock Week ({status.PrevWeekLogged:F1} hrs)";

                    await LoadTasksForDateAsync(status.PrevWeekEnd);
                }
            }
        }

        /// <summary>
        /// Fills the weekly card from the status; each missing figure reads as zero and a missing
        /// shortfall is computed against 45 hours, for example 38.5 logged gives 6.5 and 47 logged
        /// gives 0.
        /// </summary>
        private void UpdateWeeklyStatsUI(TimesheetStatusResponse status)
        {
            var w = status.WeeklyUtilization;
            double totalHours = w?.TotalHours ?? 0;
            double projectHours = w?.ProjectHours ?? 0;
            double generalHours = w?.GeneralHours ?? 0;
            double utilizationPct = w?.ProjectUtilizationPct ?? 0;
            double shortfall = w?.Shortfall ?? Math.Max(0, 45.0 - totalHours);

            // Dynamic weekly sub-header based on selected calendar week
            if (!string.IsNullOrWhiteSpace(status.SelectedWeekFormatted))
            {
                TxtWeeklyPerformanceLabel.Text = $"📊 Week ({status.SelectedWeekFormatted}):";
            }
            else
            {
                TxtWeeklyPerformanceLabel.Text = "📊 Weekly Performance:";
            }

            TxtWeeklyTotalHours.Text = $"{totalHours:F1} / 45.0 hrs";
            TxtWeeklyProjectHours.Text = $"{projectHours:F1} hrs";
            TxtWeeklyGeneralHours.Text = $"{generalHours:F1} hrs";
            TxtWeeklyUtilizationPct.Text = $"{utilizationPct:F0}%";

            // Utilization of 80 percent or more picks the met-target brushes and badge text;
            // anything lower, including a missing value read as zero, picks the warning set.
            if (utilizationPct >= 80.0)
            {
                TxtWeeklyUtilizationPct.Foreground = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#34D399");
                TxtUtilizationBadge.Text = " (✓ Target Met ≥80%)";
                TxtUtilizationBadge.Foreground = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#34D399");
            }
            else
            {
                TxtWeeklyUtilizationPct.Foreground = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#F59E0B");
                TxtUtilizationBadge.Text = " (⚠️ Below 80%)";
                TxtUtilizationBadge.Foreground = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#F59E0B");
            }

            // Any positive shortfall shows the warning panel with the hours still needed; zero or
            // less shows the target as met.
            if (shortfall > 0)
            {
                PnlWeeklyShortfall.Background = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#451A03");
                TxtShortfallIcon.Text = "⚠️ ";
                TxtWeeklyStatus.Text = $"Shortfall: {shortfall:F1} hrs to 45.0h";
                TxtWeeklyStatus.Foreground = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#FCD34D");
            }
            else
            {
                PnlWeeklyShortfall.Background = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#064E3B");
                TxtShortfallIcon.Text = "✓ ";
                TxtWeeklyStatus.Text = "45.0h Weekly Target Met";
                TxtWeeklyStatus.Foreground = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#34D399");
            }
        }

        /// <summary>
        /// Rebuilds seven day cards, Monday to Sunday, for the week containing today shifted by the
        /// calendar offset; each card's badge comes from locked dates, missing-day summaries,
        /// weekend or future state, in that order of precedence.
        /// </summary>
        private void PopulateMiniCalendarBar()
        {
            PnlMiniCalendarCards.Children.Clear();

            var today = DateTime.Today.AddDays(_calendarOffset);
            // Maps the weekday so Monday is 0 and Sunday is 6: Wednesday has value 3 and gives
            // (3+6)%7 = 2, two days back to Monday; Sunday has value 0 and gives 6, six days back.
            int diff = ((int)today.DayOfWeek + 6) % 7;
            DateTime weekStart = today.AddDays(-diff).Date;

            for (int i = 0; i < 7; i++)
            {
                var currentDate = weekStart.AddDays(i);
                string dateStr = currentDate.ToString("yyyy-MM-dd");
                string dayNameShort = currentDate.ToString("ddd").ToUpper();
                string dayNumber = currentDate.ToString("dd");
                string monthShort = currentDate.ToString("MMM").ToUpper();

                bool isWeekend = currentDate.DayOfWeek == DayOfWeek.Saturday || currentDate.DayOfWeek == DayOfWeek.Sunday;
                bool isToday = currentDate.Date == DateTime.Today;
                // Plain string comparison works because the card date and the selected date share
                // the yyyy-MM-dd format.
                bool isSelected = dateStr == _targetDate;

                MissingDayInfo? daySummary = _missingDays.FirstOrDefault(d => d.Date == dateStr);

                string hoursLabel;
                string badgeHex;

                // A date in the latest status's locked list outranks every other state, including
                // a missing-day summary for the same date.
                if (_latestStatus?.LockedDates?.Contains(dateStr) == true)
                {
                    hoursLabel = "🔒 Locked";
                    badgeHex = "#1E293B";
                }
                else if (daySummary != null)
                {
                    // Within a missing-day summary, leave wins, then meeting the required hours,
                    // then any partial hours, and only zero hours gets the warning badge.
                    if (daySummary.HasLeave)
                    {
                        hoursLabel = "🏖️ Leave";
                        badgeHex = "#059669";
                    }
                    else if (daySummary.LoggedHours >= daySummary.RequiredHours)
                    {
                        hoursLabel = $"{daySummary.LoggedHours:F1}h ✓";
                        badgeHex = "#10B981";
                    }
                    else if (daySummary.LoggedHours > 0)
                    {
                        // The partial label always shows the denominator as 8 hours, whatever
                        // RequiredHours holds.
                        hoursLabel = $"{daySummary.LoggedHours:F1} / 8h";
                        badgeHex = "#D97706";
                    }
                    else
                    {
                        hoursLabel = $"0.0h ⚠️";
                        badgeHex = "#DC2626";
                    }
                }
                else if (isWeekend)
                {
                    hoursLabel = "Off";
                    badgeHex = "#475569";
                }
                else if (currentDate > DateTime.Today)
                {
                    hoursLabel = "Upcoming";
                    badgeHex = "#334155";
                }
                else
                {
                    // A past weekday that the server did not list as missing is shown as complete
                    // with 8.0 hours.
                    hoursLabel = "8.0h ✓";
                    badgeHex = "#059669";
                }

                // The date string is stored in Tag alongside the closure below that captures it.
                var card = new Border
                {
                    Width = 98,
                    Height = 76,
                    CornerRadius = new CornerRadius(10),
                    Margin = new Thickness(4, 0, 4, 0),
                    Cursor = System.Windows.Input.Cursors.Hand,
                    Tag = dateStr
                };

                var cardGrid = new Grid
                {
                    Margin = new Thickness(6, 4, 6, 4)
                };
                cardGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                cardGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                cardGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

                var dateHeaderStack = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Center
                };
                var dateHeader = new TextBlock
                {
                    Text = $"{dayNameShort} • {monthShort}",
                    FontSize = 10,
                    FontWeight = System.Windows.FontWeights.Bold
                };
                dateHeaderStack.Children.Add(dateHeader);
                Grid.SetRow(dateHeaderStack, 0);

                var dayNum = new TextBlock
                {
                    Text = dayNumber,
                    FontSize = 20,
                    FontWeight = System.Windows.FontWeights.Black,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 0, 0, 2)
                };
                Grid.SetRow(dayNum, 1);

                var badge = new Border
                {
                    CornerRadius = new CornerRadius(4),
                    Padding = new Thickness(6, 1, 6, 1),
                    HorizontalAlignment = HorizontalAlignment.Center
                };
                // The today marker is appended only while today is not the selected card.
                var hoursTxt = new TextBlock
                {
                    Text = isToday && !isSelected ? hoursLabel + " (Today)" : hoursLabel,
                    FontSize = 9,
                    FontWeight = System.Windows.FontWeights.Bold
                };
                badge.Child = hoursTxt;
                Grid.SetRow(badge, 2);

                cardGrid.Children.Add(dateHeaderStack);
                cardGrid.Children.Add(dayNum);
                cardGrid.Children.Add(badge);
                card.Child = cardGrid;

                // The selected card uses its own fixed colours and ignores the badge colour chosen
                // above.
                if (isSelected)
                {
                    card.Background = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#F59E0B");
                    card.BorderBrush = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#FBBF24");
                    card.BorderThickness = new Thickness(2);
                    dateHeader.Foreground = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#0F172A");
                    dayNum.Foreground = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#0F172A");
                    badge.Background = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#0F172A");
                    hoursTxt.Foreground = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#F59E0B");
                }
                else
                {
                    card.Background = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#1E293B");
                    card.BorderBrush = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#334155");
                    card.BorderThickness = new Thickness(1);
                    dateHeader.Foreground = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#94A3B8");
                    dayNum.Foreground = System.Windows.Media.Brushes.White;
                    badge.Background = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(badgeHex);
                    hoursTxt.Foreground = System.Windows.Media.Brushes.White;
                }

                // Each loop pass declares its own dateStr, so every card's handler selects its own
                // date; clicking it runs the full selection, including a server status request and
                // a task reload.
                card.MouseLeftButtonUp += async (s, e) =>
                {
                    await SelectDayAsync(dateStr);
                };

                // Hover colours apply only to cards that are not selected, judged against the
                // selected date at the moment of the mouse event.
                card.MouseEnter += (s, e) =>
                {
                    if (dateStr != _targetDate)
                    {
                        card.Background = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#334155");
                    }
                };
                card.MouseLeave += (s, e) =>
                {
                    if (dateStr != _targetDate)
                    {
                        card.Background = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#1E293B");
                    }
                };

                PnlMiniCalendarCards.Children.Add(card);
            }
        }

        /// <summary>
        /// Makes a date the selected day: updates headers and button labels, moves the calendar to
        /// that date's week, refreshes weekly stats for it from the server, then reloads its tasks.
        /// </summary>
        private async Task SelectDayAsync(string dateStr)
        {
            _targetDate = dateStr;

            string formattedTarget = FormatDateWithOrdinal(dateStr);
            TxtActiveDateHeader.Text = formattedTarget;
            TxtModalTargetDate.Text = "Select Project, Stage, and Task for " + formattedTarget;
            BtnMarkLeave.Content = "🏖️ Mark " + formattedTarget + " as Leave";

            // The offset is the whole-day gap between this week's Monday and the target's Monday,
            // so a date in the previous week gives -7 and the bar shows that week.
            if (DateTime.TryParse(dateStr, out var targetDt))
            {
                int diff = ((int)DateTime.Today.DayOfWeek + 6) % 7;
                DateTime curWeekStart = DateTime.Today.AddDays(-diff).Date;

                int tDiff = ((int)targetDt.DayOfWeek + 6) % 7;
                DateTime targetWeekStart = targetDt.AddDays(-tDiff).Date;

                _calendarOffset = (int)(targetWeekStart - curWeekStart).TotalDays;
            }
            // The bar is rebuilt before the tasks load so the new selection is highlighted
            // straight away.
            PopulateMiniCalendarBar();

            BtnSubmitTimesheet.Visibility = Visibility.Visible;

            // The week-lock button is labelled with the Monday to Sunday range that contains the
            // selected date.
            if (DateTime.TryParse(dateStr, out var targetDate))
            {
                int diff = ((int)targetDate.DayOfWeek + 6) % 7;
                DateTime monday = targetDate.AddDays(-diff).Date;
                DateTime sunday = monday.AddDays(6).Date;

                BtnLockWeek.Visibility = Visibility.Visible;
                BtnLockWeek.Content = $"🔒 Submit & Lock Week ({monday:dd MMM} - {sunday:dd MMM})";
            }

            if (_currentEmployee != null)
            {
                // A failed status request keeps the previous status and weekly card rather than
                // clearing them.
                var status = await _api.CheckTimesheetStatusAsync(_currentEmployee.Id, dateStr, null);
                if (status != null)
                {
                    _latestStatus = status;
                    UpdateWeeklyStatsUI(status);
                }
            }

            // Tasks load last, after the weekly status for this date is stored, because the lock
            // check inside the load reads that status's locked dates.
            await LoadTasksForDateAsync(_targetDate);
        }

        /// <summary>
        /// Builds a label such as "Mon, 1st Jan 2024" style: days ending in 1, 2 or 3 take st, nd
        /// or rd except 11, 12 and 13, so 21 gives 21st, 22 gives 22nd and 13 gives 13th;
        /// unparseable input is returned unchanged.
        /// </summary>
        private static string FormatDateWithOrdinal(string dateStr)
        {
            if (!DateTime.TryParse(dateStr, out var dt))
            {
                return dateStr;
            }

            int day = dt.Day;
            string suffix = (day % 10 == 1 && day != 11) ? "st" :
                            (day % 10 == 2 && day != 12) ? "nd" :
                            (day % 10 == 3 && day != 13) ? "rd" : "th";

            return $"{dt.ToString("ddd")}, {day}{suffix} {dt.ToString("MMM yyyy")}";
        }

        /// <summary>
        /// Moves the calendar bar back a week without changing the selected date or the loaded
        /// tasks.
        /// </summary>
        private void BtnPrevWeek_Click(object sender, RoutedEventArgs e)
        {
            _calendarOffset -= 7;
            PopulateMiniCalendarBar();
        }

        /// <summary>
        /// Moves the calendar bar forward a week without changing the selected date or the loaded
        /// tasks.
        /// </summary>
        private void BtnNextWeek_Click(object sender, RoutedEventArgs e)
        {
            _calendarOffset += 7;
            PopulateMiniCalendarBar();
        }

        /// <summary>
        /// Loads one day's task list and its context: attendance, the division catalogs and default
        /// division, candidate tasks and the day's lock state; then it pre-fills hours and updates
        /// the totals and status text.
        /// </summary>
        private async Task LoadTasksForDateAsync(string date)
        {
            if (_currentEmployee == null) return;

            TxtStatusMessage.Text = $"Loading tasks for {date}...";

            var response = await _api.GetUnfilledTasksAsync(_currentEmployee.Id, date);

            // Both lists are emptied before the response is checked, so a failed request leaves an
            // empty task list and the empty-state panel.
            _tasks.Clear();
            _availableTasks.Clear();

            if (response != null)
            {
                // Missing attendance shows placeholder times and a not-punched status; present
                // attendance picks its brushes by whether a check-in time exists.
                if (response.Attendance != null)
                {
                    TxtDateClockIn.Text = response.Attendance.DisplayCheckIn;
                    TxtDateClockOut.Text = response.Attendance.DisplayCheckOut;
                    TxtDateAttendanceStatus.Text = response.Attendance.Status;
                    if (!string.IsNullOrWhiteSpace(response.Attendance.CheckIn))
                    {
                        TxtDateAttendanceStatus.Foreground = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#34D399");
                        PnlDateAttendanceBadge.Background = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#064E3B");
                        PnlDateAttendanceBadge.BorderBrush = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#059669");
                    }
                    else
                    {
                        TxtDateAttendanceStatus.Foreground = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#F59E0B");
                        PnlDateAttendanceBadge.Background = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#1E293B");
                        PnlDateAttendanceBadge.BorderBrush = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#334155");
                    }
                }
                else
                {
                    TxtDateClockIn.Text = "--:--";
                    TxtDateClockOut.Text = "--:--";
                    TxtDateAttendanceStatus.Text = "Not Punched";
                    TxtDateAttendanceStatus.Foreground = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#94A3B8");
                    PnlDateAttendanceBadge.Background = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#1E293B");
                    PnlDateAttendanceBadge.BorderBrush = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#334155");
                }

                // Parse & Store nested division catalogs from local API
                if (response.DeliverablesCatalog != null)
                {
                    _deliverablesCatalog = response.DeliverablesCatalog;
                }

                if (response.PharmaCatalog != null)
                {
                    _pharmaCatalog = response.PharmaCatalog;
                }

                if (response.SolarCatalog != null)
                {
                    _solarCatalog = response.SolarCatalog;
                }

                // Set Pharma / Solar Toggle Default from response
                if (!string.IsNullOrWhiteSpace(response.DefaultDivision))
                {
                    _selectedDivision = response.DefaultDivision.ToUpperInvariant();
                    if (_selectedDivision == "SOLAR" && RbDivisionSolar != null)
                    {
                        RbDivisionSolar.IsChecked = true;
                    }
                    else if (RbDivisionPharma != null)
                    {
                        RbDivisionPharma.IsChecked = true;
                    }
                }

                if (response.AvailableTasks != null)
                {
                    _availableTasks = response.AvailableTasks;
                }

                // Lock state check
                bool isLocked = response?.IsLocked == true || (_latestStatus?.LockedDates?.Contains(_targetDate) == true);
                _isDateLocked = isLocked;

                PnlDayLockedBanner.Visibility = isLocked ? Visibility.Visible : Visibility.Collapsed;
                BtnSubmitTimesheet.IsEnabled = !isLocked;
                BtnAddTask.IsEnabled = !isLocked;
                BtnMarkLeave.IsEnabled = !isLocked;

                if (isLocked)
                {
                    BtnSubmitTimesheet.Content = "🔒 Day Locked (Submitted)";
                    BtnSubmitTimesheet.Background = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#475569");
                }
                else
                {
                    BtnSubmitTimesheet.Content = "✓ Save & Submit Day";
                    BtnSubmitTimesheet.Background = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#059669");
                }

                if (response.Tasks != null && response.Tasks.Any())
                {
                    foreach (var task in response.Tasks)
                    {
                        // A locked day forces every task locked; on an open day each task keeps
                        // its own flag.
                        task.IsLocked = isLocked || task.IsLocked;

                        // Pre-populate input hours with actual hours already logged in SyraRex
                        if (task.LoggedHours > 0)
                        {
                            task.InputHours = task.LoggedHours;
                        }
                        else if (task.AllocatedHours > 0)
                        {
                            task.InputHours = task.AllocatedHours;
                        }

                        // A stored reason is carried into the selection only for tasks that
                        // require a reason; for all others the selection is cleared.
                        task.SelectedReason = !string.IsNullOrWhiteSpace(task.Reason) && task.RequiresReason ? task.Reason : null;
                        _tasks.Add(task);
                    }
                }
            }

            UpdateEmptyStateVisibility();
            RecalculateTotalHours();

            if (_tasks.Any())
            {
                // The locked message replaces the hours prompt when the day is locked, even though
                // the tasks are still listed.
                TxtStatusMessage.Text = _isDateLocked
                    ? $"🔒 {_targetDate} is locked. Modifications are disabled."
                    : $"{_tasks.Count} task(s) active for {_targetDate}. Please enter hours (min 8.0h).";
            }
            else
            {
                TxtStatusMessage.Text = $"No tasks allocated for {_targetDate}. Click '+ Add Task' to add an internal or project task.";
            }
        }

        /// <summary>
        /// Exactly one of the empty-state panel and the task scroller is visible, depending on
        /// whether the task list has any items.
        /// </summary>
        private void UpdateEmptyStateVisibility()
        {
            if (_tasks.Count == 0)
            {
                PnlNoTasks.Visibility = Visibility.Visible;
                TasksScrollViewer.Visibility = Visibility.Collapsed;
            }
            else
            {
                PnlNoTasks.Visibility = Visibility.Collapsed;
                TasksScrollViewer.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Sums the entered hours across all tasks; for example 3.5 and 4.5 make 8.0 and reach the
        /// daily mark, while 7.9 stays below it.
        /// </summary>
        private void RecalculateTotalHours()
        {
            double total = _tasks.Sum(t => t.InputHours);
            TxtTotalHoursEntered.Text = $"{total:F1} / 8.0 hrs";

            if (total >= 8.0)
            {
                TxtTotalHoursEntered.Foreground = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#059669");
            }
            else
            {
                TxtTotalHoursEntered.Foreground = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#D97706");
            }
        }

        /// <summary>
        /// On a locked day the total is not recalculated while text changes.
        /// </summary>
        private void HoursTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_isDateLocked) return;
            RecalculateTotalHours();
        }

        /// <summary>
        /// Records a new status on the task and sends it to the server only for real task ids: ids
        /// of 0 or below are skipped entirely, and ids of 9999900 and above, the range the built-in
        /// internal tasks use, change only locally.
        /// </summary>
        private async void StatusComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isDateLocked) return;
            if (sender is ComboBox combo && combo.DataContext is TimesheetTaskItem taskItem)
            {
                if (taskItem.TaskId > 0)
                {
                    // When the combo has no string selection, the task's current status is reused,
                    // so an empty selection does not overwrite it.
                    string? selectedStatus = combo.SelectedItem as string ?? taskItem.Status;
                    if (!string.IsNullOrEmpty(selectedStatus))
                    {
                        taskItem.Status = selectedStatus;
                        if (taskItem.TaskId < 9999900 && _currentEmployee != null)
                        {
                            await _api.UpdateTaskStatusAsync(taskItem.TaskId, selectedStatus, null);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The task is taken from the button's Tag; tasks flagged as locked and any task on a
        /// locked day cannot be removed.
        /// </summary>
        private void BtnRemoveTask_Click(object sender, RoutedEventArgs e)
        {
            if (_isDateLocked) return;
            if (sender is Button btn && btn.Tag is TimesheetTaskItem taskItem)
            {
                if (taskItem.IsLocked) return;
                _tasks.Remove(taskItem);
                UpdateEmptyStateVisibility();
                RecalculateTotalHours();
            }
        }

        /// <summary>
        /// Returns a new list on each call, so callers may add it to other lists freely; every
        /// entry uses the INTERNAL project code, project id 0 and the Internal stage.
        /// </summary>
        private List<TimesheetTaskItem> GetStandardInternalTasks()
        {
            return new List<TimesheetTaskItem>
            {
                new TimesheetTaskItem { TaskId = 9999991, ProjectId = 0, ProjectCode = "INTERNAL", ProjectName = "Internal Tasks", TaskTitle = "Internal meeting / discussion", Stage = "Internal", Category = "Internal" },
                new TimesheetTaskItem { TaskId = 9999993, ProjectId = 0, ProjectCode = "INTERNAL", ProjectName = "Internal Tasks", TaskTitle = "Leave / Time Off", Stage = "Internal", Category = "Internal" },
                new TimesheetTaskItem { TaskId = 9999902, ProjectId = 0, ProjectCode = "INTERNAL", ProjectName = "Internal Tasks", TaskTitle = "EDP", Stage = "Internal", Category = "Internal" },
                new TimesheetTaskItem { TaskId = 9999903, ProjectId = 0, ProjectCode = "INTERNAL", ProjectName = "Internal Tasks", TaskTitle = "IT", Stage = "Internal", Category = "Internal" },
                new TimesheetTaskItem { TaskId = 9999904, ProjectId = 0, ProjectCode = "INTERNAL", ProjectName = "Internal Tasks", TaskTitle = "Accounts", Stage = "Internal", Category = "Internal" },
                new TimesheetTaskItem { TaskId = 9999905, ProjectId = 0, ProjectCode = "INTERNAL", ProjectName = "Internal Tasks", TaskTitle = "Admin", Stage = "Internal", Category = "Internal" },
                new TimesheetTaskItem { TaskId = 9999907, ProjectId = 0, ProjectCode = "INTERNAL", ProjectName = "Internal Tasks", TaskTitle = "General", Stage = "Internal", Category = "Internal" },
                new TimesheetTaskItem { TaskId = 9999908, ProjectId = 0, ProjectCode = "INTERNAL", ProjectName = "Internal Tasks", TaskTitle = "BIM Development", Stage = "Internal", Category = "Internal" },
                new TimesheetTaskItem { TaskId = 9999909, ProjectId = 0, ProjectCode = "INTERNAL", ProjectName = "Internal Tasks", TaskTitle = "QMS", Stage = "Internal", Category = "Internal" },
                new TimesheetTaskItem { TaskId = 9999910, ProjectId = 0, ProjectCode = "INTERNAL", ProjectName = "Internal Tasks", TaskTitle = "HR", Stage = "Internal", Category = "Internal" }
            };
        }

        /// <summary>
        /// Rebuilds every dropdown before showing the modal, so earlier selections are always
        /// reset.
        /// </summary>
        private void BtnAddTask_Click(object sender, RoutedEventArgs e)
        {
            PopulateProjectDropdown();
            AddTaskModal.Visibility = Visibility.Visible;
        }

        private void BtnCloseAddTaskModal_Click(object sender, RoutedEventArgs e)
        {
            AddTaskModal.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Builds the project options in a fixed order: the placeholder, Internal Tasks, the
        /// distinct non-internal project codes sorted alphabetically, then the unlisted-project
        /// option last; stage and task lists start disabled.
        /// </summary>
        private void PopulateProjectDropdown()
        {
            var projectOptions = new List<string> { "-- Select Project --", "Internal Tasks" };

            // The standard internal tasks are added only when no INTERNAL task exists, so opening
            // the modal repeatedly does not add duplicates to the candidate list.
            if (!_availableTasks.Any(t => t.ProjectCode == "INTERNAL"))
            {
                _availableTasks.AddRange(GetStandardInternalTasks());
            }

            var projectTaskCodes = _availableTasks
                .Where(t => t.ProjectCode != "INTERNAL" && !string.IsNullOrWhiteSpace(t.ProjectCode))
                .Select(t => t.ProjectCode)
                .Distinct()
                .OrderBy(p => p)
                .ToList();

            projectOptions.AddRange(projectTaskCodes);
            projectOptions.Add("⭐ Other Project (Unlisted)");

            CmbProjectFilter.ItemsSource = projectOptions;
            CmbProjectFilter.SelectedIndex = 0;

            CmbStageFilter.ItemsSource = new List<string> { "-- Select Stage --" };
            CmbStageFilter.SelectedIndex = 0;
            CmbStageFilter.IsEnabled = false;

            CmbTaskFilter.ItemsSource = null;
            CmbTaskFilter.IsEnabled = false;

            // Initialize unlisted accordions
            UpdateOtherDepartments();
            TxtOtherProjectNo.Text = "";
            TxtOtherBlockName.Text = "";
            TxtOtherCustomDeliverable.Text = "";
            TxtOtherHours.Text = "8.0";

            PnlStandardCascadingFields.Visibility = Visibility.Visible;
            PnlUnlistedProjectFields.Visibility = Visibility.Collapsed;
        }

        // Default Pharma Catalog fallback
        private Dictionary<string, Dictionary<string, List<string>>> GetDefaultPharmaCatalog()
        {
            return new Dictionary<string, Dictionary<string, List<string>>>
            {
                ["Architectural"] = new Dictionary<string, List<string>>
                {
                    ["Concept Design"] = new List<string> { "Concept Architectural Layout & Master Plan", "Other / Custom Deliverable" },
                    ["Basic Engineering"] = new List<string> { "Basic Architectural Layout & Material Flow", "Other / Custom Deliverable" },
                    ["Detailed Engineering"] = new List<string> { "Detailed Architectural Floor Plans & Sections", "Finishing Schedule & Door/Window Details", "Other / Custom Deliverable" },
                    ["GFC & GA Approval"] = new List<string> { "GFC Architectural Drawings", "Other / Custom Deliverable" }
                },
                ["Civil & Structural"] = new Dictionary<string, List<string>>
                {
                    ["Basic Engineering"] = new List<string> { "Structural Design Basis & Loading Calculations", "Other / Custom Deliverable" },
                    ["Detailed Engineering"] = new List<string> { "Detailed Structural GA & Reinforcement Drawings", "Steel Fabrication & Erection Drawings", "Other / Custom Deliverable" },
                    ["GFC & GA Approval"] = new List<string> { "GFC Structural Layout Drawings", "Other / Custom Deliverable" }
                },
                ["HVAC"] = new Dictionary<string, List<string>>
                {
                    ["Basic Engineering"] = new List<string> { "HVAC Heat Load Calculations & Sizing", "Air Flow Diagram & Room Classification", "Other / Custom Deliverable" },
                    ["Detailed Engineering"] = new List<string> { "HVAC Ducting & Piping Layout", "Chilled Water / DX System Engineering", "Equipment Datasheets & Specifications", "Other / Custom Deliverable" },
                    ["GFC & GA Approval"] = new List<string> { "GFC HVAC Duct Layout", "Other / Custom Deliverable" }
                },
                ["Electrical & ELVS"] = new Dictionary<string, List<string>>
                {
                    ["Basic Engineering"] = new List<string> { "Overall Electrical Single Line Diagram (SLD)", "Power Load Calculation & Transformer Sizing", "Other / Custom Deliverable" },
                    ["Detailed Engineering"] = new List<string> { "Cable Tray & Conduit Routing Layout", "Earthing & Lightning Protection Layout", "Internal Lighting & Power Distribution", "Other / Custom Deliverable" },
                    ["GFC & GA Approval"] = new List<string> { "GFC Electrical Power & Lighting Drawings", "Other / Custom Deliverable" }
                },
                ["Process & Piping"] = new Dictionary<string, List<string>>
                {
                    ["Basic Engineering"] = new List<string> { "Process Flow Diagrams (PFD) & Mass Balance", "P&ID (Piping & Instrumentation Diagram)", "Other / Custom Deliverable" },
                    ["Detailed Engineering"] = new List<string> { "Equipment Layout & Nozzle Orientation", "Piping GA & Isometric Drawings", "Clean Utilities Distribution (PW/WFI/PS)", "Other / Custom Deliverable" },
                    ["GFC & GA Approval"] = new List<string> { "GFC Piping Layout & Isometrics", "Other / Custom Deliverable" }
                },
                ["EMS & BMS"] = new Dictionary<string, List<string>>
                {
                    ["Detailed Engineering"] = new List<string> { "BMS / EMS Architecture & I/O Summary", "Control Panel GA & Wiring Diagrams", "Other / Custom Deliverable" }
                },
                ["Modular Panel & Cleanroom"] = new Dictionary<string, List<string>>
                {
                    ["Detailed Engineering"] = new List<string> { "Cleanroom Modular Wall & Ceiling Panel Layout", "Cleanroom Return Air Riser Details", "Other / Custom Deliverable" }
                },
                ["Fire Protection & Safety"] = new Dictionary<string, List<string>>
                {
                    ["Detailed Engineering"] = new List<string> { "Fire Alarm System Layout & Detection Scheme", "Fire Hydrant & Sprinkler Piping Layout", "Other / Custom Deliverable" }
                }
            };
        }

        // Default Solar Catalog fallback
        private Dictionary<string, Dictionary<string, List<string>>> GetDefaultSolarCatalog()
        {
            return new Dictionary<string, Dictionary<string, List<string>>>
            {
                ["Solar - PV Design & Engineering"] = new Dictionary<string, List<string>>
                {
                    ["Feasibility & Yield Simulation"] = new List<string>
                    {
                        "PVSyst Generation & Energy Yield Assessment Report",
                        "Solar Resource & Meteo Data Analysis (Meteonorm / NSRDB)",
                        "Solar Shadow Analysis & 3D Near-Shading Study",
                        "Site Survey, Topography & Solar Insolation Assessment",
                        "Specific Yield (kWh/kWp) & PR Simulation Study",
                        "Loss Tree & Degradation Analysis Report",
                        "Other / Custom Deliverable"
                    },
                    ["Concept & Basic Engineering"] = new List<string>
                    {
                        "Plant Capacity Sizing & Module-Inverter Sizing Ratio (DC/AC)",
                        "Solar PV Array Layout & Pitch Optimization Drawing",
                        "Preliminary Single Line Diagram (SLD) - DC Side",
                        "Concept Design Basis Report (DBR) - Solar PV",
                        "Module Technology Selection Matrix (Mono PERC, TOPCon, HJT)",
                        "Other / Custom Deliverable"
                    },
                    ["Detailed Engineering & Design"] = new List<string>
                    {
                        "Detailed DC Cable Sizing, Voltage Drop & Loss Calculation",
                        "String Layout, Inverter Allocation & Interconnection Map",
                        "DC Distribution Box (DCDB) / Array Junction Box (AJB) GA Drawing",
                        "Module Mounting Structure (MMS) Array GA & Pitch Details",
                        "Module Cleaning System (MCS) / Water Piping Layout Drawing",
                        "Walkway, Pathway & Maintenance Access Layout",
                        "String Monitoring & Combiner Box Scheme",
                        "Other / Custom Deliverable"
                    },
                    ["Procurement Support"] = new List<string>
                    {
                        "Solar PV Module Technical Specification & Datasheet",
                        "String / Central Inverter Technical Specification",
                        "Technical Bid Evaluation (TBE) - Modules & Inverters",
                        "Vendor Document Review (VDR) - PV Equipment",
                        "Bill of Quantities (BOQ) - DC System & Cables",
                        "Other / Custom Deliverable"
                    },
                    ["Site Support & Commissioning"] = new List<string>
                    {
                        "PV Array Pre-Commissioning Inspection & Punchlisting",
                        "String Open Circuit Voltage (Voc) & Polarity Verification Log",
                        "I-V Curve Tracing & Infrared Thermography Review",
                        "As-Built PV Array Layout & String Mapping Drawing",
                        "Performance Ratio (PR) Test Protocol & Acceptance Report",
                        "Other / Custom Deliverable"
                    }
                },
                ["Solar - Electrical & Grid Interconnection"] = new Dictionary<string, List<string>>
                {
                    ["Concept & Basic Engineering"] = new List<string>
                    {
                        "Overall Electrical Single Line Diagram (SLD)",
                        "Grid Evacuation Feasibility & Voltage Level Study",
                        "Power Evacuation & Interconnection Scheme (DISCOM / STU)",
                        "Electrical Design Basis Report (DBR) - Solar Plant",
                        "Other / Custom Deliverable"
                    },
                    ["Detailed Engineering & Design"] = new List<string>
                    {
                        "HT / LT Transformer Sizing & Specification",
                        "Inverter Duty Transformer (IDT) Sizing & Oil Sump Drawing",
                        "HT Switchgear, VCB & Ring Main Unit (RMU) Engineering",
                        "AC Power Cable Sizing, Trench & Route Layout Drawing",
                        "Plant Earthing Grid Design & Step / Touch Potential Study",
                        "Lightning Protection System (LPS) Calculation & ESE Layout",
                        "Auxiliary Power Supply & Station Transformer Design",
                        "HT / LT Metering Cubicle & Tariff Metering Scheme",
                        "Fault Level & Short Circuit Study Calculation",
                        "Other / Custom Deliverable"
                    },
                    ["Statutory & Utility Approvals"] = new List<string>
                    {
                        "Chief Electrical Inspectorate (CEIG) Clearance Drawings",
                        "State Transmission Utility (STU) Grid Connectivity Package",
                        "Net Metering / Gross Metering Approval Application",
                        "Relay Coordination & Protection Settings Study",
                        "Other / Custom Deliverable"
                    },
                    ["Procurement & Vendor Review"] = new List<string>
                    {
                        "Power Transformer & Switchgear Technical Specifications",
                        "Technical Bid Evaluation (TBE) - Electrical Balance of System",
                        "Vendor Drawing Review (VDR) - Inverters, Transformers & Panels",
                        "Bill of Quantities (BOQ) - HT/LT Electrical & Cables",
                        "Other / Custom Deliverable"
                    },
                    ["Testing & Commissioning"] = new List<string>
                    {
                        "Transformer Oil Breakdown Voltage (BDV) & Tan Delta Review",
                        "Relay Testing, CT/PT Ratio & Polarity Test Sign-off",
                        "Grid Synchronisation & Anti-Islanding Protection Test",
                        "As-Built Electrical SLD & Cable Schedule",
                        "Other / Custom Deliverable"
                    }
                },
                ["Solar - Civil, Structural & MMS"] = new Dictionary<string, List<string>>
                {
                    ["Geotechnical & Topography"] = new List<string>
                    {
                        "Geotechnical Soil Investigation & Borehole Analysis Report",
                        "Contour Survey, Topographical Mapping & Grading Study",
                        "Pull-Out Test & Pile Load Capacity Test Assessment",
                        "Hydrological & Flood Risk Assessment Report",
                        "Other / Custom Deliverable"
                    },
                    ["Structural Engineering & Design"] = new List<string>
                    {
                        "Module Mounting Structure (MMS) Design Calculations (STAAD.Pro)",
                        "Fixed Tilt / Seasonal Tilt / Single-Axis Tracker Structure GA",
                        "MMS Foundation / Piling / Concrete Ballast Design Drawing",
                        "Wind Tunnel Analysis & Aerodynamic Structural Review",
                        "Inverter Foundation, Transformer Yard & Control Room Civil GA",
                        "Internal Roads, Pathways & Boundary Fencing Design",
                        "Plant Storm Water Drainage Network Design & Culvert Layout",
                        "Other / Custom Deliverable"
                    },
                    ["Procurement Support"] = new List<string>
                    {
                        "MMS Hot-Dip Galvanized / Galvalume Steel BOQ & Specification",
                        "Fasteners, Clamps & Hardware Technical Specifications",
                        "Civil & Structural Technical Bid Evaluation (TBE)",
                        "Vendor Drawing Review - Structure Manufacturer",
                        "Other / Custom Deliverable"
                    },
                    ["Site Execution & Inspection"] = new List<string>
                    {
                        "MMS Alignment, Torque Verification & Pile Quality Inspection Report",
                        "Civil Foundation Inspection & Concrete Cube Test Review",
                        "Drainage & Road Gradient Pre-Monsoon Inspection Report",
                        "As-Built Civil & Structural Layout Drawings",
                        "Other / Custom Deliverable"
                    }
                },
                ["Solar - SCADA, Automation & WMS"] = new Dictionary<string, List<string>>
                {
                    ["Engineering & Design"] = new List<string>
                    {
                        "Solar SCADA Architecture Drawing & Network Topology",
                        "Weather Monitoring Station (WMS - Pyranometer, Cell Temp, Wind) Specs",
                        "Inverter Monitoring & Plant Power Controller (PPC) Integration Scheme",
                        "Fiber Optic Cable (OFC) Ring & Communication Cable Routing Layout",
                        "Remote Telemetry Unit (RTU) & SLDC Data Telemetry Protocol Document",
                        "ABT Meter & Energy Management System (EMS) Interface Drawing",
                        "CCTV & Security Surveillance System Layout",
                        "Other / Custom Deliverable"
                    },
                    ["Testing & Commissioning"] = new List<string>
                    {
                        "SCADA Factory Acceptance Test (FAT) & Site Commissioning Protocol",
                        "Real-Time Plant Performance Ratio (PR) Calculation Setup",
                        "SLDC / RLDC Telemetry Link Verification & Data Streaming Sign-off",
                        "As-Built Communication & SCADA Layout Drawing",
                        "Other / Custom Deliverable"
                    }
                },
                ["Solar - BESS & Energy Storage"] = new Dictionary<string, List<string>>
                {
                    ["Engineering & Design"] = new List<string>
                    {
                        "Battery Energy Storage System (BESS) Sizing & DoD Cycling Study",
                        "Battery Container, Rack Layout & HVAC / Liquid Cooling Specs",
                        "Power Conversion System (PCS) Bi-Directional Inverter Specs",
                        "Battery Management System (BMS) & EMS Interface Architecture",
                        "Clean Agent Fire Suppression & Thermal Runaway Mitigation Scheme",
                        "BESS Grid Interconnection & Microgrid Islanding Control Scheme",
                        "Other / Custom Deliverable"
                    },
                    ["Testing & Commissioning"] = new List<string>
                    {
                        "Battery Capacity & Round-Trip Efficiency (RTE) Verification Protocol",
                        "BESS Black Start & Islanding Mode Test",
                        "BESS Safety & Environmental Compliance Checklist",
                        "As-Built BESS Layout & Connection Drawing",
                        "Other / Custom Deliverable"
                    }
                },
                ["Solar - Project Management & Approvals"] = new Dictionary<string, List<string>>
                {
                    ["Planning & Permitting"] = new List<string>
                    {
                        "Master EPC Execution Schedule (L2/L3 Primavera/MS Project)",
                        "Land Acquisition, Due Diligence & Solar Park Demarcation",
                        "Forest / Environment / Pollution Control Board (CPCB/SPCB) NOC Clearance",
                        "Aviation & Defence Height Clearance (NOC) Application",
                        "PPA / Open Access Wheeling Agreement Technical Review",
                        "Daily / Monthly Progress Report (DPR/MPR)",
                        "Punch List Closeout & Handover Certificate to Client / O&M",
                        "Other / Custom Deliverable"
                    }
                }
            };
        }

        /// <summary>
        /// Picks the catalog for the current division; a server catalog is used only when it has at
        /// least one department, otherwise the fallback is built anew on each call; for pharma, the
        /// pharma catalog comes before the general deliverables catalog.
        /// </summary>
        private Dictionary<string, Dictionary<string, List<string>>> GetActiveCatalog()
        {
            if (_selectedDivision == "SOLAR")
            {
                return _solarCatalog != null && _solarCatalog.Count > 0 ? _solarCatalog : GetDefaultSolarCatalog();
            }
            else
            {
                if (_pharmaCatalog != null && _pharmaCatalog.Count > 0) return _pharmaCatalog;
                if (_deliverablesCatalog != null && _deliverablesCatalog.Count > 0) return _deliverablesCatalog;
                return GetDefaultPharmaCatalog();
            }
        }

        /// <summary>
        /// Derives the division from the solar button alone, so any state where it is not ticked
        /// counts as pharma, then refreshes the department list.
        /// </summary>
        private void RbDivision_Checked(object sender, RoutedEventArgs e)
        {
            _selectedDivision = RbDivisionSolar?.IsChecked == true ? "SOLAR" : "PHARMA";
            UpdateOtherDepartments();
        }

        private void UpdateOtherDepartments()
        {
            // Checked handlers can fire during InitializeComponent before later controls are
            // assigned, so a null combo is skipped.
            if (CmbOtherDepartment == null) return;

            // Departments are sorted alphabetically and the first is selected, which cascades into
            // the stage and deliverable lists through their selection handlers.
            var departments = GetActiveCatalog().Keys.OrderBy(k => k).ToList();
            if (departments.Count == 0)
            {
                departments = _selectedDivision == "SOLAR"
                    ? new List<string> { "Solar - PV Design & Engineering", "Solar - Electrical & Grid Interconnection", "Solar - Civil, Structural & MMS", "Solar - SCADA, Automation & WMS", "Solar - BESS & Energy Storage", "Solar - Project Management & Approvals" }
                    : new List<string> { "Architectural", "Civil & Structural", "Electrical & ELVS", "HVAC", "Process & Piping" };
            }
            CmbOtherDepartment.ItemsSource = departments;
            if (departments.Count > 0) CmbOtherDepartment.SelectedIndex = 0;
        }

        /// <summary>
        /// Fills the stage list for the selected department from the active catalog, sorted, with a
        /// fixed per-division list when the department has none.
        /// </summary>
        private void CmbOtherDepartment_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (CmbOtherStage == null) return;

            string? dept = CmbOtherDepartment.SelectedItem as string;
            var stages = new List<string>();

            var catalog = GetActiveCatalog();
            if (!string.IsNullOrWhiteSpace(dept) && catalog.TryGetValue(dept, out var stagesDict))
            {
                stages = stagesDict.Keys.OrderBy(k => k).ToList();
            }

            if (stages.Count == 0)
            {
                stages = _selectedDivision == "SOLAR"
                    ? new List<string> { "Feasibility & Yield Simulation", "Concept & Basic Engineering", "Detailed Engineering & Design", "Procurement Support", "Site Support & Commissioning" }
                    : new List<string> { "Concept Design", "Basic Engineering", "Detailed Engineering", "GFC & GA Approval", "Procurement Support", "General Engineering" };
            }

            CmbOtherStage.ItemsSource = stages;
            if (stages.Count > 0) CmbOtherStage.SelectedIndex = 0;
        }

        /// <summary>
        /// Fills the deliverables for the selected department and stage, falling back to a generic
        /// list when there is no match.
        /// </summary>
        private void CmbOtherStage_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (CmbOtherDeliverable == null) return;

            string? dept = CmbOtherDepartment.SelectedItem as string;
            string? stage = CmbOtherStage.SelectedItem as string;

            var deliverables = new List<string>();
            var catalog = GetActiveCatalog();

            if (!string.IsNullOrWhiteSpace(dept) && !string.IsNullOrWhiteSpace(stage) &&
                catalog.TryGetValue(dept, out var stagesDict) &&
                stagesDict.TryGetValue(stage, out var tasks))
            {
                // Copying the catalog list means the custom option appended below does not change
                // the catalog itself.
                deliverables = new List<string>(tasks);
            }

            if (deliverables.Count == 0)
            {
                deliverables = new List<string> { "General Layout & Drawing", "Design Calculations & Sizing", "Bill of Quantities (BOQ)", "Vendor Document Review", "General Deliverable Work", "Other / Custom Deliverable" };
            }

            // The custom option is always present, so the free-text field can be reached for any
            // stage.
            if (!deliverables.Contains("Other / Custom Deliverable"))
            {
                deliverables.Add("Other / Custom Deliverable");
            }

            CmbOtherDeliverable.ItemsSource = deliverables;
            if (deliverables.Count > 0) CmbOtherDeliverable.SelectedIndex = 0;
        }

        /// <summary>
        /// The free-text deliverable panel shows only while the custom option is selected.
        /// </summary>
        private void CmbOtherDeliverable_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            string? selected = CmbOtherDeliverable.SelectedItem as string;
            if (PnlOtherCustomDeliverable != null)
            {
                PnlOtherCustomDeliverable.Visibility = selected == "Other / Custom Deliverable" ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Drives the cascade from the project choice: the placeholder resets and disables the
        /// stage and task lists, the unlisted option switches to the free-form panel, Internal
        /// Tasks uses a single stage, and a project code lists its tasks' stages.
        /// </summary>
        private void CmbProjectFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            string? selectedProj = CmbProjectFilter.SelectedItem as string;
            if (string.IsNullOrEmpty(selectedProj) || selectedProj == "-- Select Project --")
            {
                PnlStandardCascadingFields.Visibility = Visibility.Visible;
                PnlUnlistedProjectFields.Visibility = Visibility.Collapsed;
                CmbStageFilter.ItemsSource = new List<string> { "-- Select Stage --" };
                CmbStageFilter.SelectedIndex = 0;
                CmbStageFilter.IsEnabled = false;
                CmbTaskFilter.ItemsSource = null;
                CmbTaskFilter.IsEnabled = false;
                return;
            }

            if (selectedProj == "⭐ Other Project (Unlisted)")
            {
                PnlStandardCascadingFields.Visibility = Visibility.Collapsed;
                PnlUnlistedProjectFields.Visibility = Visibility.Visible;
                TxtOtherProjectNo.Focus();
                return;
            }

            PnlStandardCascadingFields.Visibility = Visibility.Visible;
            PnlUnlistedProjectFields.Visibility = Visibility.Collapsed;

            if (selectedProj == "Internal Tasks")
            {
                CmbStageFilter.ItemsSource = new List<string> { "Internal" };
                CmbStageFilter.SelectedIndex = 0;
                CmbStageFilter.IsEnabled = true;
                PopulateTasksDropdown("Internal Tasks", "Internal");
                return;
            }

            string projCode = selectedProj.Trim();
            var stages = _availableTasks
                .Where(t => t.ProjectCode == projCode)
                .Select(t => !string.IsNullOrWhiteSpace(t.Stage) ? t.Stage : !string.IsNullOrWhiteSpace(t.Category) ? t.Category : "General")
                .Distinct()
                .OrderBy(s => s)
                .ToList();

            // A project with no derivable stage still gets "General", which the task filter treats
            // as matching every task of that project.
            if (!stages.Any()) stages.Add("General");

            CmbStageFilter.ItemsSource = stages;
            CmbStageFilter.SelectedIndex = 0;
            CmbStageFilter.IsEnabled = true;
            PopulateTasksDropdown(selectedProj, stages[0]);
        }

        private void CmbStageFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            string? selectedProj = CmbProjectFilter.SelectedItem as string;
            string? selectedStage = CmbStageFilter.SelectedItem as string;

            if (string.IsNullOrEmpty(selectedProj) || selectedProj == "-- Select Project --" ||
                string.IsNullOrEmpty(selectedStage) || selectedStage == "-- Select Stage --")
            {
                return;
            }

            PopulateTasksDropdown(selectedProj, selectedStage);
        }

        /// <summary>
        /// Builds the task choices for a project and stage; internal tasks are matched by the
        /// INTERNAL code or project id 0, and project choices begin with two generic entries.
        /// </summary>
        private void PopulateTasksDropdown(string selectedProj, string selectedStage)
        {
            var filteredTasks = new List<TimesheetTaskItem>();

            if (selectedProj == "Internal Tasks")
            {
                var internalTasks = _availableTasks
                    .Where(t => t.ProjectCode == "INTERNAL" || t.ProjectId == 0)
                    .OrderBy(t => t.DisplayTitle)
                    .ToList();

                // When the candidate list holds no internal tasks, a fresh standard list is shown
                // instead.
                if (!internalTasks.Any())
                {
                    internalTasks = GetStandardInternalTasks();
                }

                filteredTasks.AddRange(internalTasks);
            }
            else
            {
                string projCode = selectedProj.Trim();
                var first = _availableTasks.FirstOrDefault(t => t.ProjectCode == projCode);
                // The project id and name come from the first candidate task with that code; with
                // none, id 0 and the code itself are used.
                int pId = first?.ProjectId ?? 0;
                string pName = first?.ProjectName ?? projCode;

                // Two generic entries with task id 0 come first for every project and stage, so a
                // project always offers something to log against.
                filteredTasks.Add(new TimesheetTaskItem
                {
                    TaskId = 0,
                    ProjectId = pId,
                    ProjectCode = projCode,
                    ProjectName = pName,
                    TaskTitle = "Project Meeting",
                    Category = selectedStage,
                    Stage = selectedStage,
                    SelectedReason = "Standard Work"
                });

                filteredTasks.Add(new TimesheetTaskItem
                {
                    TaskId = 0,
                    ProjectId = pId,
                    ProjectCode = projCode,
                    ProjectName = pName,
                    TaskTitle = "Coordination",
                    Category = selectedStage,
                    Stage = selectedStage,
                    SelectedReason = "Standard Work"
                });

                // A candidate matches when its Stage or Category equals the chosen stage, when the
                // stage is "General", or when its Stage is blank.
                var stageTasks = _availableTasks
                    .Where(t => t.ProjectCode == projCode && (t.Stage == selectedStage || t.Category == selectedStage || selectedStage == "General" || string.IsNullOrWhiteSpace(t.Stage)))
                    .OrderBy(t => t.DisplayTitle)
                    .ToList();

                filteredTasks.AddRange(stageTasks);
            }

            // Items are shown through DisplayTitle, which the title ordering above also uses.
            CmbTaskFilter.DisplayMemberPath = "DisplayTitle";
            CmbTaskFilter.ItemsSource = filteredTasks;

            if (filteredTasks.Any())
            {
                CmbTaskFilter.SelectedIndex = 0;
                CmbTaskFilter.IsEnabled = true;
            }
            else
            {
                CmbTaskFilter.IsEnabled = false;
            }
        }

        /// <summary>
        /// Adds one task to the day from the modal: the unlisted-project path validates the
        /// free-form fields and builds a task from them, and the standard path copies the selected
        /// dropdown task.
        /// </summary>
        private async void BtnConfirmAddTask_Click(object sender, RoutedEventArgs e)
        {
            if (CmbProjectFilter.SelectedItem as string == "⭐ Other Project (Unlisted)")
            {
                // The project number is upper-cased so the duplicate check and the stored code use
                // one form.
                string projNo = TxtOtherProjectNo.Text?.Trim().ToUpper() ?? "";
                string blockName = TxtOtherBlockName.Text?.Trim() ?? "";
                string dept = (CmbOtherDepartment.SelectedItem as string ?? "").Trim();
                string stage = (CmbOtherStage.SelectedItem as string ?? "General Engineering").Trim();
                string deliverable = (CmbOtherDeliverable.SelectedItem as string ?? "General Deliverable Work").Trim();

                if (deliverable == "Other / Custom Deliverable")
                {
                    // With the custom option, the typed text is used, or a generic name when it is
                    // blank.
                    deliverable = TxtOtherCustomDeliverable.Text?.Trim() ?? "";
                    if (string.IsNullOrWhiteSpace(deliverable)) deliverable = "Custom Deliverable Work";
                }

                if (string.IsNullOrWhiteSpace(projNo))
                {
                    await ShowModernDialogAsync(
                        title: "Project Number Required",
                        message: "Please enter the Project No. or Code.",
                        type: ModernDialogType.Warning,
                        confirmText: "Got It");
                    TxtOtherProjectNo.Focus();
                    return;
                }

                if (string.IsNullOrWhiteSpace(blockName))
                {
                    await ShowModernDialogAsync(
                        title: "Block Name Required",
                        message: "Please enter the Block Name (e.g. B01 or Administration Block).",
                        type: ModernDialogType.Warning,
                        confirmText: "Got It");
                    TxtOtherBlockName.Focus();
                    return;
                }

                if (string.IsNullOrWhiteSpace(dept))
                {
                    await ShowModernDialogAsync(
                        title: "Department Required",
                        message: "Please select a Department for the unlisted project task.",
                        type: ModernDialogType.Warning,
                        confirmText: "Got It");
                    CmbOtherDepartment.Focus();
                    return;
                }

                // Blank hours are accepted as 0, while non-blank text that does not parse as a
                // number under the current culture stops with a warning.
                double h = 0;
                if (double.TryParse(TxtOtherHours.Text, out double inputH)) h = inputH;
                else if (!string.IsNullOrWhiteSpace(TxtOtherHours.Text))
                {
                    await ShowModernDialogAsync(
                        title: "Invalid Hours",
                        message: "Please enter the hours as a number.",
                        type: ModernDialogType.Warning,
                        confirmText: "Got It");
                    TxtOtherHours.Focus();
                    return;
                }

                bool isSolar = _selectedDivision == "SOLAR";
                // The title joins block and deliverable, for example block B01 and "Piping GA &
                // Isometric Drawings" gives "B01 • Piping GA & Isometric Drawings"; solar tasks
                // get a "[Solar] " prefix.
                string displayTitle = isSolar ? $"[Solar] {blockName} • {deliverable}" : $"{blockName} • {deliverable}";

                // The duplicate test ignores case on both the project code and the title, so
                // typing the same entry again in different case is caught.
                if (_tasks.FirstOrDefault(t => t.ProjectCode.Equals(projNo, StringComparison.OrdinalIgnoreCase) && t.TaskTitle.Equals(displayTitle, StringComparison.OrdinalIgnoreCase)) != null)
                {
                    await ShowModernDialogAsync(
                        title: "Task Already Exists",
                        message: "This other project task is already in today's timesheet list.",
                        type: ModernDialogType.Info,
                        confirmText: "Got It");
                    AddTaskModal.Visibility = Visibility.Collapsed;
                    return;
                }

                // The unlisted task has ids of 0, is flagged as another project, and carries the
                // block, stage and deliverable separately for the submission payload.
                var newOtherTask = new TimesheetTaskItem
                {
                    TaskId = 0,
                    ProjectId = 0,
                    Division = _selectedDivision,
                    TaskTitle = displayTitle,
                    ProjectName = projNo,
                    ProjectCode = projNo,
                    BlockName = blockName,
                    Stage = stage,
                    Deliverable = deliverable,
                    Category = isSolar ? "Solar Engineering" : stage,
                    IsOtherProject = true,
                    AllocatedHours = 0,
                    LoggedHours = 0,
                    InputHours = h,
                    SelectedReason = "Standard Work",
                    IsAllocated = false
                };

                _tasks.Add(newOtherTask);
                UpdateEmptyStateVisibility();
                RecalculateTotalHours();
                AddTaskModal.Visibility = Visibility.Collapsed;
                return;
            }

            if (CmbTaskFilter.SelectedItem is TimesheetTaskItem selectedTask)
            {
                // The duplicate test needs task id, project id and title to match together, which
                // keeps the generic entries with id 0 apart by title.
                if (_tasks.Any(t => t.TaskId == selectedTask.TaskId && t.ProjectId == selectedTask.ProjectId && t.TaskTitle == selectedTask.TaskTitle))
                {
                    await ShowModernDialogAsync(
                        title: "Task Already Exists",
                        message: "This task is already in your timesheet list.",
                        type: ModernDialogType.Info,
                        confirmText: "Got It");
                    AddTaskModal.Visibility = Visibility.Collapsed;
                    return;
                }

                // A new item is created rather than adding the dropdown item itself, so hours
                // start at zero and the candidate list stays unchanged.
                var newTask = new TimesheetTaskItem
                {
                    TaskId = selectedTask.TaskId,
                    ProjectId = selectedTask.ProjectId,
                    TaskTitle = selectedTask.TaskTitle,
                    ProjectName = selectedTask.ProjectName,
                    ProjectCode = selectedTask.ProjectCode,
                    Category = !string.IsNullOrWhiteSpace(selectedTask.Category) ? selectedTask.Category : selectedTask.Stage,
                    Stage = selectedTask.Stage,
                    AllocatedHours = 0,
                    LoggedHours = 0,
                    InputHours = 0,
                    SelectedReason = null,
                    IsAllocated = false
                };

                _tasks.Add(newTask);
                UpdateEmptyStateVisibility();
                RecalculateTotalHours();
                AddTaskModal.Visibility = Visibility.Collapsed;
            }
            else
            {
                await ShowModernDialogAsync(
                    title: "No Task Selected",
                    message: "Please select a task from the list.",
                    type: ModernDialogType.Warning,
                    confirmText: "Got It");
            }
        }

        /// <summary>
        /// Validates and submits the selected day: missing reasons block it, under eight hours
        /// needs confirmation and marks a half day, only tasks with hours are sent, and success may
        /// offer to lock the week before the status is checked again.
        /// </summary>
        private async void BtnSubmitTimesheet_Click(object sender, RoutedEventArgs e)
        {
            if (_currentEmployee == null) return;
            if (_isDateLocked)
            {
                await ShowModernDialogAsync(
                    title: "Date Locked",
                    message: $"Timesheet for {_targetDate} is part of a locked weekly submission. Modifications are not allowed.",
                    type: ModernDialogType.Warning,
                    confirmText: "Got It");
                return;
            }

            // Tasks with hours that require a reason but have none selected stop the submission
            // and are listed with their entered and allocated hours.
            var overHoursWithoutReason = _tasks.Where(t => t.InputHours > 0 && t.RequiresReason && string.IsNullOrWhiteSpace(t.SelectedReason)).ToList();
            if (overHoursWithoutReason.Any())
            {
                string taskNames = string.Join("\n• ", overHoursWithoutReason.Select(t => $"{t.TaskTitle} (Entered {t.InputHours:F1}h vs {t.AllocatedHours:F1}h allocated)"));
                await ShowModernDialogAsync(
                    title: "Reason Required",
                    message: $"Work reason is required for tasks that exceed allocated hours:\n\n• {taskNames}\n\nPlease select one of the 3 reasons (Rework due to change by client / internal, Underestimation of time, Correction of mistakes).",
                    type: ModernDialogType.Warning,
                    confirmText: "Got It");
                return;
            }

            double totalHours = _tasks.Sum(t => t.InputHours);

            if (totalHours < 8.0)
            {
                // Anything under 8.0 hours continues only when the user confirms; the same
                // condition later sets IsHalfDay in the payload.
                bool proceed = await ShowModernDialogAsync(
                    title: "Timesheet Hours Warning",
                    message: $"You have entered {totalHours:F1} hours for {_targetDate}. Standard daily work policy requires 8.0 hours.\n\nDo you want to submit anyway (e.g. half-day)?",
                    type: ModernDialogType.Warning,
                    confirmText: "Submit Anyway",
                    cancelText: "Review Hours");

                if (!proceed) return;
            }

            // Only tasks with positive hours are sent; the reason and description carry the
            // selected reason only for tasks that require one, otherwise "Standard Work" and an
            // empty description.
            var entries = _tasks.Where(t => t.InputHours > 0).Select(t => new TimesheetEntryPayload
            {
                TaskId = t.TaskId > 0 ? t.TaskId : 0,
                ProjectId = t.ProjectId,
                ProjectCode = t.ProjectCode,
                BlockName = t.BlockName,
                Stage = t.Stage,
                Deliverable = t.Deliverable,
                IsOtherProject = t.IsOtherProject,
                TaskTitle = t.TaskTitle,
                Hours = t.InputHours,
                Reason = t.RequiresReason && !string.IsNullOrWhiteSpace(t.SelectedReason) ? t.SelectedReason : "Standard Work",
                Description = t.RequiresReason && !string.IsNullOrWhiteSpace(t.SelectedReason) ? t.SelectedReason : "",
                Status = t.Status,
                Progress = t.Progress
            }).ToList();

            // If every task has zero hours nothing is sent, even when the list is not empty.
            if (!entries.Any())
            {
                await ShowModernDialogAsync(
                    title: "No Hours Entered",
                    message: $"Please enter hours for at least one task or click '+ Add Task'.",
                    type: ModernDialogType.Warning,
                    confirmText: "Got It");
                return;
            }

            BtnSubmitTimesheet.IsEnabled = false;
            TxtStatusMessage.Text = $"Submitting timesheet for {_targetDate} to SyraRex...";

            var payload = new TimesheetSubmissionPayload
            {
                EmployeeId = _currentEmployee.Id,
                WorkDate = _targetDate,
                Entries = entries,
                IsLeave = false,
                IsHalfDay = totalHours < 8.0
            };

            // The flag is raised only around the request itself, so the polling tick stays out of
            // the way while it is in flight.
            _isSubmitting = true;
            var (success, msg) = await _api.SubmitTimesheetAsync(payload);
            _isSubmitting = false;

            BtnSubmitTimesheet.IsEnabled = true;

            if (success)
            {
                TxtStatusMessage.Text = $"✓ {_targetDate} saved! Updating status...";

                // If Friday, ask to Submit & Lock the week
                if (DateTime.TryParse(_targetDate, out var targetDate) && targetDate.DayOfWeek == DayOfWeek.Friday)
                {
                    int diff = ((int)targetDate.DayOfWeek + 6) % 7;
                    DateTime weekStart = targetDate.AddDays(-diff).Date;
                    DateTime weekEnd = weekStart.AddDays(6).Date;
                    string formattedWeek = $"{weekStart:dd MMM} - {weekEnd:dd MMM yyyy}";

                    bool lockWeek = await ShowModernDialogAsync(
                        title: "Submit & Lock Week?",
                        message: $"Friday's timesheet for {_targetDate} has been saved!\n\nDo you want to Submit & Lock this week ({formattedWeek}, Mon - Sun) now for manager approval?",
                        type: ModernDialogType.Confirm,
                        confirmText: "Submit & Lock",
                        cancelText: "Not Now");

                    if (lockWeek)
                    {
                        await LockSpecificWeekAsync(
                            weekStart.ToString("yyyy-MM-dd"),
                            weekEnd.ToString("yyyy-MM-dd"),
                            formattedWeek);
                        // Returning here skips the delayed status check below, because
                        // LockSpecificWeekAsync runs its own check after the lock request.
                        return;
                    }
                }

                // The short pause before the check gives the server a moment after the save before
                // its status is read back.
                await Task.Delay(600);
                await CheckTimesheetStatusAsync();
            }
            else
            {
                await ShowModernDialogAsync(
                    title: "Submission Failed",
                    message: msg,
                    type: ModernDialogType.Error,
                    confirmText: "Got It");
                TxtStatusMessage.Text = msg;
            }
        }

        /// <summary>
        /// Records the selected day as leave after confirmation, as a single eight-hour entry with
        /// the leave flag set; the Friday week-lock offer and the status check follow as for a
        /// normal submission.
        /// </summary>
        private async void BtnMarkLeave_Click(object sender, RoutedEventArgs e)
        {
            if (_currentEmployee == null) return;

            bool confirmLeave = await ShowModernDialogAsync(
                title: "Confirm Approved Leave",
                message: $"Mark {_targetDate} as Approved Leave (8.0 hrs under Internal Tasks)?",
                type: ModernDialogType.Confirm,
                confirmText: "Confirm Leave",
                cancelText: "Cancel");

            if (!confirmLeave) return;

            BtnSubmitTimesheet.IsEnabled = false;
            TxtStatusMessage.Text = $"Recording Approved Leave for {_targetDate} in SyraRex...";

            var payload = new TimesheetSubmissionPayload
            {
                EmployeeId = _currentEmployee.Id,
                WorkDate = _targetDate,
                Entries = new List<TimesheetEntryPayload>
                {
                    new TimesheetEntryPayload
                    {
                        // Uses the same id as the standard "Leave / Time Off" internal task.
                        TaskId = 9999993,
                        ProjectId = 0,
                        Hours = 8.0,
                        Reason = "Leave / Time Off",
                        Description = "Leave / Time Off"
                    }
                },
                IsLeave = true,
                EarlyLeaveReason = "On Approved Leave"
            };

            _isSubmitting = true;
            var (success, msg) = await _api.SubmitTimesheetAsync(payload);
            _isSubmitting = false;

            BtnSubmitTimesheet.IsEnabled = true;

            if (success)
            {
                TxtStatusMessage.Text = $"✓ Leave recorded for {_targetDate}! Updating status...";

                // If Friday, ask to Submit & Lock the week
                if (DateTime.TryParse(_targetDate, out var targetDate) && targetDate.DayOfWeek == DayOfWeek.Friday)
                {
                    int diff = ((int)targetDate.DayOfWeek + 6) % 7;
                    DateTime weekStart = targetDate.AddDays(-diff).Date;
                    DateTime weekEnd = weekStart.AddDays(6).Date;
                    string formattedWeek = $"{weekStart:dd MMM} - {weekEnd:dd MMM yyyy}";

                    bool lockWeek = await ShowModernDialogAsync(
                        title: "Submit & Lock Week?",
                        message: $"Friday's leave for {_targetDate} has been saved!\n\nDo you want to Submit & Lock this week ({formattedWeek}, Mon - Sun) now for manager approval?",
                        type: ModernDialogType.Confirm,
                        confirmText: "Submit & Lock",
                        cancelText: "Not Now");

                    if (lockWeek)
                    {
                        await LockSpecificWeekAsync(
                            weekStart.ToString("yyyy-MM-dd"),
                            weekEnd.ToString("yyyy-MM-dd"),
                            formattedWeek);
                        return;
                    }
                }

                await Task.Delay(600);
                await CheckTimesheetStatusAsync();
            }
            else
            {
                await ShowModernDialogAsync(
                    title: "Leave Submission Failed",
                    message: msg,
                    type: ModernDialogType.Error,
                    confirmText: "Got It");
                TxtStatusMessage.Text = msg;
            }
        }

        /// <summary>
        /// Locks the Monday to Sunday week containing the selected day, or today when the selected
        /// date does not parse, after the user confirms.
        /// </summary>
        private async void BtnLockWeek_Click(object sender, RoutedEventArgs e)
        {
            if (_currentEmployee == null) return;

            DateTime anchorDate = DateTime.TryParse(_targetDate, out var d) ? d : DateTime.Today;
            int diff = ((int)anchorDate.DayOfWeek + 6) % 7;
            DateTime monday = anchorDate.AddDays(-diff).Date;
            DateTime sunday = monday.AddDays(6).Date;

            string startDateStr = monday.ToString("yyyy-MM-dd");
            string endDateStr = sunday.ToString("yyyy-MM-dd");
            string formattedWeek = $"{monday:dd MMM} - {sunday:dd MMM yyyy}";

            bool confirmLock = await ShowModernDialogAsync(
                title: "Confirm Weekly Lock",
                message: $"Submit and Lock the timesheet for week ({formattedWeek}, Mon - Sun)?\n\nThis will send the week to your manager/approver for approval.",
                type: ModernDialogType.Confirm,
                confirmText: "Submit & Lock",
                cancelText: "Cancel");

            if (!confirmLock) return;

            await LockSpecificWeekAsync(startDateStr, endDateStr, formattedWeek);
        }

        /// <summary>
        /// Sends the week lock; on success it stores today as the last prompt date, confirms and
        /// re-checks status, and on failure it shows the server's message and re-checks as well.
        /// </summary>
        private async Task LockSpecificWeekAsync(string startDate, string endDate, string formattedWeek)
        {
            if (_currentEmployee == null) return;

            // The lock button is disabled only for the duration of the request and enabled again
            // whatever the outcome.
            BtnLockWeek.IsEnabled = false;
            TxtStatusMessage.Text = $"Submitting and locking week ({formattedWeek}) in SyraRex...";

            var payload = new WeekLockPayload
            {
                EmployeeId = _currentEmployee.Id,
                StartDate = startDate,
                EndDate = endDate
            };

            _isSubmitting = true;
            var (success, msg) = await _api.LockWeekAsync(payload);
            _isSubmitting = false;

            BtnLockWeek.IsEnabled = true;

            if (success)
            {
                _config.LastPromptDate = DateTime.Today.ToString("yyyy-MM-dd");
                LocalStorageService.SaveConfig(_config);

                await ShowModernDialogAsync(
                    title: "Week Locked Successfully",
                    message: $"✓ Week ({formattedWeek}) has been successfully submitted and locked for manager approval!",
                    type: ModernDialogType.Success,
                    confirmText: "Continue");

                TxtStatusMessage.Text = "✓ Week locked! Checking remaining timesheets...";
                await Task.Delay(500);
                await CheckTimesheetStatusAsync();
            }
            else
            {
                // The returned choice is not used, so either button just closes the dialog before
                // the status check runs.
                await ShowModernDialogAsync(
                    title: "Weekly Lock Criteria Not Met",
                    message: msg,
                    type: ModernDialogType.LockRequired,
                    confirmText: "Got It",
                    cancelText: "Review Days");

                TxtStatusMessage.Text = msg;
                await CheckTimesheetStatusAsync();
            }
        }

        /// <summary>
        /// Shows the in-window dialog and returns a task that completes when one of its buttons is
        /// clicked; a dialog still open is first completed with false, so its awaiting caller
        /// continues as if cancelled.
        /// </summary>
        public Task<bool> ShowModernDialogAsync(string title, string message, ModernDialogType type, string confirmText = "Got It", string? cancelText = null)
        {
            _dialogTcs?.TrySetResult(false);
            _dialogTcs = new TaskCompletionSource<bool>();

            DlgTitleText.Text = title;
            DlgMessageText.Text = message;

            switch (type)
            {
                case ModernDialogType.Success:
                    DlgIconText.Text = "✓";
                    DlgIconBorder.Background = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#ECFDF5");
                    DlgIconText.Foreground = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#059669");
                    BtnDlgConfirm.Background = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#059669");
                    DlgSubtitleText.Text = "Success Confirmation";
                    break;
                case ModernDialogType.Warning:
                    DlgIconText.Text = "⚠️";
                    DlgIconBorder.Background = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#FFFBEB");
                    DlgIconText.Foreground = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#D97706");
                    BtnDlgConfirm.Background = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#D97706");
                    DlgSubtitleText.Text = "Action Required";
                    break;
                case ModernDialogType.LockRequired:
                    DlgIconText.Text = "🔒";
                    DlgIconBorder.Background = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#FEF3C7");
                    DlgIconText.Foreground = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#B45309");
                    BtnDlgConfirm.Background = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#D97706");
                    DlgSubtitleText.Text = "Weekly Submission Criteria";
                    break;
                case ModernDialogType.Error:
                    DlgIconText.Text = "✕";
                    DlgIconBorder.Background = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#FEF2F2");
                    DlgIconText.Foreground = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#DC2626");
                    BtnDlgConfirm.Background = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#DC2626");
                    DlgSubtitleText.Text = "Validation Notice";
                    break;
                case ModernDialogType.Confirm:
                    DlgIconText.Text = "❓";
                    DlgIconBorder.Background = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#EFF6FF");
                    DlgIconText.Foreground = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#2563EB");
                    BtnDlgConfirm.Background = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#059669");
                    DlgSubtitleText.Text = "Confirmation Request";
                    break;
                case ModernDialogType.Info:
                default:
                    DlgIconText.Text = "ℹ️";
                    DlgIconBorder.Background = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#F0F9FF");
                    DlgIconText.Foreground = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#0284C7");
                    BtnDlgConfirm.Background = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#0F172A");
                    DlgSubtitleText.Text = "SyraRex Timesheet System";
                    break;
            }

            BtnDlgConfirm.Content = confirmText;

            // The cancel button appears only when cancel text is given, so single-button dialogs
            // can only resolve true or be closed.
            if (!string.IsNullOrEmpty(cancelText))
            {
                BtnDlgCancel.Visibility = Visibility.Visible;
                BtnDlgCancel.Content = cancelText;
            }
            else
            {
                BtnDlgCancel.Visibility = Visibility.Collapsed;
            }

            ModernDialogModal.Visibility = Visibility.Visible;
            return _dialogTcs.Task;
        }

        /// <summary>
        /// TrySetResult leaves an already completed dialog untouched, so a second click after
        /// completion does nothing.
        /// </summary>
        private void BtnDlgConfirm_Click(object sender, RoutedEventArgs e)
        {
            ModernDialogModal.Visibility = Visibility.Collapsed;
            _dialogTcs?.TrySetResult(true);
        }

        /// <summary>
        /// Both cancel and the close button resolve the dialog with false.
        /// </summary>
        private void BtnDlgCancel_Click(object sender, RoutedEventArgs e)
        {
            ModernDialogModal.Visibility = Visibility.Collapsed;
            _dialogTcs?.TrySetResult(false);
        }

        private void BtnCloseModernDialog_Click(object sender, RoutedEventArgs e)
        {
            ModernDialogModal.Visibility = Visibility.Collapsed;
            _dialogTcs?.TrySetResult(false);
        }

        /// <summary>
        /// Opens the employee prompt with its default text; the prompt handles identification and
        /// the status check itself.
        /// </summary>
        private async void BtnSwitchEmployee_Click(object sender, RoutedEventArgs e)
        {
            PromptEmployeeIdDialog();
        }

        /// <summary>
        /// Sets the exemption button's label, colours and tooltip for the exempt or normal state.
        /// </summary>
        private void UpdateExemptionButtonVisual(bool isExempt)
        {
            if (isExempt)
            {
                BtnExemptShutdown.Content = "🛡️ Exemption Active (Cancel)";
                BtnExemptShutdown.Foreground = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#10B981");
                BtnExemptShutdown.BorderBrush = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#10B981");
                BtnExemptShutdown.ToolTip = "System is exempt from auto-shutdown today. Click to cancel exemption.";
            }
            else
            {
                BtnExemptShutdown.Content = "🛡️ Exclude Shutdown";
                BtnExemptShutdown.Foreground = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#34D399");
                BtnExemptShutdown.BorderBrush = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#059669");
                BtnExemptShutdown.ToolTip = "Exclude this PC from idle auto-shutdown today";
            }
        }

        /// <summary>
        /// Toggles today's auto-shutdown exemption through the shutdown service, asking for
        /// confirmation first; the button changes state only when the service reports success.
        /// </summary>
        private async void BtnExemptShutdown_Click(object sender, RoutedEventArgs e)
        {
            if (App.ShutdownService == null)
            {
                // The service can be null while the app is still starting, in which case the click
                // only shows a notice.
                MessageBox.Show("Idle Shutdown Service is initializing. Please try again shortly.", "SyraRex", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            if (App.ShutdownService.IsExemptToday())
            {
                // Prompt to Cancel Exemption
                var cancelResult = MessageBox.Show(
                    "This computer is currently EXEMPTED from auto-shutdown for today.\n\nDo you want to CANCEL the exemption and RESUME idle auto-shutdown protection?",
                    "Cancel Auto-Shutdown Exemption",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);

                if (cancelResult == MessageBoxResult.Yes)
                {
                    var (success, message) = await App.ShutdownService.RevokeExemptionForTodayAsync("User cancelled exemption via Desktop Agent Main Window");
                    if (success)
                    {
                        UpdateExemptionButtonVisual(false);
                        MessageBox.Show("Exemption cancelled successfully!\n\nIdle auto-shutdown protection has been resumed.", "Exemption Cancelled", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    else
                    {
                        MessageBox.Show($"Could not cancel exemption:\n{message}", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                }
            }
            else
            {
                // Prompt to Grant Exemption
                var confirmResult = MessageBox.Show(
                    "Do you want to exclude this computer from idle auto-shutdown for today?\n\nThis will keep your PC running uninterrupted overnight or while unattended until tomorrow.",
                    "Confirm Auto-Shutdown Exemption",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);

                if (confirmResult == MessageBoxResult.Yes)
                {
                    var (success, message) = await App.ShutdownService.RequestExemptionForTodayAsync("User requested exemption via Desktop Agent Main Window");
                    if (success)
                    {
                        UpdateExemptionButtonVisual(true);
                        MessageBox.Show("Exemption granted successfully!\n\nThis PC will not be shut down today.", "Exemption Granted", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    else
                    {
                        MessageBox.Show($"Could not request exemption:\n{message}", "Exemption Failed", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                }
            }
        }

        /// <summary>
        /// Builds a small modal window in code where an employee code is typed; input that starts
        /// like the bypass code is masked and checked as it is typed, and the switch button
        /// identifies the employee with the server.
        /// </summary>
        public void PromptEmployeeIdDialog(string promptText = "Enter Employee Code (e.g. EMP001 / S78626):")
        {
            var dialog = new Window
            {
                Title = "Switch Employee Account | SyraRex",
                Width = 420,
                Height = 280,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                Topmost = true,
                Background = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#0F172A"),
                WindowStyle = WindowStyle.ToolWindow
            };

            var panel = new StackPanel { Margin = new Thickness(20) };
            var label = new TextBlock
            {
                Text = promptText,
                Foreground = System.Windows.Media.Brushes.White,
                FontWeight = System.Windows.FontWeights.SemiBold,
                FontSize = 12,
                Margin = new Thickness(0, 0, 0, 10),
                TextWrapping = TextWrapping.Wrap
            };

            var txt = new TextBox
            {
                Padding = new Thickness(8, 6, 8, 6),
                FontSize = 13,
                FontWeight = System.Windows.FontWeights.Bold,
                Margin = new Thickness(0, 0, 0, 15)
            };

            var btnSwitch = new Button
            {
                Content = "✓ Switch & Authenticate",
                Background = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#059669"),
                Foreground = System.Windows.Media.Brushes.White,
                FontWeight = System.Windows.FontWeights.Bold,
                Padding = new Thickness(12, 8, 12, 8)
            };

            var btnCancel = new Button
            {
                Content = "Cancel",
                Background = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#334155"),
                Foreground = System.Windows.Media.Brushes.White,
                FontWeight = System.Windows.FontWeights.SemiBold,
                Padding = new Thickness(12, 8, 12, 8),
                Margin = new Thickness(0, 8, 0, 0)
            };

            // Masked input state variables
            string rawValue = "";
            // rawValue holds what was typed while masked, since the box then shows only asterisks;
            // isInternalChange marks text the code itself writes so the change handler ignores it.
            bool isMasked = false;
            bool isInternalChange = false;

            // Real-time raw hardware keystroke detection
            txt.PreviewTextInput += (s, e) =>
            {
                // 1. If first key is the bypass code's first digit, switch to MASKED mode immediately
                if (string.IsNullOrEmpty(rawValue) && DeveloperBypassCode.Length > 0 && DeveloperBypassCode.StartsWith(e.Text))
                {
                    isMasked = true;
                }

                if (isMasked)
                {
                    // The character is kept out of the box and appended to rawValue, and the box
                    // is redrawn as one asterisk per character with the caret at the end.
                    e.Handled = true; // Block standard character insertion
                    rawValue += e.Text;

                    // Immediately display masked characters
                    isInternalChange = true;
                    txt.Text = new string('*', rawValue.Length);
                    txt.CaretIndex = txt.Text.Length;
                    isInternalChange = false;

                    // Immediate match on the code's final digit
                    if (rawValue == DeveloperBypassCode)
                    {
                        _isDeveloperBypassed = true;
                        dialog.Close();
                        TxtStatusMessage.Text = "🔓 Developer bypass verified (****). Screen unlocked.";
                        UnlockAndHide();
                    }
                }
            };

            // Backspace in masked mode removes the last character of rawValue; removing the final
            // one clears the box and returns to normal, unmasked input.
            txt.PreviewKeyDown += (s, e) =>
            {
                if (isMasked && e.Key == System.Windows.Input.Key.Back)
                {
                    e.Handled = true;
                    if (rawValue.Length > 0)
                    {
                        rawValue = rawValue.Substring(0, rawValue.Length - 1);
                    }

                    isInternalChange = true;
                    if (rawValue.Length == 0)
                    {
                        isMasked = false;
                        txt.Text = "";
                    }
                    else
                    {
                        txt.Text = new string('*', rawValue.Length);
                        txt.CaretIndex = txt.Text.Length;
                    }
                    isInternalChange = false;
                }
            };

            // Catches text that reaches the box without PreviewTextInput, such as a paste; when it
            // starts with the code's first character the text is taken as rawValue and masked.
            txt.TextChanged += (s, e) =>
            {
                if (isInternalChange) return;

                string currentText = txt.Text;

                // Fallback mask detection if user typed fast or soft-keyboard input
                if (!isMasked && DeveloperBypassCode.Length > 0 && currentText.StartsWith(DeveloperBypassCode[0]))
                {
                    isMasked = true;
                    rawValue = currentText;

                    isInternalChange = true;
                    txt.Text = new string('*', rawValue.Length);
                    txt.CaretIndex = txt.Text.Length;
                    isInternalChange = false;

                    if (rawValue == DeveloperBypassCode)
                    {
                        _isDeveloperBypassed = true;
                        dialog.Close();
                        TxtStatusMessage.Text = "🔓 Developer bypass verified (****). Screen unlocked.";
                        UnlockAndHide();
                    }
                }
            };

            // Uses rawValue when masked and the box text otherwise; an empty entry does nothing.
            btnSwitch.Click += async (s, e) =>
            {
                string input = isMasked ? rawValue.Trim() : txt.Text.Trim();
                if (string.IsNullOrEmpty(input)) return;

                // Developer Bypass / Secret Key Verification
                if (input == DeveloperBypassCode)
                {
                    _isDeveloperBypassed = true;
                    dialog.Close();
                    TxtStatusMessage.Text = "🔓 Developer bypass verified (****). Screen unlocked.";
                    UnlockAndHide();
                    return;
                }

                // Looks the entered code up together with the current Windows user name and a zero
                // id.
                var identified = await _api.IdentifyEmployeeAsync(Environment.UserName, input, 0);
                if (identified != null)
                {
                    // On a match the employee is cached in config, the prompt closes, the header
                    // and app are updated and the status check decides on locking.
                    _currentEmployee = identified;
                    _config.EmployeeId = identified.Id;
                    _config.EmployeeCode = identified.EmployeeCode;
                    _config.EmployeeName = identified.Name;
                    LocalStorageService.SaveConfig(_config);

                    dialog.Close();
                    UpdateEmployeeHeader();
                    App.NotifyEmployeeSwitched(identified);
                    await CheckTimesheetStatusAsync();
                }
                else
                {
                    // An unknown code shows a warning through the main window's dialog and leaves
                    // this prompt open for another attempt.
                    await ShowModernDialogAsync(
                        title: "Not Found",
                        message: "Employee Code not found in SyraRex database.",
                        type: ModernDialogType.Warning,
                        confirmText: "Got It");
                }
            };

            btnCancel.Click += (s, e) => dialog.Close();

            panel.Children.Add(label);
            panel.Children.Add(txt);
            panel.Children.Add(btnSwitch);
            panel.Children.Add(btnCancel);
            dialog.Content = panel;
            // ShowDialog blocks the caller until the prompt closes, which is why
            // InitializeEmployeeAsync returns right after opening it.
            dialog.ShowDialog();
        }
    }
}
