/*
 * Drives the window where the signed-in employee logs today's hours per task. On load it fetches
 * timesheet status and unfilled tasks in parallel, refills the bound _tasks collection and records
 * whether the day or week is locked; that flag gates the editing handlers. An add-task modal
 * builds cascading project → stage → task choices from _availableTasks. For an unlisted project it
 * offers department → stage → deliverable choices from the active division's catalog, taken from
 * the server or from built-in defaults. Saving posts the chosen rows and reloads, then merges back
 * rows that were not part of the save.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SyraRex.DesktopAgent.Models;
using SyraRex.DesktopAgent.Services;

namespace SyraRex.DesktopAgent.Views
{
    public partial class TodayTasksWindow : Window
    {
        private readonly ApiService _api;
        private readonly LocalAgentConfig _config;
        /// <summary>
        /// Rows shown on screen. It is bound once in the constructor, so it is cleared and refilled
        /// in place; assigning a new collection would leave the list showing the old one.
        /// </summary>
        private System.Collections.ObjectModel.ObservableCollection<TimesheetTaskItem> _tasks = new();
        /// <summary>
        /// Tasks the server offers for adding. PopulateProjectDropdown may append the built-in
        /// internal tasks, and each load clears it before refilling.
        /// </summary>
        private List<TimesheetTaskItem> _availableTasks = new();
        /// <summary>
        /// Department → stage → deliverable lists from the server. Each one is kept from the last
        /// response that supplied it, and GetActiveCatalog uses built-in defaults when one is null
        /// or empty.
        /// </summary>
        private Dictionary<string, Dictionary<string, List<string>>>? _deliverablesCatalog;
        private Dictionary<string, Dictionary<string, List<string>>>? _pharmaCatalog;
        private Dictionary<string, Dictionary<string, List<string>>>? _solarCatalog;
        /// <summary>
        /// Chooses which catalog GetActiveCatalog returns and tags unlisted tasks. A server default
        /// is stored upper-cased as received, so any value other than "SOLAR" is treated as the
        /// pharma side by the catalog lookup.
        /// </summary>
        private string _selectedDivision = "PHARMA";

        /// <summary>
        /// ISO date sent to the API. It is recomputed on each load, so a window left open past
        /// midnight queries the new day.
        /// </summary>
        private string _todayStr = DateTime.Today.ToString("yyyy-MM-dd");
        /// <summary>
        /// Recomputed on each load from the lock flags of both responses. When it is true, the
        /// edit, add, remove and save handlers return early.
        /// </summary>
        private bool _isDateLocked = false;
        private bool _allowUnlistedProjects = true;

        /// <summary>
        /// The config instance loaded here is the one an employee switch later mutates, and every
        /// load reads the employee id from it.
        /// </summary>
        public TodayTasksWindow()
        {
            InitializeComponent();
            _config = LocalStorageService.LoadConfig();
            _api = new ApiService(_config.ApiBaseUrl);
            
            // Binds the collection before any load, so later Clear and Add calls update the list
            // directly.
            TodayTasksItemsControl.ItemsSource = _tasks;
        }

        /// <summary>
        /// Subscribes to the app-wide switch event and unsubscribes on Closed, so later switches no
        /// longer reload a closed window. The handler copies the new identity into _config before
        /// reloading because LoadTodayTasksAsync reads the employee id from there.
        /// </summary>
        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            TxtTodayDate.Text = DateTime.Now.ToString("ddd, dd MMM yyyy");
            Action<EmployeeProfile> onEmployeeSwitched = async (EmployeeProfile emp) =>
            {
                _config.EmployeeId = emp.Id;
                _config.EmployeeCode = emp.EmployeeCode;
                _config.EmployeeName = emp.Name;
                await LoadTodayTasksAsync();
            };
            App.EmployeeSwitched += onEmployeeSwitched;
            Closed += (s, ev) => App.EmployeeSwitched -= onEmployeeSwitched;
            await LoadTodayTasksAsync();
        }

        private async Task LoadTodayTasksAsync()
        {
            // Nothing is loaded until an employee id is set.
            if (_config.EmployeeId <= 0) return;

            _todayStr = DateTime.Today.ToString("yyyy-MM-dd");
            TxtStatusMessage.Text = "Loading today's tasks & attendance...";
            
            var statusTask = _api.CheckTimesheetStatusAsync(_config.EmployeeId, _todayStr);
            var tasksTask = _api.GetUnfilledTasksAsync(_config.EmployeeId, _todayStr);
            // Both requests run at once; after WhenAll, the two awaits below only collect finished
            // results.
            await Task.WhenAll(statusTask, tasksTask);
            
            var statusRes = await statusTask;
            var res = await tasksTask;

            // Attendance fields change only when the status call returned attendance; otherwise
            // the previous values stay on screen.
            if (statusRes?.TodayAttendance != null)
            {
                TxtTodayClockIn.Text = statusRes.TodayAttendance.DisplayCheckIn;
                TxtTodayClockOut.Text = statusRes.TodayAttendance.DisplayCheckOut;
                TxtTodayAttendanceStatus.Text = statusRes.TodayAttendance.Status;

                // The status text gets one brush once a check-in time exists and another before
                // that.
                if (!string.IsNullOrWhiteSpace(statusRes.TodayAttendance.CheckIn))
                {
                    TxtTodayAttendanceStatus.Foreground = (Brush)new BrushConverter().ConvertFromString("#34D399")!;
                }
                else
                {
                    TxtTodayAttendanceStatus.Foreground = (Brush)new BrushConverter().ConvertFromString("#F59E0B")!;
                }
            }

            _tasks.Clear();
            _availableTasks.Clear();

            // A null response counts as unlocked, but either response can lock the day. For
            // example, a failed task call with status IsWeekLocked true still locks.
            _isDateLocked = res?.IsLocked == true || res?.IsWeekLocked == true || statusRes?.IsDateLocked == true || (statusRes?.IsWeekLocked ?? false);

            // If the task call failed, the list stays empty while the catalogs and division keep
            // their previous values.
            if (res != null)
            {
                _allowUnlistedProjects = res.AllowUnlistedProjects;
                if (res.DeliverablesCatalog != null)
                {
                    _deliverablesCatalog = res.DeliverablesCatalog;
                }
                if (res.PharmaCatalog != null)
                {
                    _pharmaCatalog = res.PharmaCatalog;
                }
                if (res.SolarCatalog != null)
                {
                    _solarCatalog = res.SolarCatalog;
                }
                // Any default other than "SOLAR" checks the pharma button.
                if (!string.IsNullOrWhiteSpace(res.DefaultDivision))
                {
                    _selectedDivision = res.DefaultDivision.ToUpperInvariant();
                    if (_selectedDivision == "SOLAR" && RbDivisionSolar != null)
                    {
                        RbDivisionSolar.IsChecked = true;
                    }
                    else if (RbDivisionPharma != null)
                    {
                        RbDivisionPharma.IsChecked = true;
                    }
                }
                
                if (res.AvailableTasks != null)
                {
                    _availableTasks = res.AvailableTasks;
                }

                // Server rows are adjusted before display: a day lock locks every row, the input
                // hours prefill from logged hours or else allocated hours, and a blank reason
                // takes the server reason or "Standard Work". For example, logged 0 and allocated
                // 3.5 puts 3.5 in the input.
                if (res?.Tasks != null && res.Tasks.Any())
                {
                    foreach (var t in res.Tasks)
                    {
                        t.IsLocked = _isDateLocked || t.IsLocked;
                        if (t.LoggedHours > 0)
                        {
                            t.InputHours = t.LoggedHours;
                        }
                        else if (t.AllocatedHours > 0)
                        {
                            t.InputHours = t.AllocatedHours;
                        }
                        if (string.IsNullOrWhiteSpace(t.SelectedReason))
                        {
                            t.SelectedReason = !string.IsNullOrWhiteSpace(t.Reason) ? t.Reason : "Standard Work";
                        }
                        _tasks.Add(t);
                    }
                }
            }

            // These also run when loading failed, which shows the empty panel and a 0.0 total.
            UpdateEmptyState();
            RecalculateTotalHours();

            TxtStatusMessage.Text = _isDateLocked
                ? "🔒 Today's timesheet is locked (Week/Day locked). View-only mode."
                : $"{_tasks.Count} task(s) active for today.";
        }

        /// <summary>
        /// Swaps the no-tasks panel and the scroller. It is called after every change to the number
        /// of rows: load, add, remove and save.
        /// </summary>
        private void UpdateEmptyState()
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
        /// Sums InputHours over all rows against a fixed 8-hour target. For example, 3.5 + 4 shows
        /// "7.5 / 8.0 hrs" with the short-of-target brush, and 8 or more switches to the other
        /// brush.
        /// </summary>
        private void RecalculateTotalHours()
        {
            double total = _tasks.Sum(t => t.InputHours);
            TxtTotalTodayLogged.Text = $"{total:F1} / 8.0 hrs";

            if (total >= 8)
            {
                TxtTotalTodayLogged.Foreground = (Brush)new BrushConverter().ConvertFromString("#34D399")!;
            }
            else
            {
                TxtTotalTodayLogged.Foreground = (Brush)new BrushConverter().ConvertFromString("#F59E0B")!;
            }
        }

        private void HoursTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // While locked, the total stays as loaded.
            if (_isDateLocked) return;
            RecalculateTotalHours();
        }

        /// <summary>
        /// Only rows with a positive task id are handled. A non-string selection keeps the row's
        /// current status, and an empty status is ignored.
        /// </summary>
        private async void StatusComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isDateLocked) return;

            if (sender is ComboBox cb && cb.DataContext is TimesheetTaskItem t && t.TaskId > 0)
            {
                string? newStatus = cb.SelectedItem as string ?? t.Status;
                if (string.IsNullOrEmpty(newStatus)) return;
                t.Status = newStatus;

                // The status is sent to the server only for ids below 9999900. This excludes the
                // built-in internal task ids, which all sit at or above that value.
                if (t.TaskId > 0 && t.TaskId < 9999900)
                {
                    if (_config.EmployeeId > 0)
                    {
                        await _api.UpdateTaskStatusAsync(t.TaskId, newStatus);
                    }
                }
            }
        }

        private void BtnSwitchAccount_Click(object sender, RoutedEventArgs e)
        {
            App.PromptSwitchAccount();
        }

        /// <summary>
        /// Removes the row held in the button's Tag unless the day or the row is locked. No server
        /// call is made, so a removed server row returns on the next load.
        /// </summary>
        private void BtnRemoveTask_Click(object sender, RoutedEventArgs e)
        {
            if (_isDateLocked) return;

            if (sender is Button btn && btn.Tag is TimesheetTaskItem t)
            {
                if (t.IsLocked) return;
                _tasks.Remove(t);
                UpdateEmptyState();
                RecalculateTotalHours();
            }
        }

        /// <summary>
        /// Builds a fresh list of fixed internal tasks on each call, all with project id 0 and code
        /// "INTERNAL".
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
        /// Refuses to open the modal when locked. Otherwise it resets every modal field before
        /// showing it.
        /// </summary>
        private void BtnAddTask_Click(object sender, RoutedEventArgs e)
        {
            if (_isDateLocked)
            {
                MessageBox.Show("Timesheet for today is part of a locked submission. Adding tasks is disabled.", "Timesheet Locked", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            PopulateProjectDropdown();
            AddTaskModal.Visibility = Visibility.Visible;
        }

        private void BtnCloseAddTaskModal_Click(object sender, RoutedEventArgs e)
        {
            AddTaskModal.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Built-in pharma fallback, used by GetActiveCatalog only when neither the server pharma
        /// catalog nor the general deliverables catalog has entries. Every stage list ends with the
        /// "Other / Custom Deliverable" entry, which reveals the free-text field.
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

        /// <summary>
        /// Built-in solar fallback, used when the server solar catalog is null or empty. Like the
        /// pharma default, every stage list ends with "Other / Custom Deliverable".
        /// </summary>
        private Dictionary<string, Dictionary<string, List<string>>> GetDefaultSolarCatalog()
        {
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
                    ["Statutory & Utility Approvals"] = new List<string> { "CEIG / Electrical Inspectorate Drawing Submission Package", "DISCOM / STU Grid Connectivity & Synchronization Application", "Net Metering / Gross Metering Approval Documentation", "Protection Coordination Study & Relay Setting Calculation", "Safety Equipment, Danger Plate & Anti-Climbing Device Layout", "Other / Custom Deliverable" },
                    ["Procurement Support"] = new List<string> { "Technical Specification & BOQ - Inverter Duty Transformers", "Technical Specification & BOQ - HT Switchgear & Panels", "Technical Specification & BOQ - AC HT/LT Cables & Terminations", "Technical Bid Evaluation (TBE) - Electrical Packages", "Vendor Drawing Review (VDR) - Electrical Balance of Plant", "Other / Custom Deliverable" },
                    ["Testing & Commissioning"] = new List<string> { "Hi-Pot & Insulation Resistance (Megger) Testing Protocol", "Transformer Pre-Commissioning & Oil Breakdown Voltage (BDV) Test", "Synchronization, Reverse Power & Anti-Islanding Protection Test", "Grid Charging, Commercial Operation Date (COD) Sign-off Document", "As-Built Electrical SLD & Cable Routing Drawing", "Other / Custom Deliverable" }
                },
                ["Solar - Civil, Structural & MMS"] = new Dictionary<string, List<string>>
                {
                    ["Concept & Basic Engineering"] = new List<string> { "Geotechnical Investigation & Soil Borelog Evaluation Report", "Pull-Out Test (Vertical, Lateral & Compression) Protocol & Report", "Structural Design Basis Report (DBR) - Solar Structures", "MMS Profile & Tilt Angle Optimization Study", "Wind Speed & Seismic Zone Structural Assessment", "Other / Custom Deliverable" },
                    ["Detailed Engineering & Design"] = new List<string> { "MMS Structural Analysis & STAAD.Pro Sizing Calculation", "Pile Foundation / Ground-Mount Concrete Ballast Design & Drawing", "Rooftop Sheet Load Bearing Calculation & Clamping Detail Drawing", "Main Control Room (MCR) & Inverter Shed Structural Drawings", "Plant Internal Roads, Pathways & Storm Water Drainage Layout", "Perimeter Fencing, Boundary Wall & Security Gate Layout Drawing", "Module Cleaning Water Storage Tank & Pump Foundation Design", "Other / Custom Deliverable" },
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
        /// For SOLAR it returns the server solar catalog, or else the built-in one. For any other
        /// division it returns the server pharma catalog, else the server deliverables catalog,
        /// else the built-in pharma one. Empty dictionaries count as absent.
        /// </summary>
        private Dictionary<string, Dictionary<string, List<string>>> GetActiveCatalog()
        {
            if (_selectedDivision == "SOLAR")
            {
                return (_solarCatalog != null && _solarCatalog.Count > 0) ? _solarCatalog : GetDefaultSolarCatalog();
            }
            return (_pharmaCatalog != null && _pharmaCatalog.Count > 0) ? _pharmaCatalog : (_deliverablesCatalog != null && _deliverablesCatalog.Count > 0 ? _deliverablesCatalog : GetDefaultPharmaCatalog());
        }

        private void RbDivision_Checked(object sender, RoutedEventArgs e)
        {
            // Reads the button states rather than the sender, so the division is SOLAR only while
            // that button is checked.
            _selectedDivision = (RbDivisionSolar?.IsChecked == true) ? "SOLAR" : "PHARMA";
            UpdateUnlistedDepartments();
        }

        /// <summary>
        /// Lists the active catalog's departments alphabetically and selects the first.
        /// </summary>
        private void UpdateUnlistedDepartments()
        {
            var activeCatalog = GetActiveCatalog();
            var depts = activeCatalog.Keys.OrderBy(k => k).ToList();
            if (depts.Count == 0)
            {
                depts = _selectedDivision == "SOLAR" ? new List<string> { "Solar - PV Design & Engineering", "Solar - Electrical & Grid Interconnection", "Solar - Civil, Structural & MMS" } : new List<string> { "Architectural", "Civil & Structural", "Electrical & ELVS", "HVAC", "Piping" };
            }
            CmbUnlistedDepartment.ItemsSource = depts;
            if (depts.Count > 0)
            {
                CmbUnlistedDepartment.SelectedIndex = 0;
            }
        }

        private void PopulateProjectDropdown()
        {
            var projectCodes = new List<string> { "-- Select Project --", "Internal Tasks" };
            
            // The built-in internal tasks are appended only when none with code "INTERNAL" exist.
            // They then stay in _availableTasks until the next load clears it, so repeated
            // openings do not add them twice.
            if (!_availableTasks.Any(t => t.ProjectCode == "INTERNAL"))
            {
                _availableTasks.AddRange(GetStandardInternalTasks());
            }

            // Blank and "INTERNAL" codes are left out. The placeholder, "Internal Tasks" and
            // unlisted-project strings here must match the comparisons in the project, stage and
            // confirm handlers.
            var actualProjects = _availableTasks
                .Where(t => t.ProjectCode != "INTERNAL" && !string.IsNullOrWhiteSpace(t.ProjectCode))
                .Select(t => t.ProjectCode)
                .Distinct()
                .OrderBy(p => p)
                .ToList();
            
            projectCodes.AddRange(actualProjects!);
            projectCodes.Add("⭐ Other Project (Unlisted)");

            CmbProjectFilter.ItemsSource = projectCodes;
            CmbProjectFilter.SelectedIndex = 0;

            // Stage and task choices stay disabled until a real project is picked.
            CmbStageFilter.ItemsSource = new List<string> { "-- Select Stage --" };
            CmbStageFilter.SelectedIndex = 0;
            CmbStageFilter.IsEnabled = false;

            CmbTaskFilter.ItemsSource = null;
            CmbTaskFilter.IsEnabled = false;

            // The unlisted-project fields are reset too, with hours prefilled as 8.0, even though
            // their panel starts hidden.
            UpdateUnlistedDepartments();
            TxtUnlistedProjectCode.Text = "";
            TxtUnlistedBlockName.Text = "";
            TxtUnlistedCustomDeliverable.Text = "";
            TxtUnlistedHours.Text = "8.0";

            PnlStandardCascadingFields.Visibility = Visibility.Visible;
            PnlUnlistedProjectFields.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Stages for the selected department come from the active catalog, sorted. When no
        /// department is selected or it is not in the catalog, a division-specific default list is
        /// used. The first stage is selected.
        /// </summary>
        private void CmbUnlistedDepartment_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var dept = CmbUnlistedDepartment.SelectedItem as string;
            var stages = new List<string>();
            
            var activeCatalog = GetActiveCatalog();
            if (!string.IsNullOrWhiteSpace(dept) && activeCatalog.TryGetValue(dept, out var stageDict))
            {
                stages = stageDict.Keys.OrderBy(k => k).ToList();
            }

            if (stages.Count == 0)
            {
                stages = _selectedDivision == "SOLAR" ? new List<string> { "Feasibility & Yield Simulation", "Concept & Basic Engineering", "Detailed Engineering & Design", "Procurement Support", "Site Support & Commissioning" } : new List<string> { "Concept Design", "Basic Engineering", "Detailed Engineering", "GFC & GA Approval", "Procurement Support", "General Engineering" };
            }

            CmbUnlistedStage.ItemsSource = stages;
            if (stages.Count > 0)
            {
                CmbUnlistedStage.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Deliverables for the department and stage pair are copied into a new list. Appending the
        /// custom entry therefore never alters the catalog itself.
        /// </summary>
        private void CmbUnlistedStage_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var dept = CmbUnlistedDepartment.SelectedItem as string;
            var stage = CmbUnlistedStage.SelectedItem as string;
            var deliverables = new List<string>();

            var activeCatalog = GetActiveCatalog();
            if (!string.IsNullOrWhiteSpace(dept) && !string.IsNullOrWhiteSpace(stage) && activeCatalog.TryGetValue(dept, out var stageDict))
            {
                if (stageDict.TryGetValue(stage, out var deliverableList))
                {
                    deliverables = new List<string>(deliverableList);
                }
            }

            // A generic list stands in when the pair is not found, and the custom entry is added
            // if it is absent. For example, a server stage listing only "Layout" becomes "Layout",
            // "Other / Custom Deliverable".
            if (deliverables.Count == 0)
            {
                deliverables = new List<string>
                {
                    "General Layout & Drawing",
                    "Design Calculations & Sizing",
                    "Bill of Quantities (BOQ)",
                    "Vendor Document Review",
                    "General Deliverable Work",
                    "Other / Custom Deliverable"
                };
            }

            if (!deliverables.Contains("Other / Custom Deliverable"))
            {
                deliverables.Add("Other / Custom Deliverable");
            }

            CmbUnlistedDeliverable.ItemsSource = deliverables;
            if (deliverables.Count > 0)
            {
                CmbUnlistedDeliverable.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Shows the free-text deliverable box only while the custom entry is selected.
        /// </summary>
        private void CmbUnlistedDeliverable_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var selected = CmbUnlistedDeliverable.SelectedItem as string;
            if (PnlUnlistedCustomDeliverable != null)
            {
                PnlUnlistedCustomDeliverable.Visibility = (selected == "Other / Custom Deliverable")
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// There are three outcomes. The placeholder resets and disables the stage and task
        /// choices. The unlisted entry swaps to the free-entry panel. Anything else shows the
        /// cascading panel and fills the stages.
        /// </summary>
        private void CmbProjectFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var selectedProj = CmbProjectFilter.SelectedItem as string;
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
                TxtUnlistedProjectCode.Focus();
                return;
            }

            PnlStandardCascadingFields.Visibility = Visibility.Visible;
            PnlUnlistedProjectFields.Visibility = Visibility.Collapsed;

            // Internal tasks get a single fixed "Internal" stage.
            if (selectedProj == "Internal Tasks")
            {
                CmbStageFilter.ItemsSource = new List<string> { "Internal" };
                CmbStageFilter.SelectedIndex = 0;
                CmbStageFilter.IsEnabled = true;
                PopulateTasksDropdown("Internal Tasks", "Internal");
                return;
            }

            string projCode = selectedProj.Trim();
            // A task's stage is its Stage, else its Category, else "General". For example, tasks
            // with Stage "Design", with only Category "Review", and with neither give the stages
            // "Design", "General", "Review".
            var stages = _availableTasks
                .Where(t => t.ProjectCode == projCode)
                .Select(t =>
                {
                    if (!string.IsNullOrWhiteSpace(t.Stage)) return t.Stage;
                    if (!string.IsNullOrWhiteSpace(t.Category)) return t.Category;
                    return "General";
                })
                .Distinct()
                .OrderBy(s => s)
                .ToList();

            if (!stages.Any()) stages.Add("General");

            CmbStageFilter.ItemsSource = stages;
            CmbStageFilter.SelectedIndex = 0;
            CmbStageFilter.IsEnabled = true;

            // Tasks for the first stage are filled straight away.
            PopulateTasksDropdown(selectedProj, stages[0]);
        }

        /// <summary>
        /// Placeholder selections are ignored, including the moment a reset puts the stage list
        /// back to its placeholder.
        /// </summary>
        private void CmbStageFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var selectedProj = CmbProjectFilter.SelectedItem as string;
            var selectedStage = CmbStageFilter.SelectedItem as string;

            if (string.IsNullOrEmpty(selectedProj) || selectedProj == "-- Select Project --") return;
            if (string.IsNullOrEmpty(selectedStage) || selectedStage == "-- Select Stage --") return;

            PopulateTasksDropdown(selectedProj, selectedStage);
        }

        /// <summary>
        /// "Internal Tasks" lists every available task with code "INTERNAL" or project id 0, and
        /// falls back to the built-in set. For a real project it first adds two entries, "Project
        /// Meeting" and "Coordination", both with task id 0. These take the project id and name
        /// from the first matching available task, or 0 and the code itself if none matches.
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

                if (!internalTasks.Any())
                {
                    internalTasks = GetStandardInternalTasks();
                }

                filteredTasks.AddRange(internalTasks);
            }
            else
            {
                string projCode = selectedProj.Trim();

                var existingProjTask = _availableTasks.FirstOrDefault(t => t.ProjectCode == projCode);
                int currentProjectId = existingProjTask?.ProjectId ?? 0;
                string projectName = existingProjTask?.ProjectName ?? projCode;

                // 1. Always inject Project Meeting
                filteredTasks.Add(new TimesheetTaskItem
                {
                    TaskId = 0,
                    ProjectId = currentProjectId,
                    ProjectCode = projCode,
                    ProjectName = projectName,
                    TaskTitle = "Project Meeting",
                    Category = selectedStage,
                    Stage = selectedStage,
                    SelectedReason = "Standard Work"
                });

                // 2. Always inject Coordination
                filteredTasks.Add(new TimesheetTaskItem
                {
                    TaskId = 0,
                    ProjectId = currentProjectId,
                    ProjectCode = projCode,
                    ProjectName = projectName,
                    TaskTitle = "Coordination",
                    Category = selectedStage,
                    Stage = selectedStage,
                    SelectedReason = "Standard Work"
                });

                // 3. Append tasks for the active stage
                var dynamicTasks = _availableTasks
                    .Where(t =>
                        t.ProjectCode == projCode &&
                        (t.Stage == selectedStage || t.Category == selectedStage || selectedStage == "General" || string.IsNullOrWhiteSpace(t.Stage))
                    )
                    .OrderBy(t => t.DisplayTitle)
                    .ToList();

                // Project tasks match when their Stage or Category equals the chosen stage, or
                // when they have no Stage; with the stage "General" every task of the project
                // matches. So a task with a blank Stage shows under every stage.
                filteredTasks.AddRange(dynamicTasks);
            }

            // Items show by DisplayTitle, and the first is preselected, so confirming adds it
            // unless the user picks another.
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
        /// Two paths depend on the project choice. The unlisted entry builds a task from the
        /// free-entry fields; anything else copies the selected task. Both paths reject a duplicate
        /// already in today's list and close the modal.
        /// </summary>
        private void BtnConfirmAddTask_Click(object sender, RoutedEventArgs e)
        {
            if (CmbProjectFilter.SelectedItem as string == "⭐ Other Project (Unlisted)")
            {
                // The code is upper-cased, so "ab12" and "AB12" name the same project.
                string code = (TxtUnlistedProjectCode.Text ?? "").Trim().ToUpper();
                string block = (TxtUnlistedBlockName.Text ?? "").Trim();
                string dept = (CmbUnlistedDepartment.SelectedItem as string ?? "").Trim();
                // These fallbacks apply only when no stage or deliverable is selected.
                string stage = (CmbUnlistedStage.SelectedItem as string ?? "General Engineering").Trim();
                string deliverable = (CmbUnlistedDeliverable.SelectedItem as string ?? "General Deliverable Work").Trim();

                // The custom entry is replaced by the typed text, or by a generic label if the
                // text is blank.
                if (deliverable == "Other / Custom Deliverable")
                {
                    deliverable = (TxtUnlistedCustomDeliverable.Text ?? "").Trim();
                    if (string.IsNullOrWhiteSpace(deliverable))
                    {
                        deliverable = "Custom Deliverable Work";
                    }
                }

                if (string.IsNullOrWhiteSpace(code))
                {
                    MessageBox.Show("Please enter the Project No. or Code.", "Project Required", MessageBoxButton.OK, MessageBoxImage.Warning);
                    TxtUnlistedProjectCode.Focus();
                    return;
                }
                if (string.IsNullOrWhiteSpace(block))
                {
                    MessageBox.Show("Please enter the Block Name (e.g. B01 or Administration Block).", "Block Required", MessageBoxButton.OK, MessageBoxImage.Warning);
                    TxtUnlistedBlockName.Focus();
                    return;
                }
                if (string.IsNullOrWhiteSpace(dept))
                {
                    MessageBox.Show("Please select a Department.", "Department Required", MessageBoxButton.OK, MessageBoxImage.Warning);
                    CmbUnlistedDepartment.Focus();
                    return;
                }

                double parsedHours = 0;
                // Blank hours give 0 without a warning; such a row is then skipped by Save all and
                // rejected by the single save. Only non-blank text that is not a number is
                // rejected. Parsing uses the current culture.
                if (!double.TryParse(TxtUnlistedHours.Text, out parsedHours) && !string.IsNullOrWhiteSpace(TxtUnlistedHours.Text))
                {
                    MessageBox.Show("Please enter the hours as a number.", "Invalid Hours", MessageBoxButton.OK, MessageBoxImage.Warning);
                    TxtUnlistedHours.Focus();
                    return;
                }

                bool isSolar = _selectedDivision == "SOLAR";
                // The title joins block and deliverable and gets the prefix "[Solar] " in the
                // solar division. For example, block "B01" with "Piping GA" gives "B01 • Piping
                // GA".
                string displayTitle = isSolar ? "[Solar] " + block + " • " + deliverable : block + " • " + deliverable;

                // The code together with this title is the duplicate key, compared ignoring case.
                if (_tasks.FirstOrDefault(t => t.ProjectCode.Equals(code, StringComparison.OrdinalIgnoreCase) && t.TaskTitle.Equals(displayTitle, StringComparison.OrdinalIgnoreCase)) != null)
                {
                    MessageBox.Show("This unlisted project task is already in today's task list.", "Task Exists", MessageBoxButton.OK, MessageBoxImage.Information);
                    AddTaskModal.Visibility = Visibility.Collapsed;
                    return;
                }

                // Unlisted tasks carry ids of 0 and IsOtherProject, so the server identifies them
                // by code, block, stage and deliverable.
                var unlistedTask = new TimesheetTaskItem
                {
                    TaskId = 0,
                    ProjectId = 0,
                    Division = _selectedDivision,
                    TaskTitle = displayTitle,
                    ProjectName = code,
                    ProjectCode = code,
                    BlockName = block,
                    Stage = stage,
                    Deliverable = deliverable,
                    Category = isSolar ? "Solar Engineering" : stage,
                    IsOtherProject = true,
                    AllocatedHours = 0,
                    LoggedHours = 0,
                    InputHours = parsedHours,
                    SelectedReason = "Standard Work",
                    IsAllocated = false
                };

                _tasks.Add(unlistedTask);
                UpdateEmptyState();
                RecalculateTotalHours();
                AddTaskModal.Visibility = Visibility.Collapsed;
                return;
            }

            // A copy is added rather than the offered item, with hours and reason cleared. Editing
            // the row therefore never changes _availableTasks.
            if (CmbTaskFilter.SelectedItem is TimesheetTaskItem selectedTask)
            {
                // Task id, project id and title are compared together because the two added
                // project entries share task id 0 and differ only by title.
                if (_tasks.FirstOrDefault(t => t.TaskId == selectedTask.TaskId && t.ProjectId == selectedTask.ProjectId && t.TaskTitle == selectedTask.TaskTitle) != null)
                {
                    MessageBox.Show("This task is already in today's task list.", "Task Exists", MessageBoxButton.OK, MessageBoxImage.Information);
                    AddTaskModal.Visibility = Visibility.Collapsed;
                    return;
                }

                var newItem = new TimesheetTaskItem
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

                _tasks.Add(newItem);
                UpdateEmptyState();
                RecalculateTotalHours();
                AddTaskModal.Visibility = Visibility.Collapsed;
            }
            else
            {
                MessageBox.Show("Please select a task from the list.", "No Task Selected", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Validates one row: hours must be positive, and a row whose RequiresReason is true needs
        /// a reason before it goes through SaveEntriesAsync.
        /// </summary>
        private async void BtnSaveSingleTask_Click(object sender, RoutedEventArgs e)
        {
            if (_isDateLocked)
            {
                MessageBox.Show("Timesheet for today is locked. Modifications are disabled.", "Timesheet Locked", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (sender is Button btn && btn.Tag is TimesheetTaskItem t)
            {
                if (t.InputHours <= 0)
                {
                    MessageBox.Show("Please enter hours worked before saving.", "Invalid Hours", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                if (t.RequiresReason && string.IsNullOrWhiteSpace(t.SelectedReason))
                {
                    MessageBox.Show($"This task exceeded its allocated hours ({t.AllocatedHours:F1}h).\n\nPlease select an exceed reason (Rework due to change by client / internal, Underestimation of time, or Correction of mistakes).", "Reason Required", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                await SaveEntriesAsync(new List<TimesheetTaskItem> { t });
            }
        }

        private async void BtnSaveAll_Click(object sender, RoutedEventArgs e)
        {
            if (_isDateLocked)
            {
                MessageBox.Show("Timesheet for today is locked. Modifications are disabled.", "Timesheet Locked", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Only rows with positive hours are saved; the others are left out of the request.
            var itemsToSave = _tasks.Where(t => t.InputHours > 0).ToList();
            if (!itemsToSave.Any())
            {
                MessageBox.Show("Please enter hours for at least one task.", "No Hours Entered", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // One row that needs a reason and lacks one blocks the whole save. The message lists
            // each such row, e.g. "• Piping (5.0h vs 3.0h allocated)".
            var missingReasons = itemsToSave.Where(t => t.RequiresReason && string.IsNullOrWhiteSpace(t.SelectedReason)).ToList();
            if (missingReasons.Any())
            {
                string names = string.Join("\n• ", missingReasons.Select(t => $"{t.TaskTitle} ({t.InputHours:F1}h vs {t.AllocatedHours:F1}h allocated)"));
                MessageBox.Show($"Work reason is required for tasks exceeding allocated hours:\n\n• {names}\n\nPlease select one of the 3 reasons.", "Reason Required", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            await SaveEntriesAsync(itemsToSave);
        }

        /// <summary>
        /// Repeats the employee and lock checks because both save buttons lead here. All rows go
        /// out as one timesheet for _todayStr.
        /// </summary>
        private async Task SaveEntriesAsync(List<TimesheetTaskItem> items)
        {
            if (_config.EmployeeId <= 0) return;
            if (_isDateLocked)
            {
                MessageBox.Show("Timesheet for today is locked. Modifications are disabled.", "Timesheet Locked", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            TxtStatusMessage.Text = "Saving hours to SyraRex...";

            // Rows with no real id send task id 0. Reason and description carry the selected
            // reason only when RequiresReason is true; otherwise the reason is "Standard Work" and
            // the description is empty. A reason picked for a row within its allocation is
            // therefore not sent.
            var submitEntries = items.Select(t => new TimesheetEntryPayload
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

            // Always sent as a normal full working day, with both leave flags false.
            var payload = new TimesheetSubmissionPayload
            {
                EmployeeId = _config.EmployeeId,
                WorkDate = _todayStr,
                Entries = submitEntries,
                IsLeave = false,
                IsHalfDay = false
            };

            var (success, msg) = await _api.SubmitTimesheetAsync(payload);

            if (success)
            {
                TxtStatusMessage.Text = "✓ Hours logged successfully!";
                // Rows not saved here keep their typed hours and reason, and added tasks stay, across the reload.
                var unsaved = _tasks.Where(t => !items.Contains(t)).ToList();
                await Task.Delay(500);
                await LoadTodayTasksAsync();
                // The match key is task id, project id and title. Matches get their typed hours
                // and reason copied back, and rows with no match, such as added tasks, are
                // appended. Saved rows are not restored, so they show what the server now returns.
                foreach (var kept in unsaved)
                {
                    var reloaded = _tasks.FirstOrDefault(t => t.TaskId == kept.TaskId && t.ProjectId == kept.ProjectId && t.TaskTitle == kept.TaskTitle);
                    if (reloaded == null) _tasks.Add(kept);
                    else { reloaded.InputHours = kept.InputHours; reloaded.SelectedReason = kept.SelectedReason; }
                }
                // Run again because the merge changes rows after LoadTodayTasksAsync has already
                // updated the empty state and total.
                UpdateEmptyState();
                RecalculateTotalHours();
            }
            else
            {
                // Nothing is reloaded on failure, so the typed values stay in place for another
                // attempt.
                MessageBox.Show("Failed to save hours: " + msg, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                TxtStatusMessage.Text = msg;
            }
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
