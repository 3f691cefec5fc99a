/*
 * A WPF window that shows the signed-in employee today's timesheet rows, lets them add rows, type
 * hours and reasons, and submit them through ApiService. RefreshTodayTasksAsync is the central
 * loader: it fetches today's tasks, refills the bound _tasks collection, replaces the
 * _availableTasks pool, stores the deliverable catalogs and the lock flag, then rebuilds the
 * project dropdown and the hours summary. The add drawer is a chain of combo boxes where each
 * selection fills the next one, either project, stage, task or division, department, stage,
 * deliverable. _isDateLocked, set only by a refresh, blocks the edit and save paths.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Threading.Tasks;
using SyraRex.DesktopAgent.Models;
using SyraRex.DesktopAgent.Services;

namespace SyraRex.DesktopAgent.Views
{
    public partial class FloatingWidgetWindow : Window
    {
        /// <summary>
        /// Built once from the base URL in the loaded config; an employee switch changes config
        /// fields but keeps this same client.
        /// </summary>
        private readonly ApiService _api;
        /// <summary>
        /// Shared mutable settings: the employee switch handler rewrites its employee fields in
        /// memory, and the opacity slider writes FloaterOpacity and saves the whole object through
        /// LocalStorageService.
        /// </summary>
        private readonly LocalAgentConfig _config;
        /// <summary>
        /// Rows shown in the window. It is bound once in the constructor, so the code always
        /// mutates this one instance (Clear, Add, Remove) and never reassigns it; a new instance
        /// would leave the control showing the old list.
        /// </summary>
        private ObservableCollection<TimesheetTaskItem> _tasks = new ObservableCollection<TimesheetTaskItem>();
        /// <summary>
        /// Pool the add drawer picks from. Each refresh clears it and then swaps in the server's
        /// list; PopulateProjectsDropdown appends the standard internal tasks when the pool has no
        /// row with ProjectCode "INTERNAL".
        /// </summary>
        private List<TimesheetTaskItem> _availableTasks = new List<TimesheetTaskItem>();
        
        // Dynamic engineering deliverable catalogs
        private Dictionary<string, Dictionary<string, List<string>>>? _deliverablesCatalog;
        /// <summary>
        /// Each catalog maps department to stage to a list of deliverable names. They stay null
        /// until a refresh supplies them, and a later refresh that omits one keeps the earlier
        /// value.
        /// </summary>
        private Dictionary<string, Dictionary<string, List<string>>>? _pharmaCatalog;
        /// <summary>
        /// Read only when the selected division is "SOLAR"; the other two catalogs serve every
        /// other division value.
        /// </summary>
        private Dictionary<string, Dictionary<string, List<string>>>? _solarCatalog;
        
        // Selected engineering division
        private string _selectedDivision = "PHARMA";
        
        /// <summary>
        /// Local date as yyyy-MM-dd. It is recomputed before every fetch and on resume or clock
        /// change, and ExecuteSaveAsync sends it unchanged as the WorkDate.
        /// </summary>
        private string _todayStr = DateTime.Today.ToString("yyyy-MM-dd");
        /// <summary>
        /// Opacity used while the mouse is outside the window; hovering forces full opacity and
        /// leaving restores this value.
        /// </summary>
        private double _targetOpacity = 0.90; // active default
        /// <summary>
        /// True when the last successful refresh reported the day or the week as locked; it stays
        /// as it is until the next successful refresh.
        /// </summary>
        private bool _isDateLocked = false;

        /// <summary>
        /// Config and API client are created before InitializeComponent, so handlers that XAML
        /// loading may raise already find _config set.
        /// </summary>
        public FloatingWidgetWindow()
        {
            _config = LocalStorageService.LoadConfig();
            // Every request in this window goes through this client, so the base URL is fixed for
            // the window's lifetime.
            _api = new ApiService(_config.ApiBaseUrl);
            
            // Load saved opacity preference
            if (_config.FloaterOpacity > 0.2 && _config.FloaterOpacity <= 1.0)
            {
                // A saved value is used only when it lies in (0.2, 1.0]; for example 0 (never
                // saved) or 1.5 leaves the 0.90 default, and 0.5 is taken.
                _targetOpacity = _config.FloaterOpacity;
            }

            // Creates the named controls; every line after this can touch them.
            InitializeComponent();
            // Binding the collection once is what lets later Add, Remove and Clear calls on _tasks
            // update the row list without rebinding.
            FloaterTasksControl.ItemsSource = _tasks;
            
            // Set active opacity and Slider value
            this.Opacity = _targetOpacity;
            // The null checks guard against a XAML layout that lacks the slider or its label.
            if (SldOpacity != null)
            {
                // The slider works on a 0 to 100 scale and Opacity on 0 to 1, so 0.90 becomes 90.
                // If this changes the slider's value, SldOpacity_ValueChanged runs and writes the
                // same opacity back to the config.
                SldOpacity.Value = _targetOpacity * 100.0;
            }
            if (TxtOpacityPercent != null)
            {
                // F0 drops the fraction: 0.9 × 100 = 90 shows as "90%".
                TxtOpacityPercent.Text = $"{(_targetOpacity * 100.0):F0}%";
            }

            // Refresh data on resume from sleep and on system time changes
            Microsoft.Win32.SystemEvents.PowerModeChanged += async (s, e) =>
            {
                // Only Resume triggers a reload, because the calendar date may have moved on while
                // the machine slept; other power modes are ignored.
                if (e.Mode == Microsoft.Win32.PowerModes.Resume)
                {
                    // The work is pushed onto the window's dispatcher because it touches controls
                    // and the bound collection, which belong to the UI thread.
                    await Dispatcher.InvokeAsync(async () =>
                    {
                        // The date is recomputed here as well as inside RefreshTodayTasksAsync, so
                        // _todayStr is current even when the refresh returns early because no
                        // employee is set.
                        _todayStr = DateTime.Today.ToString("yyyy-MM-dd");
                        await RefreshTodayTasksAsync();
                    });
                }
            };

            // Any system clock change, manual or automatic, can move the local date, so it gets
            // the same date reset and reload as resume.
            Microsoft.Win32.SystemEvents.TimeChanged += async (s, e) =>
            {
                await Dispatcher.InvokeAsync(async () =>
                {
                    _todayStr = DateTime.Today.ToString("yyyy-MM-dd");
                    await RefreshTodayTasksAsync();
                });
            };
        }

        /// <summary>
        /// Runs once the window is loaded: it places the window, shows the name, wires the
        /// employee-switch and exemption events, then loads today's rows.
        /// </summary>
        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Uses the window's Width, which is known by Loaded.
            PositionAtTopRight();
            UpdateEmployeeName();
            
            // Subscribe to employee switch events
            Action<EmployeeProfile> onEmployeeSwitched = async (emp) =>
            {
                // The switch handler updates only the in-memory config, without SaveConfig, then
                // reloads rows so every later fetch and save uses the new EmployeeId.
                _config.EmployeeId = emp.Id;
                _config.EmployeeCode = emp.EmployeeCode;
                _config.EmployeeName = emp.Name;
                UpdateEmployeeName();
                await RefreshTodayTasksAsync();
            };
            // App.EmployeeSwitched is static, so the handler is removed on Closed; otherwise a
            // closed window would keep receiving switches and stay referenced.
            App.EmployeeSwitched += onEmployeeSwitched;
            Closed += (s, ev) => App.EmployeeSwitched -= onEmployeeSwitched;

            // The service may not exist yet at load time; in that case no exemption subscription
            // is made, and the click handler reports that the service is starting.
            if (App.ShutdownService != null)
            {
                // Sets the button from the current state first, because the subscription below
                // only reports later changes.
                UpdateExemptionButtonVisual(App.ShutdownService.IsExemptToday());
                App.ShutdownService.OnExemptionStatusChanged += (isExempt) =>
                {
                    // Invoke runs the update on the UI thread, in case the service raises the
                    // event from another thread.
                    Dispatcher.Invoke(() => UpdateExemptionButtonVisual(isExempt));
                };
            }
            
            // Initial load; it also builds the project dropdown and the totals line.
            await RefreshTodayTasksAsync();
        }

        private void PositionAtTopRight()
        {
            // WorkArea is the screen area minus the taskbar, so the window never sits under it.
            var workArea = SystemParameters.WorkArea;
            // Right-aligned with a 24-unit margin: a work area right edge of 1920 and a width of
            // 360 give Left = 1920 − 360 − 24 = 1536.
            this.Left = workArea.Right - this.Width - 24;
            this.Top = workArea.Top + 24;
        }

        public void UpdateEmployeeName()
        {
            // A blank or whitespace config name falls back to the Windows login name, so the label
            // is never empty.
            if (!string.IsNullOrWhiteSpace(_config.EmployeeName))
            {
                TxtEmployeeName.Text = _config.EmployeeName;
            }
            else
            {
                TxtEmployeeName.Text = System.Environment.UserName;
            }
        }

        /// <summary>
        /// Returns true on success or when no employee is set, and false when the server gives no
        /// answer or an exception occurs; BtnRefreshFloater_Click and ExecuteSaveAsync rely on this
        /// result. On failure the status line holds the message and the rows are left as they were.
        /// </summary>
        public async Task<bool> RefreshTodayTasksAsync()
        {
            // With no employee id (0 or negative) nothing is fetched, the rows stay untouched and
            // the result still counts as success.
            if (_config.EmployeeId <= 0) return true;

            try
            {
                _todayStr = DateTime.Today.ToString("yyyy-MM-dd");
                var unfilledResponse = await _api.GetUnfilledTasksAsync(_config.EmployeeId, _todayStr);
                // A null response returns before anything is cleared, so the rows already on
                // screen survive a failed sync.
                if (unfilledResponse == null)
                {
                    TxtDrawerStatus.Text = "Sync error: SyraRex server did not answer.";
                    return false;
                }
                
                // Both lists are cleared only after a response arrives. Hours typed but not saved
                // are lost at this point, which is why ExecuteSaveAsync carries its unsaved rows
                // across the reload itself.
                _tasks.Clear();
                _availableTasks.Clear();

                if (unfilledResponse != null)
                {
                    // Hydrate dynamic catalogs from backend
                    if (unfilledResponse.DeliverablesCatalog != null)
                    {
                        // The response's dictionary is stored as is, without a copy. The code
                        // after this only reads it.
                        _deliverablesCatalog = unfilledResponse.DeliverablesCatalog;
                    }
                    
                    if (unfilledResponse.PharmaCatalog != null)
                    {
                        _pharmaCatalog = unfilledResponse.PharmaCatalog;
                    }
                    
                    if (unfilledResponse.SolarCatalog != null)
                    {
                        _solarCatalog = unfilledResponse.SolarCatalog;
                    }
                    
                    // Hydrate default division
                    if (!string.IsNullOrWhiteSpace(unfilledResponse.DefaultDivision))
                    {
                        // The division is upper-cased, so "solar" becomes "SOLAR". Checking a
                        // radio button raises RbFloaterDivision_Checked only when its state
                        // changes, and that handler rewrites _selectedDivision to "SOLAR" or
                        // "PHARMA".
                        _selectedDivision = unfilledResponse.DefaultDivision.ToUpperInvariant();
                        if (_selectedDivision == "SOLAR" && RbFloaterDivisionSolar != null)
                        {
                            RbFloaterDivisionSolar.IsChecked = true;
                        }
                        else if (RbFloaterDivisionPharma != null)
                        {
                            RbFloaterDivisionPharma.IsChecked = true;
                        }
                    }
                    
                    if (unfilledResponse.AvailableTasks != null)
                    {
                        // The server list replaces the pool outright; when the response has none,
                        // the pool stays empty from the Clear above and then receives only the
                        // internal tasks.
                        _availableTasks = unfilledResponse.AvailableTasks;
                    }

                    // Either flag locks the whole day: a locked week blocks today just as a locked
                    // day does.
                    bool isLocked = unfilledResponse.IsLocked || unfilledResponse.IsWeekLocked;
                    _isDateLocked = isLocked;

                    if (unfilledResponse.Tasks != null && unfilledResponse.Tasks.Any())
                    {
                        foreach (var task in unfilledResponse.Tasks)
                        {
                            // A row lock from the server is kept, and a day lock is added on top;
                            // this line can only turn IsLocked on.
                            task.IsLocked = isLocked || task.IsLocked;
                            // Prefill order is logged hours, then allocated hours: logged 2.5 and
                            // allocated 3 give 2.5; logged 0 and allocated 3 give 3; both 0 keep
                            // whatever InputHours the server sent.
                            if (task.LoggedHours > 0)
                            {
                                task.InputHours = task.LoggedHours;
                            }
                            else if (task.AllocatedHours > 0)
                            {
                                task.InputHours = task.AllocatedHours;
                            }
                            
                            // A stored reason is carried into the picker only when the row still
                            // requires one; otherwise the picker starts empty.
                            if (!string.IsNullOrWhiteSpace(task.Reason) && task.RequiresReason)
                            {
                                task.SelectedReason = task.Reason;
                            }
                            else
                            {
                                task.SelectedReason = null;
                            }

                            _tasks.Add(task);
                        }
                    }
                }

                // Runs after the pool changes so the dropdown and the unlisted fields match the
                // new data; it also resets any half-filled add form.
                PopulateProjectsDropdown();
                UpdateUIState();
                return true;
            }
            catch (Exception ex)
            {
                TxtDrawerStatus.Text = "Sync error: " + ex.Message;
                // The exception text goes to the status line; the method reports false instead of
                // throwing, so callers only check the result.
                return false;
            }
        }

        private void UpdateUIState()
        {
            // Totals InputHours over all rows, including hours typed but not saved, against a
            // fixed 8-hour target.
            double totalHours = _tasks.Sum(t => t.InputHours);
            // For example, rows of 3.0 and 3.5 hours show "6.5 / 8.0h".
            TxtTodayLoggedHours.Text = $"{totalHours:F1} / 8.0h";
            
            // At 8.0 hours or more the total turns green, and below that amber; 7.9 stays amber.
            if (totalHours >= 8.0)
            {
                TxtTodayLoggedHours.Foreground = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#34D399");
            }
            else
            {
                TxtTodayLoggedHours.Foreground = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#F59E0B");
            }

            // The empty-state panel appears only when no rows exist.
            PnlEmptyTasks.Visibility = _tasks.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            
            // When locked, the status line is overwritten with the lock notice; when not locked,
            // whatever status text is already there is left alone.
            if (_isDateLocked)
            {
                TxtDrawerStatus.Text = "🔒 Locked (View Only)";
            }
        }

        private void PillBar_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // DragMove throws unless the left button is down, so the call is guarded.
            if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed)
            {
                this.DragMove();
            }
        }

        private void Window_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // Full opacity on hover makes the window readable while the pointer is over it.
            this.Opacity = 1.0;
        }

        private void Window_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // Restores the user's chosen opacity, not the constructor default.
            this.Opacity = _targetOpacity;
        }

        private void BtnOpacitySettings_Click(object sender, RoutedEventArgs e)
        {
            PnlOpacitySettings.Visibility = PnlOpacitySettings.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
        }

        private void BtnCloseOpacity_Click(object sender, RoutedEventArgs e)
        {
            PnlOpacitySettings.Visibility = Visibility.Collapsed;
        }

        private void SldOpacity_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Returns early while the window is still being built, when the label or the config
            // may not exist yet.
            if (TxtOpacityPercent == null || _config == null) return;
            
            // Converts the 0 to 100 slider value to opacity: 75 becomes 0.75. It also updates the
            // value the mouse-leave handler restores.
            _targetOpacity = e.NewValue / 100.0;
            this.Opacity = _targetOpacity;
            TxtOpacityPercent.Text = $"{e.NewValue:F0}%";
            
            // Persist immediately
            _config.FloaterOpacity = _targetOpacity;
            // Saved on every value change, so each step of a slider drag writes the config file.
            LocalStorageService.SaveConfig(_config);
        }

        private void BtnPresetOpacity_Click(object sender, RoutedEventArgs e)
        {
            // The button's Tag holds a percentage, parsed with the current culture; "60" sets the
            // slider to 60, and the ValueChanged handler then applies 0.6 and saves it. A missing
            // or non-numeric Tag does nothing.
            if (sender is Button btn && double.TryParse(btn.Tag?.ToString(), out double val))
            {
                SldOpacity.Value = val;
            }
        }

        private async void BtnRefreshFloater_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                TxtDrawerStatus.Text = "Refreshing...";
                // On false the refresh has already written an error to the status line, so the
                // success message is skipped.
                if (!await RefreshTodayTasksAsync()) return;
                
                // Show brief "✓ Updated" indicator
                TxtDrawerStatus.Text = "✓ Updated";
                // Clears the message after 2 seconds; the timer stops itself on its first tick. It
                // clears whatever status text is showing at that moment, even if a later action
                // wrote it.
                var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
                timer.Tick += (s, ev) =>
                {
                    TxtDrawerStatus.Text = "";
                    timer.Stop();
                };
                timer.Start();
            }
            catch (Exception)
            {
                // Reached only if something outside the refresh throws, since
                // RefreshTodayTasksAsync catches its own errors.
                TxtDrawerStatus.Text = "Refresh failed";
            }
        }

        private void BtnToggleFlyout_Click(object sender, RoutedEventArgs e)
        {
            // Toggles the drawer and flips the button glyph so the arrow matches the new state.
            if (PnlExpandedDrawer.Visibility == Visibility.Visible)
            {
                PnlExpandedDrawer.Visibility = Visibility.Collapsed;
                BtnToggleFlyout.Content = "🔽";
            }
            else
            {
                PnlExpandedDrawer.Visibility = Visibility.Visible;
                BtnToggleFlyout.Content = "▲";
            }
        }

        private void BtnSwitchAccount_Click(object sender, RoutedEventArgs e)
        {
            // The switch itself happens in App; this window learns of it through
            // App.EmployeeSwitched, subscribed in Window_Loaded.
            App.PromptSwitchAccount();
        }

        private async void FloaterStatus_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // On a locked day no status change reaches the row or the server.
            if (_isDateLocked) return;
            // The combo's DataContext is the row it belongs to; rows with TaskId 0, such as
            // unlisted or generic rows, are skipped.
            if (sender is ComboBox combo && combo.DataContext is TimesheetTaskItem task && task.TaskId > 0)
            {
                // When the selection is not a string, the row's current status is reused, so a
                // non-empty status is never replaced by nothing.
                string newStatus = combo.SelectedItem as string ?? task.Status;
                if (!string.IsNullOrEmpty(newStatus))
                {
                    task.Status = newStatus;
                    // The status is stored on the row first. It is sent to the server only for ids
                    // below 9999900 and a known employee; the standard internal tasks use ids from
                    // 9999902 upward, so their status stays local. The call's result is not
                    // checked.
                    if (task.TaskId < 9999900 && _config.EmployeeId > 0)
                    {
                        await _api.UpdateTaskStatusAsync(task.TaskId, newStatus);
                    }
                }
            }
        }

        /// <summary>
        /// Quick add opens the expanded drawer as well as the add form, so the form is visible even
        /// when the drawer was collapsed.
        /// </summary>
        private void BtnQuickAddTask_Click(object sender, RoutedEventArgs e)
        {
            if (_isDateLocked)
            {
                MessageBox.Show("Timesheet for today is locked. Adding tasks is disabled.", "Timesheet Locked", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            
            // The glyph is set to match, as BtnToggleFlyout_Click would set it.
            PnlExpandedDrawer.Visibility = Visibility.Visible;
            BtnToggleFlyout.Content = "▲";
            InlineAddTaskDrawer.Visibility = Visibility.Visible;
        }

        private void BtnShowAddDrawer_Click(object sender, RoutedEventArgs e)
        {
            if (_isDateLocked)
            {
                MessageBox.Show("Timesheet for today is locked. Adding tasks is disabled.", "Timesheet Locked", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            
            // Unlike quick add, this only shows the add form and assumes the drawer is already
            // open.
            InlineAddTaskDrawer.Visibility = Visibility.Visible;
        }

        private void BtnCloseAddDrawer_Click(object sender, RoutedEventArgs e)
        {
            InlineAddTaskDrawer.Visibility = Visibility.Collapsed;
        }

        private void FloaterHours_TextChanged(object sender, TextChangedEventArgs e)
        {
            // While locked the totals line is not recomputed as the user types.
            if (_isDateLocked) return;
            UpdateUIState();
        }

        private void BtnRemoveFloaterTask_Click(object sender, RoutedEventArgs e)
        {
            if (_isDateLocked)
            {
                return;
            }

            // The button's Tag carries its row. Rows locked by the server stay. Removal is local
            // only; no server call is made here.
            if (sender is Button btn && btn.Tag is TimesheetTaskItem task)
            {
                if (task.IsLocked)
                {
                    return;
                }
                _tasks.Remove(task);
                UpdateUIState();
            }
        }

        /// <summary>
        /// Builds a new list on every call, so no two callers share row objects. All entries use
        /// ProjectId 0 and ProjectCode "INTERNAL", which PopulateProjectsDropdown and
        /// PopulateFloaterTasks use to tell them apart from project tasks.
        /// </summary>
        private List<TimesheetTaskItem> GetStandardInternalTasks()
        {
            return new List<TimesheetTaskItem>
            {
                new TimesheetTaskItem 
                { 
                    // These ids are 9999900 or above, which FloaterStatus_SelectionChanged treats
                    // as local only.
                    TaskId = 9999991, 
                    ProjectId = 0, 
                    ProjectCode = "INTERNAL", 
                    ProjectName = "Internal Tasks", 
                    TaskTitle = "Internal meeting / discussion", 
                    Stage = "Internal", 
                    Category = "Internal" 
                },
                new TimesheetTaskItem 
                { 
                    TaskId = 9999993, 
                    ProjectId = 0, 
                    ProjectCode = "INTERNAL", 
                    ProjectName = "Internal Tasks", 
                    TaskTitle = "Leave / Time Off", 
                    Stage = "Internal", 
                    Category = "Internal" 
                },
                new TimesheetTaskItem 
                { 
                    TaskId = 9999902, 
                    ProjectId = 0, 
                    ProjectCode = "INTERNAL", 
                    ProjectName = "Internal Tasks", 
                    TaskTitle = "EDP", 
                    Stage = "Internal", 
                    Category = "Internal" 
                },
                new TimesheetTaskItem 
                { 
                    TaskId = 9999903, 
                    ProjectId = 0, 
                    ProjectCode = "INTERNAL", 
                    ProjectName = "Internal Tasks", 
                    TaskTitle = "IT", 
                    Stage = "Internal", 
                    Category = "Internal" 
                },
                new TimesheetTaskItem 
                { 
                    TaskId = 9999904, 
                    ProjectId = 0, 
                    ProjectCode = "INTERNAL", 
                    ProjectName = "Internal Tasks", 
                    TaskTitle = "Accounts", 
                    Stage = "Internal", 
                    Category = "Internal" 
                },
                new TimesheetTaskItem 
                { 
                    TaskId = 9999905, 
                    ProjectId = 0, 
                    ProjectCode = "INTERNAL", 
                    ProjectName = "Internal Tasks", 
                    TaskTitle = "Admin", 
                    Stage = "Internal", 
                    Category = "Internal" 
                },
                new TimesheetTaskItem 
                { 
                    TaskId = 9999907, 
                    ProjectId = 0, 
                    ProjectCode = "INTERNAL", 
                    ProjectName = "Internal Tasks", 
                    TaskTitle = "General", 
                    Stage = "Internal", 
                    Category = "Internal" 
                },
                new TimesheetTaskItem 
                { 
                    TaskId = 9999908, 
                    ProjectId = 0, 
                    ProjectCode = "INTERNAL", 
                    ProjectName = "Internal Tasks", 
                    TaskTitle = "BIM Development", 
                    Stage = "Internal", 
                    Category = "Internal" 
                },
                new TimesheetTaskItem 
                { 
                    TaskId = 9999909, 
                    ProjectId = 0, 
                    ProjectCode = "INTERNAL", 
                    ProjectName = "Internal Tasks", 
                    TaskTitle = "QMS", 
                    Stage = "Internal", 
                    Category = "Internal" 
                },
                new TimesheetTaskItem 
                { 
                    TaskId = 9999910, 
                    ProjectId = 0, 
                    ProjectCode = "INTERNAL", 
                    ProjectName = "Internal Tasks", 
                    TaskTitle = "HR", 
                    Stage = "Internal", 
                    Category = "Internal" 
                }
            };
        }

        /// <summary>
        /// Builds the project dropdown as: placeholder, "Internal Tasks", distinct project codes in
        /// sorted order, then the unlisted option. Codes P2, P1, P2 give [-- Select Project --,
        /// Internal Tasks, P1, P2, ⭐ Other Project (Unlisted)].
        /// </summary>
        private void PopulateProjectsDropdown()
        {
            var projectsList = new List<string> { "-- Select Project --", "Internal Tasks" };
            
            // Inject standard internal tasks if missing
            if (!_availableTasks.Any(t => t.ProjectCode == "INTERNAL"))
            {
                // The pool is replaced or cleared on every refresh, so this adds the standard
                // internal tasks at most once per load.
                _availableTasks.AddRange(GetStandardInternalTasks());
            }
            
            // Blank codes and internal rows are left out; Distinct is case-sensitive, so "p1" and
            // "P1" would both appear.
            var dynamicProjects = _availableTasks
                .Where(t => t.ProjectCode != "INTERNAL" && !string.IsNullOrWhiteSpace(t.ProjectCode))
                .Select(t => t.ProjectCode)
                .Distinct()
                .OrderBy(p => p)
                .ToList();
            
            projectsList.AddRange(dynamicProjects);
            // The unlisted option is always last, and CmbFloaterProject_SelectionChanged and
            // BtnConfirmAddFloaterTask_Click both test for this exact string.
            projectsList.Add("⭐ Other Project (Unlisted)");
            
            CmbFloaterProject.ItemsSource = projectsList;
            // The list always holds at least three fixed entries, so the placeholder is selected,
            // which hides the stage and task pickers and disables confirm through the selection
            // handler.
            if (projectsList.Count > 0)
            {
                CmbFloaterProject.SelectedIndex = 0;
            }
            
            // Clear/Reset unlisted fields
            UpdateFloaterUnlistedDepartments();
            // The unlisted form is reset after each refresh, so text typed before a reload is
            // discarded.
            TxtFloaterUnlistedProjectCode.Text = "";
            TxtFloaterUnlistedBlockName.Text = "";
            TxtFloaterUnlistedCustomDeliverable.Text = "";
            // The unlisted hours box starts at 8.0.
            TxtFloaterUnlistedHours.Text = "8.0";
            
            // Standard pickers visible and unlisted fields hidden, matching the placeholder
            // selection.
            if (PnlFloaterStandardStageTask != null) PnlFloaterStandardStageTask.Visibility = Visibility.Visible;
            if (PnlFloaterUnlistedFields != null) PnlFloaterUnlistedFields.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Fallback pharma catalog, used only when the server supplies neither a non-empty pharma
        /// catalog nor a non-empty generic catalog. Each stage list ends with "Other / Custom
        /// Deliverable", which shows the free-text box.
        /// </summary>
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

        // Default solar deliverable catalog
        private Dictionary<string, Dictionary<string, List<string>>> GetDefaultSolarCatalog()
        {
            // Fallback solar catalog, used when no non-empty solar catalog has been received. It
            // has the same department, stage and deliverables shape as the pharma one.
            return new Dictionary<string, Dictionary<string, List<string>>>
            {
                ["Solar - PV Design & Engineering"] = new Dictionary<string, List<string>>
                {
                    ["Feasibility & Yield Simulation"] = new List<string> { "PVSyst Generation & Energy Yield Assessment Report", "Solar Resource & Meteo Data Analysis (Meteonorm / NSRDB)", "Solar Shadow Analysis & 3D Near-Shading Study", "Site Survey, Topography & Solar Insolation Assessment", "Specific Yield (kWh/kWp) & PR Simulation Study", "Loss Tree & Degradation Analysis Report", "Other / Custom Deliverable" },
                    ["Concept & Basic Engineering"] = new List<string> { "Plant Capacity Sizing & Module-Inverter Sizing Ratio (DC/AC)", "Solar PV Array Layout & Pitch Optimization Drawing", "Preliminary Single Line Diagram (SLD) - DC Side", "Concept Design Basis Report (DBR) - Solar PV", "Module Technology Selection Matrix (Mono PERC, TOPCon, HJT)", "Other / Custom Deliverable" },
                    ["Detailed Engineering & Design"] = new List<string> { "Detailed DC Cable Sizing, Voltage Drop & Loss Calculation", "String Layout, Inverter Allocation & Interconnection Map", "DC Distribution Box (DCDB) / Array Junction Box (AJB) GA Drawing", "Module Mounting Structure (MMS) Array GA & Pitch Details", "Module Cleaning System (MCS) / Water Piping Layout Drawing", "Walkway, Pathway & Maintenance Access Layout", "String Monitoring & Combiner Box Scheme", "Other / Custom Deliverable" },
                    ["Procurement Support"] = new List<string> { "Solar PV Module Technical Specification & Datasheet", "String / Central Inverter Technical Specification", "Technical Bid Evaluation (TBE) - Modules & Inverters", "Vendor Document Review (VDR) - PV Equipment", "Bill of Quantities (BOQ) - DC System & Cables", "Other / Custom Deliverable" },
                    ["Site Support & Commissioning"] = new List<string> { "PV Array Pre-Commissioning Inspection & Punchlisting", "String Open Circuit Voltage (Voc) & Polarity Verification Log", "I-V Curve Tracing & Infrared Thermography Review", "As-Built PV Array Layout & String Mapping Drawing", "Performance Ratio (PR) Test Protocol & Acceptance Report", "Other / Custom Deliverable" }
                },
                ["Solar - Electrical & Grid Interconnection"] = new Dictionary<string, List<string>>
                {
                    ["Concept & Basic Engineering"] = new List<string> { "Overall Electrical Single Line Diagram (SLD)", "Grid Evacuation Feasibility & Voltage Level Study", "Power Evacuation & Interconnection Scheme (DISCOM / STU)", "Electrical Design Basis Report (DBR) - Solar Plant", "Other / Custom Deliverable" },
                    ["Detailed Engineering & Design"] = new List<string> { "HT / LT Transformer Sizing & Specification", "Inverter Duty Transformer (IDT) Sizing & Oil Sump Drawing", "HT Switchgear, VCB & Ring Main Unit (RMU) Engineering", "AC Power Cable Sizing, Trench & Route Layout Drawing", "Plant Earthing Grid Design & Step / Touch Potential Study", "Lightning Protection System (LPS) Calculation & ESE Layout", "Auxiliary Power Supply & Station Transformer Design", "HT / LT Metering Cubicle & Tariff Metering Scheme", "Fault Level & Short Circuit Study Calculation", "Other / Custom Deliverable" },
                    ["Statutory & Utility Approvals"] = new List<string> { "Chief Electrical Inspectorate (CEIG) Clearance Drawings", "State Transmission Utility (STU) Grid Connectivity Package", "Net Metering / Gross Metering Approval Application", "Relay Coordination & Protection Settings Study", "Other / Custom Deliverable" },
                    ["Procurement & Vendor Review"] = new List<string> { "Power Transformer & Switchgear Technical Specifications", "Technical Bid Evaluation (TBE) - Electrical Balance of System", "Vendor Drawing Review (VDR) - Inverters, Transformers & Panels", "Bill of Quantities (BOQ) - HT/LT Electrical & Cables", "Other / Custom Deliverable" },
                    ["Testing & Commissioning"] = new List<string> { "Transformer Oil Breakdown Voltage (BDV) & Tan Delta Review", "Relay Testing, CT/PT Ratio & Polarity Test Sign-off", "Grid Synchronisation & Anti-Islanding Protection Test", "As-Built Electrical SLD & Cable Schedule", "Other / Custom Deliverable" }
                },
                ["Solar - Civil, Structural & MMS"] = new Dictionary<string, List<string>>
                {
                    ["Geotechnical & Topography"] = new List<string> { "Geotechnical Soil Investigation & Borehole Analysis Report", "Contour Survey, Topographical Mapping & Grading Study", "Pull-Out Test & Pile Load Capacity Test Assessment", "Hydrological & Flood Risk Assessment Report", "Other / Custom Deliverable" },
                    ["Structural Engineering & Design"] = new List<string> { "Module Mounting Structure (MMS) Design Calculations (STAAD.Pro)", "Fixed Tilt / Seasonal Tilt / Single-Axis Tracker Structure GA", "MMS Foundation / Piling / Concrete Ballast Design Drawing", "Wind Tunnel Analysis & Aerodynamic Structural Review", "Inverter Foundation, Transformer Yard & Control Room Civil GA", "Internal Roads, Pathways & Boundary Fencing Design", "Plant Storm Water Drainage Network Design & Culvert Layout", "Other / Custom Deliverable" },
                    ["Procurement Support"] = new List<string> { "MMS Hot-Dip Galvanized / Galvalume Steel BOQ & Specification", "Fasteners, Clamps & Hardware Technical Specifications", "Civil & Structural Technical Bid Evaluation (TBE)", "Vendor Drawing Review - Structure Manufacturer", "Other / Custom Deliverable" },
                    ["Site Execution & Inspection"] = new List<string> { "MMS Alignment, Torque Verification & Pile Quality Inspection Report", "Civil Foundation Inspection & Concrete Cube Test Review", "Drainage & Road Gradient Pre-Monsoon Inspection Report", "As-Built Civil & Structural Layout Drawings", "Other / Custom Deliverable" }
                },
                ["Solar - SCADA, Automation & WMS"] = new Dictionary<string, List<string>>
                {
                    ["Engineering & Design"] = new List<string> { "Solar SCADA Architecture Drawing & Network Topology", "Weather Monitoring Station (WMS - Pyranometer, Cell Temp, Wind) Specs", "Inverter Monitoring & Plant Power Controller (PPC) Integration Scheme", "Fiber Optic Cable (OFC) Ring & Communication Cable Routing Layout", "Remote Telemetry Unit (RTU) & SLDC Data Telemetry Protocol Document", "ABT Meter & Energy Management System (EMS) Interface Drawing", "CCTV & Security Surveillance System Layout", "Other / Custom Deliverable" },
                    ["Testing & Commissioning"] = new List<string> { "SCADA Factory Acceptance Test (FAT) & Site Commissioning Protocol", "Real-Time Plant Performance Ratio (PR) Calculation Setup", "SLDC / RLDC Telemetry Link Verification & Data Streaming Sign-off", "As-Built Communication & SCADA Layout Drawing", "Other / Custom Deliverable" }
                },
                ["Solar - BESS & Energy Storage"] = new Dictionary<string, List<string>>
                {
                    ["Engineering & Design"] = new List<string> { "Battery Energy Storage System (BESS) Sizing & DoD Cycling Study", "Battery Container, Rack Layout & HVAC / Liquid Cooling Specs", "Power Conversion System (PCS) Bi-Directional Inverter Specs", "Battery Management System (BMS) & EMS Interface Architecture", "Clean Agent Fire Suppression & Thermal Runaway Mitigation Scheme", "BESS Grid Interconnection & Microgrid Islanding Control Scheme", "Other / Custom Deliverable" },
                    ["Testing & Commissioning"] = new List<string> { "Battery Capacity & Round-Trip Efficiency (RTE) Verification Protocol", "BESS Black Start & Islanding Mode Test", "BESS Safety & Environmental Compliance Checklist", "As-Built BESS Layout & Connection Drawing", "Other / Custom Deliverable" }
                },
                ["Solar - Project Management & Approvals"] = new Dictionary<string, List<string>>
                {
                    ["Planning & Permitting"] = new List<string> { "Master EPC Execution Schedule (L2/L3 Primavera/MS Project)", "Land Acquisition, Due Diligence & Solar Park Demarcation", "Forest / Environment / Pollution Control Board (CPCB/SPCB) NOC Clearance", "Aviation & Defence Height Clearance (NOC) Application", "PPA / Open Access Wheeling Agreement Technical Review", "Daily / Monthly Progress Report (DPR/MPR)", "Punch List Closeout & Handover Certificate to Client / O&M", "Other / Custom Deliverable" }
                }
            };
        }

        /// <summary>
        /// Picks the catalog for the current division. "SOLAR" uses the server's solar catalog when
        /// non-empty, else the built-in one. Any other value uses the server's pharma catalog, then
        /// the generic deliverables catalog, then the built-in pharma one. A stored catalog is
        /// returned without a copy, so callers only read it.
        /// </summary>
        private Dictionary<string, Dictionary<string, List<string>>> GetActiveCatalog()
        {
            if (_selectedDivision == "SOLAR")
            {
                if (_solarCatalog != null && _solarCatalog.Count > 0) return _solarCatalog;
                return GetDefaultSolarCatalog();
            }
            else
            {
                if (_pharmaCatalog != null && _pharmaCatalog.Count > 0) return _pharmaCatalog;
                if (_deliverablesCatalog != null && _deliverablesCatalog.Count > 0) return _deliverablesCatalog;
                return GetDefaultPharmaCatalog();
            }
        }

        private void RbFloaterDivision_Checked(object sender, RoutedEventArgs e)
        {
            // Shared by both radio buttons: the division is read from the solar button, so
            // anything other than solar checked means "PHARMA". The department list is then
            // rebuilt for the new division.
            _selectedDivision = (RbFloaterDivisionSolar?.IsChecked == true) ? "SOLAR" : "PHARMA";
            UpdateFloaterUnlistedDepartments();
        }

        private void UpdateFloaterUnlistedDepartments()
        {
            // Returns early if the combo does not exist yet, since Checked can fire while the XAML
            // is loading.
            if (CmbFloaterUnlistedDepartment == null) return;
            
            var catalog = GetActiveCatalog();
            // Departments are listed alphabetically, not in catalog order; the built-in pharma
            // catalog lists "Architectural", "Civil & Structural", "EMS & BMS", and so on.
            var departments = catalog.Keys.OrderBy(k => k).ToList();
            
            if (departments.Count == 0)
            {
                if (_selectedDivision == "SOLAR")
                {
                    departments = new List<string> { "Solar - PV Design & Engineering", "Solar - Electrical & Grid Interconnection", "Solar - Civil, Structural & MMS", "Solar - SCADA, Automation & WMS", "Solar - BESS & Energy Storage", "Solar - Project Management & Approvals" };
                }
                else
                {
                    departments = new List<string> { "Architectural", "Civil & Structural", "Electrical & ELVS", "HVAC", "Process & Piping" };
                }
            }
            
            CmbFloaterUnlistedDepartment.ItemsSource = departments;
            if (departments.Count > 0)
            {
                // Selecting the first department raises its SelectionChanged, which fills stages
                // and, through them, deliverables, so one call refreshes the whole chain.
                CmbFloaterUnlistedDepartment.SelectedIndex = 0;
            }
        }

        private void CmbFloaterUnlistedDepartment_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Returns early while the stage combo does not exist yet during loading.
            if (CmbFloaterUnlistedStage == null) return;
            
            var selectedDept = CmbFloaterUnlistedDepartment.SelectedItem as string;
            var stages = new List<string>();
            
            var catalog = GetActiveCatalog();
            
            // The department must match a catalog key exactly; stages come out alphabetically, so
            // "Basic Engineering" comes before "Detailed Engineering".
            if (!string.IsNullOrWhiteSpace(selectedDept) && catalog.TryGetValue(selectedDept, out var catalogStage))
            {
                stages = catalogStage.Keys.OrderBy(k => k).ToList();
            }
            
            // With no department selected, or one missing from the catalog, a fixed stage list for
            // the division is shown instead.
            if (stages.Count == 0)
            {
                if (_selectedDivision == "SOLAR")
                {
                    stages = new List<string> { "Feasibility & Yield Simulation", "Concept & Basic Engineering", "Detailed Engineering & Design", "Procurement Support", "Site Support & Commissioning" };
                }
                else
                {
                    stages = new List<string> { "Concept Design", "Basic Engineering", "Detailed Engineering", "GFC & GA Approval", "Procurement Support", "General Engineering" };
                }
            }
            
            CmbFloaterUnlistedStage.ItemsSource = stages;
            if (stages.Count > 0)
            {
                // Selecting the first stage raises the stage handler, which fills deliverables.
                CmbFloaterUnlistedStage.SelectedIndex = 0;
            }
        }

        private void CmbFloaterUnlistedStage_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Returns early while the deliverable combo does not exist yet during loading.
            if (CmbFloaterUnlistedDeliverable == null) return;
            
            var selectedDept = CmbFloaterUnlistedDepartment.SelectedItem as string;
            var selectedStage = CmbFloaterUnlistedStage.SelectedItem as string;
            var deliverables = new List<string>();
            
            var catalog = GetActiveCatalog();
            
            // Both the department and the stage must resolve in the active catalog; otherwise the
            // generic list below is used.
            if (!string.IsNullOrWhiteSpace(selectedDept) && !string.IsNullOrWhiteSpace(selectedStage) &&
                catalog.TryGetValue(selectedDept, out var catalogStage) && 
                catalogStage.TryGetValue(selectedStage, out var list))
            {
                // Copied so that adding the custom option below never changes the stored catalog
                // list.
                deliverables = new List<string>(list);
            }
            
            if (deliverables.Count == 0)
            {
                // The generic list also serves a stage that exists but has an empty deliverables
                // list.
                deliverables = new List<string> { "General Layout & Drawing", "Design Calculations & Sizing", "Bill of Quantities (BOQ)", "Vendor Document Review", "General Deliverable Work", "Other / Custom Deliverable" };
            }
            
            // Makes sure the custom option is always offered, and only once, since the catalog
            // lists already end with it.
            if (!deliverables.Contains("Other / Custom Deliverable"))
            {
                deliverables.Add("Other / Custom Deliverable");
            }
            
            CmbFloaterUnlistedDeliverable.ItemsSource = deliverables;
            if (deliverables.Count > 0)
            {
                CmbFloaterUnlistedDeliverable.SelectedIndex = 0;
            }
        }

        private void CmbFloaterUnlistedDeliverable_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var selectedDeliverable = CmbFloaterUnlistedDeliverable.SelectedItem as string;
            if (PnlFloaterUnlistedCustomDeliverable != null)
            {
                // The free-text box appears only for that exact option string, the same one
                // BtnConfirmAddFloaterTask_Click replaces with the typed text.
                PnlFloaterUnlistedCustomDeliverable.Visibility = selectedDeliverable == "Other / Custom Deliverable" ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Three modes: the placeholder hides the stage and task pickers; the unlisted option swaps
        /// in the free-form fields; any other entry shows stages and tasks drawn from the pool.
        /// </summary>
        private void CmbFloaterProject_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var selectedProject = CmbFloaterProject.SelectedItem as string;
            
            if (selectedProject == null || selectedProject == "-- Select Project --")
            {
                if (PnlFloaterStandardStageTask != null) PnlFloaterStandardStageTask.Visibility = Visibility.Visible;
                if (PnlFloaterUnlistedFields != null) PnlFloaterUnlistedFields.Visibility = Visibility.Collapsed;
                LblFloaterStage.Visibility = Visibility.Collapsed;
                CmbFloaterStage.Visibility = Visibility.Collapsed;
                LblFloaterTask.Visibility = Visibility.Collapsed;
                CmbFloaterTask.Visibility = Visibility.Collapsed;
                // With nothing chosen, confirm stays disabled so no empty row can be added.
                BtnConfirmAddFloaterTask.IsEnabled = false;
                return;
            }

            if (selectedProject == "⭐ Other Project (Unlisted)")
            {
                if (PnlFloaterStandardStageTask != null) PnlFloaterStandardStageTask.Visibility = Visibility.Collapsed;
                if (PnlFloaterUnlistedFields != null) PnlFloaterUnlistedFields.Visibility = Visibility.Visible;
                // Confirm is enabled at once for unlisted entries; the required fields are checked
                // on click instead.
                BtnConfirmAddFloaterTask.IsEnabled = true;
                TxtFloaterUnlistedProjectCode.Focus();
                return;
            }
            
            if (PnlFloaterStandardStageTask != null) PnlFloaterStandardStageTask.Visibility = Visibility.Visible;
            if (PnlFloaterUnlistedFields != null) PnlFloaterUnlistedFields.Visibility = Visibility.Collapsed;
            
            if (selectedProject == "Internal Tasks")
            {
                LblFloaterStage.Visibility = Visibility.Visible;
                // Internal tasks have the single stage "Internal", and PopulateFloaterTasks
                // ignores the stage for them.
                CmbFloaterStage.ItemsSource = new List<string> { "Internal" };
                CmbFloaterStage.Visibility = Visibility.Visible;
                CmbFloaterStage.SelectedIndex = 0;
                
                PopulateFloaterTasks("Internal Tasks", "Internal");
                return;
            }
            
            var projectCode = selectedProject.Trim();
            // Distinct stages of the project's tasks, with a blank stage shown as "General":
            // "Detailed", "" and "Basic" give [Basic, Detailed, General].
            var stages = _availableTasks
                .Where(t => t.ProjectCode == projectCode)
                .Select(t => string.IsNullOrWhiteSpace(t.Stage) ? "General" : t.Stage)
                .Distinct()
                .OrderBy(s => s)
                .ToList();
            
            if (stages.Count == 0)
            {
                // A project with no tasks in the pool still gets one stage, so the task picker can
                // offer the generic rows.
                stages.Add("General");
            }

            LblFloaterStage.Visibility = Visibility.Visible;
            CmbFloaterStage.ItemsSource = stages;
            CmbFloaterStage.Visibility = Visibility.Visible;
            // Setting the index usually raises CmbFloaterStage_SelectionChanged as well; the
            // explicit call below makes sure the tasks match the first stage even if no event
            // fires, and a second run just rebuilds the same list.
            CmbFloaterStage.SelectedIndex = 0;
            
            PopulateFloaterTasks(projectCode, stages[0]);
        }

        private void CmbFloaterStage_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var selectedStage = CmbFloaterStage.SelectedItem as string;
            if (selectedStage == null) return;
            var selectedProject = CmbFloaterProject.SelectedItem as string;
            if (selectedProject == null || selectedProject == "-- Select Project --") return;
            
            // Uses the same trimmed project code as the project handler, so both paths filter the
            // same way.
            PopulateFloaterTasks(selectedProject.Trim(), selectedStage);
        }

        /// <summary>
        /// Builds the task choices for one project and stage and selects the first, which enables
        /// confirm through CmbFloaterTask_SelectionChanged.
        /// </summary>
        private void PopulateFloaterTasks(string projectCode, string selectedStage)
        {
            var filteredTasks = new List<TimesheetTaskItem>();
            
            if (projectCode == "Internal Tasks")
            {
                // Internal mode takes every pool row coded "INTERNAL" or with ProjectId 0, so a
                // server task with ProjectId 0 appears here whatever its code; the stage argument
                // is not used.
                var dynamicInternalTasks = _availableTasks
                    .Where(t => t.ProjectCode == "INTERNAL" || t.ProjectId == 0)
                    .OrderBy(t => t.DisplayTitle)
                    .ToList();
                
                // Fallback for an empty result, although PopulateProjectsDropdown normally has
                // already put the standard list into the pool.
                if (!dynamicInternalTasks.Any())
                {
                    dynamicInternalTasks = GetStandardInternalTasks();
                }
                
                filteredTasks.AddRange(dynamicInternalTasks);
            }
            else
            {
                var localMatch = _availableTasks.FirstOrDefault(t => t.ProjectCode == projectCode);
                // The project id and name come from the first pool row with this code; with none,
                // the id is 0 and the name is the code itself.
                int projId = localMatch?.ProjectId ?? 0;
                string projName = localMatch?.ProjectName ?? projectCode;

                // Two generic rows, "Project Meeting" and "Coordination", always come first with
                // TaskId 0, so a project with no matching tasks can still be logged.
                filteredTasks.Add(new TimesheetTaskItem
                {
                    TaskId = 0,
                    ProjectId = projId,
                    ProjectCode = projectCode,
                    ProjectName = projName,
                    TaskTitle = "Project Meeting",
                    Category = selectedStage,
                    Stage = selectedStage,
                    SelectedReason = "Standard Work"
                });

                filteredTasks.Add(new TimesheetTaskItem
                {
                    TaskId = 0,
                    ProjectId = projId,
                    ProjectCode = projectCode,
                    ProjectName = projName,
                    TaskTitle = "Coordination",
                    Category = selectedStage,
                    Stage = selectedStage,
                    SelectedReason = "Standard Work"
                });

                // A task is listed if its stage or category equals the selected stage, if the
                // selected stage is "General", which shows the whole project, or if the task has
                // no stage. Choosing "Basic" therefore also lists tasks with a blank stage.
                var dynamicTasks = _availableTasks
                    .Where(t => t.ProjectCode == projectCode && (t.Stage == selectedStage || t.Category == selectedStage || selectedStage == "General" || string.IsNullOrWhiteSpace(t.Stage)))
                    .OrderBy(t => t.DisplayTitle)
                    .ToList();
                filteredTasks.AddRange(dynamicTasks);
            }

            LblFloaterTask.Visibility = Visibility.Visible;
            // The combo shows each item's DisplayTitle, which is also the sort key above.
            CmbFloaterTask.DisplayMemberPath = "DisplayTitle";
            CmbFloaterTask.ItemsSource = filteredTasks;
            CmbFloaterTask.Visibility = Visibility.Visible;
            
            if (filteredTasks.Any())
            {
                CmbFloaterTask.SelectedIndex = 0;
            }
        }

        private void CmbFloaterTask_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Confirm is enabled only while a task is selected, so the standard add path always
            // has an item to copy.
            BtnConfirmAddFloaterTask.IsEnabled = CmbFloaterTask.SelectedItem != null;
        }

        private void BtnConfirmAddFloaterTask_Click(object sender, RoutedEventArgs e)
        {
            // The unlisted path checks the project dropdown's selection, not the task picker, so
            // it works even while the task picker is hidden.
            if ((CmbFloaterProject.SelectedItem as string) == "⭐ Other Project (Unlisted)")
            {
                // The code is trimmed and upper-cased: " p-12 " becomes "P-12".
                var pCode = (TxtFloaterUnlistedProjectCode.Text ?? "").Trim().ToUpper();
                var pBlock = (TxtFloaterUnlistedBlockName.Text ?? "").Trim();
                var pDept = (CmbFloaterUnlistedDepartment.SelectedItem as string ?? "").Trim();
                // Stage and deliverable fall back to fixed text when nothing is selected.
                var pStage = (CmbFloaterUnlistedStage.SelectedItem as string ?? "General Engineering").Trim();
                var pDeliverable = (CmbFloaterUnlistedDeliverable.SelectedItem as string ?? "General Deliverable Work").Trim();
                
                // The custom option is replaced by the typed text; a blank box becomes "Custom
                // Deliverable Work", so the deliverable is never empty.
                if (pDeliverable == "Other / Custom Deliverable")
                {
                    pDeliverable = (TxtFloaterUnlistedCustomDeliverable.Text ?? "").Trim();
                    if (string.IsNullOrWhiteSpace(pDeliverable))
                    {
                        pDeliverable = "Custom Deliverable Work";
                    }
                }
                
                // The checks run in order: code, then block, then department. The first failure
                // shows a warning, focuses that field and stops.
                if (string.IsNullOrWhiteSpace(pCode))
                {
                    System.Windows.MessageBox.Show(
                        "Please enter the Project No. or Code.",
                        "Project Required",
                        System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                    TxtFloaterUnlistedProjectCode.Focus();
                    return;
                }
                
                if (string.IsNullOrWhiteSpace(pBlock))
                {
                    System.Windows.MessageBox.Show(
                        "Please enter the Block Name (e.g. B01 or Administration Block).",
                        "Block Required",
                        System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                    TxtFloaterUnlistedBlockName.Focus();
                    return;
                }

                if (string.IsNullOrWhiteSpace(pDept))
                {
                    System.Windows.MessageBox.Show(
                        "Please select a Department.",
                        "Department Required",
                        System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                    CmbFloaterUnlistedDepartment.Focus();
                    return;
                }
                
                double hrs = 0;
                // Blank hours are accepted as 0, since TryParse fails and leaves hrs at 0; text
                // such as "abc" is rejected; "7.5" parses under the current culture.
                if (!double.TryParse(TxtFloaterUnlistedHours.Text, out hrs) && !string.IsNullOrWhiteSpace(TxtFloaterUnlistedHours.Text))
                {
                    System.Windows.MessageBox.Show(
                        "Please enter the hours as a number.",
                        "Invalid Hours",
                        System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                    TxtFloaterUnlistedHours.Focus();
                    return;
                }

                // The title is built as prefix, block, " • ", deliverable: solar, "B01" and
                // "As-Built PV Array Layout & String Mapping Drawing" give "[Solar] B01 • As-Built
                // PV Array Layout & String Mapping Drawing"; pharma adds no prefix.
                var prefix = _selectedDivision == "SOLAR" ? "[Solar] " : "";
                var displayTitle = $"{prefix}{pBlock} • {pDeliverable}";
                
                // A duplicate is the same code and title ignoring case, so "p-12" and "P-12" with
                // the same block and deliverable count as one row.
                if (_tasks.FirstOrDefault(t => 
                    t.ProjectCode.Equals(pCode, StringComparison.OrdinalIgnoreCase) && 
                    t.TaskTitle.Equals(displayTitle, StringComparison.OrdinalIgnoreCase)) != null)
                {
                    System.Windows.MessageBox.Show(
                        "This unlisted project task is already in today's task list.",
                        "Task Exists",
                        System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                    // A duplicate closes the form without adding anything; the existing row keeps
                    // its hours.
                    InlineAddTaskDrawer.Visibility = Visibility.Collapsed;
                    return;
                }

                var isSolar = _selectedDivision == "SOLAR";
                // Unlisted rows carry TaskId 0 and IsOtherProject true, plus the block, stage and
                // deliverable, for the save payload. Unlike listed tasks, the hours typed in the
                // form go straight into InputHours. Category is "Solar Engineering" for solar and
                // the stage otherwise.
                var newUnlisted = new TimesheetTaskItem
                {
                    TaskId = 0,
                    ProjectId = 0,
                    Division = _selectedDivision,
                    TaskTitle = displayTitle,
                    ProjectName = pCode,
                    ProjectCode = pCode,
                    BlockName = pBlock,
                    Stage = pStage,
                    Deliverable = pDeliverable,
                    Category = isSolar ? "Solar Engineering" : pStage,
                    IsOtherProject = true,
                    AllocatedHours = 0,
                    LoggedHours = 0,
                    InputHours = hrs,
                    SelectedReason = "Standard Work",
                    IsAllocated = false
                };
                
                // The row exists only locally until a save sends it.
                _tasks.Add(newUnlisted);
                UpdateUIState();
                InlineAddTaskDrawer.Visibility = Visibility.Collapsed;
                return;
            }
            
            if (CmbFloaterTask.SelectedItem is TimesheetTaskItem selectedTask)
            {
                // Duplicates match on id, project and title together, because the generic rows all
                // share TaskId 0 and differ only in title and project.
                var existing = _tasks.FirstOrDefault(t => t.TaskId == selectedTask.TaskId && t.ProjectId == selectedTask.ProjectId && t.TaskTitle == selectedTask.TaskTitle);
                if (existing != null)
                {
                    System.Windows.MessageBox.Show(
                        "This task is already in today's task list.",
                        "Task Exists",
                        System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                    InlineAddTaskDrawer.Visibility = Visibility.Collapsed;
                    return;
                }

                // A new row is built instead of adding the picked item, so the pool's objects
                // never become bound rows. Hours start at 0, and an empty category falls back to
                // the stage.
                var newTask = new TimesheetTaskItem
                {
                    TaskId = selectedTask.TaskId,
                    ProjectId = selectedTask.ProjectId,
                    TaskTitle = selectedTask.TaskTitle,
                    ProjectName = selectedTask.ProjectName,
                    ProjectCode = selectedTask.ProjectCode,
                    Category = !string.IsNullOrWhiteSpace(selectedTask.Category) ? selectedTask.Category : selectedTask.Stage,
                    Stage = selectedTask.Stage,
                    AllocatedHours = selectedTask.AllocatedHours,
                    LoggedHours = 0,
                    InputHours = 0,
                    SelectedReason = null,
                    IsAllocated = selectedTask.IsAllocated
                };
                
                _tasks.Add(newTask);
                UpdateUIState();
                InlineAddTaskDrawer.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Saves one row, taken from the button's Tag, after checking hours and the reason.
        /// </summary>
        private async void BtnSaveTask_Click(object sender, RoutedEventArgs e)
        {
            if (_isDateLocked)
            {
                MessageBox.Show("Timesheet for today is locked. Modifications are disabled.", "Timesheet Locked", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            
            if (sender is Button btn && btn.Tag is TimesheetTaskItem task)
            {
                // Zero or negative hours are refused, so a row is never submitted empty.
                if (task.InputHours <= 0)
                {
                    MessageBox.Show("Please enter hours worked before saving.", "Invalid Hours", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                
                // A row that flags a required reason cannot be saved without one.
                if (task.RequiresReason && string.IsNullOrWhiteSpace(task.SelectedReason))
                {
                    MessageBox.Show($"Task '{task.TaskTitle}' exceeded its allocated hours ({task.AllocatedHours:F1}h).\n\nPlease select an exceed reason (Rework due to change by client / internal, Underestimation of time, or Correction of mistakes).", 
                        "Reason Required", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                
                // Passes a single-item list, so only this row is submitted and every other row's
                // typed values are carried across the reload afterwards.
                await ExecuteSaveAsync(new List<TimesheetTaskItem> { task });
            }
        }

        /// <summary>
        /// Saves every row that has hours, in one submission.
        /// </summary>
        private async void BtnSaveAllFloater_Click(object sender, RoutedEventArgs e)
        {
            if (_isDateLocked)
            {
                MessageBox.Show("Timesheet for today is locked. Modifications are disabled.", "Timesheet Locked", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            
            // Rows with 0 hours are skipped without a message; only rows with hours are submitted.
            var validTasks = _tasks.Where(t => t.InputHours > 0).ToList();
            if (!validTasks.Any())
            {
                MessageBox.Show("Please enter hours for at least one task.", "No Hours Entered", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            
            // If any submitted row lacks a required reason, nothing is saved.
            var missingReason = validTasks.Where(t => t.RequiresReason && string.IsNullOrWhiteSpace(t.SelectedReason)).ToList();
            if (missingReason.Any())
            {
                // Each row becomes "title (input vs allocated)", joined with "\n• "; the message
                // adds the first bullet, so two rows read "• A (9.0h vs 8.0h allocated)" on one
                // line and "• B ..." on the next.
                var names = string.Join("\n• ", missingReason.Select(t => $"{t.TaskTitle} ({t.InputHours:F1}h vs {t.AllocatedHours:F1}h allocated)"));
                MessageBox.Show($"Work reason is required for tasks exceeding allocated hours:\n\n• {names}\n\nPlease select one of the 3 reasons.", 
                    "Reason Required", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            
            await ExecuteSaveAsync(validTasks);
        }

        /// <summary>
        /// Maps rows to entries, submits them for _todayStr, then reloads and merges back rows that
        /// were not part of this save.
        /// </summary>
        private async Task ExecuteSaveAsync(List<TimesheetTaskItem> items)
        {
            // Without an employee it returns silently, without a message.
            if (_config.EmployeeId <= 0) return;
            // The lock is checked here as well as in both callers, so a submission never goes out
            // while the day is locked.
            if (_isDateLocked)
            {
                MessageBox.Show("Timesheet for today is locked. Modifications are disabled.", "Timesheet Locked", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            TxtDrawerStatus.Text = "Saving to SyraRex...";
            
            // A non-positive TaskId is sent as 0. Reason is the selected reason only when the row
            // requires one, and otherwise "Standard Work", even if the row holds another reason;
            // Description carries the same required reason or is empty.
            var entries = items.Select(t => new TimesheetEntryPayload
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
                Status = t.Status,
                Progress = t.Progress,
                Reason = t.RequiresReason && !string.IsNullOrWhiteSpace(t.SelectedReason) ? t.SelectedReason : "Standard Work",
                Description = t.RequiresReason && !string.IsNullOrWhiteSpace(t.SelectedReason) ? t.SelectedReason : ""
            }).ToList();

            // WorkDate is the date string as last set by a refresh or system event; it is not
            // recomputed at save time. This window never marks leave or a half day.
            var payload = new TimesheetSubmissionPayload
            {
                EmployeeId = _config.EmployeeId,
                WorkDate = _todayStr,
                Entries = entries,
                IsLeave = false,
                IsHalfDay = false
            };

            var (success, error) = await _api.SubmitTimesheetAsync(payload);
            if (success)
            {
                TxtDrawerStatus.Text = "✓ Saved!";
                // The toast totals the submitted rows only: 3.5 and 4.0 give "Successfully logged
                // 7.5 hours for today!".
                NotificationService.ShowSavedToast($"Successfully logged {items.Sum(i => i.InputHours):F1} hours for today!");
                // Rows not saved here keep their typed hours and reason, and added tasks stay, across the reload.
                var unsaved = _tasks.Where(t => !items.Contains(t)).ToList();
                // A half-second pause comes before the reload; the lines after it depend on the
                // reload having replaced _tasks.
                await Task.Delay(500);
                await RefreshTodayTasksAsync();
                foreach (var kept in unsaved)
                {
                    // A reloaded row matching on id, project and title gets back the typed hours
                    // and reason; unsaved rows with no match, such as new unlisted rows, are added
                    // back.
                    var reloaded = _tasks.FirstOrDefault(t => t.TaskId == kept.TaskId && t.ProjectId == kept.ProjectId && t.TaskTitle == kept.TaskTitle);
                    if (reloaded == null) _tasks.Add(kept);
                    else { reloaded.InputHours = kept.InputHours; reloaded.SelectedReason = kept.SelectedReason; }
                }
                // Totals are recomputed because the merge changed hours after the refresh's own
                // update.
                UpdateUIState();
            }
            else
            {
                // On failure the rows are left as they were, so the user can retry; the error
                // shows both in a dialog and in the status line.
                System.Windows.MessageBox.Show("Failed to save: " + error, "Save Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                TxtDrawerStatus.Text = error;
            }
        }

        /// <summary>
        /// Green with a cancel hint when exempt, grey otherwise. It is called from the load, the
        /// status-change event and the click handler.
        /// </summary>
        private void UpdateExemptionButtonVisual(bool isExempt)
        {
            if (isExempt)
            {
                BtnShutdownExemption.Foreground = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#10B981");
                BtnShutdownExemption.ToolTip = "✓ Exemption Active: PC will not auto-shutdown today (Click to Cancel)";
            }
            else
            {
                BtnShutdownExemption.Foreground = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#94A3B8");
                BtnShutdownExemption.ToolTip = "Exclude PC from Auto-Shutdown Today";
            }
        }

        private async void BtnShutdownExemption_Click(object sender, RoutedEventArgs e)
        {
            // The service may not exist yet; a toast tells the user instead of failing.
            if (App.ShutdownService == null)
            {
                NotificationService.ShowToast("SyraRex Agent", "Shutdown service is starting up...", "⏳", "OK");
                return;
            }

            // The button toggles: when already exempt it offers to cancel, otherwise it offers to
            // request an exemption for today.
            if (App.ShutdownService.IsExemptToday())
            {
                var result = System.Windows.MessageBox.Show(
                    "This PC is currently EXEMPTED from auto-shutdown for today.\n\nDo you want to CANCEL the exemption and RESUME idle auto-shutdown protection?",
                    "Cancel Auto-Shutdown Exemption",
                    System.Windows.MessageBoxButton.YesNo,
                    System.Windows.MessageBoxImage.Question);
                
                if (result == System.Windows.MessageBoxResult.Yes)
                {
                    // The reason text is passed to the service; the button changes only when the
                    // service reports success.
                    var (success, error) = await App.ShutdownService.RevokeExemptionForTodayAsync("User cancelled exemption via Floating Hub");
                    if (success)
                    {
                        // Updated directly on success, independent of whether the service also
                        // raises OnExemptionStatusChanged.
                        UpdateExemptionButtonVisual(false);
                        NotificationService.ShowToast("Exemption Cancelled", "✓ Auto-shutdown protection resumed.", "⚡", "OK");
                    }
                    else
                    {
                        System.Windows.MessageBox.Show("Could not cancel exemption:\n" + error, "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                    }
                }
                return;
            }

            // Requesting needs a Yes confirmation; No leaves everything unchanged.
            var confirmResult = System.Windows.MessageBox.Show(
                "Exclude this computer from auto-shutdown today?\n\nThis keeps your workstation running uninterrupted overnight or while unattended until tomorrow.",
                "Exclude From Auto-Shutdown",
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Question);

            if (confirmResult == System.Windows.MessageBoxResult.Yes)
            {
                // On failure the service's error text is shown in a warning, and the button keeps
                // its non-exempt look.
                var (success, error) = await App.ShutdownService.RequestExemptionForTodayAsync("User requested exemption via Floating Hub");
                if (success)
                {
                    UpdateExemptionButtonVisual(true);
                    NotificationService.ShowToast("Exemption Granted", "✓ PC will not auto-shutdown today.", "🛡️", "OK");
                }
                else
                {
                    System.Windows.MessageBox.Show("Could not request exemption:\n" + error, "Exemption Failed", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                }
            }
        }
    }
}
