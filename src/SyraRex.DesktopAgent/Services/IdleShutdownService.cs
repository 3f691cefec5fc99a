/*
 * Watches for long user inactivity in the evening and, unless the day is exempt or a heavy
 * rendering process is running, shows a countdown window that can end in a Windows shutdown. A
 * 30-second dispatcher timer drives each check. The cached server policy supplies the enable flag,
 * start hour, idle limit, warning length and rendering profiles, and defaults apply when no policy
 * is cached. Exemptions are held locally for one calendar day and mirrored to the server through
 * ApiService, and each outcome is reported with LogShutdownEventAsync. While a warning window is
 * open, _isWarningActive stops new checks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using SyraRex.DesktopAgent.Models;
using SyraRex.DesktopAgent.Views;

namespace SyraRex.DesktopAgent.Services
{
    public class IdleShutdownService
    {
        private readonly ApiService _api;
        private readonly LocalAgentConfig _config;
        /// <summary>
        /// DispatcherTimer raises Tick on the dispatcher of the thread that creates this service.
        /// </summary>
        private readonly DispatcherTimer _monitorTimer = new DispatcherTimer();

        private ShutdownPolicyResponse? _policy;
        /// <summary>
        /// MinValue makes the first tick fetch the policy. This value only advances on a successful
        /// fetch, so after a failure every tick retries.
        /// </summary>
        private DateTime _lastPolicyFetch = DateTime.MinValue;
        private bool _isWarningActive = false;
        /// <summary>
        /// This flag only counts while _exemptionDay equals today.
        /// </summary>
        private bool _isLocalExemptForToday = false;
        private DateTime _exemptionDay = DateTime.MinValue;
        private string _machineName = Environment.MachineName;
        private string _username = Environment.UserName;

        public event Action<string> OnStatusMessage = delegate { };

        [StructLayout(LayoutKind.Sequential)]
        private struct LASTINPUTINFO
        {
            public uint cbSize;
            public uint dwTime;
        }

        [DllImport("user32.dll")]
        private static extern bool GetLastInputInfo(ref LASTINPUTINFO plii);

        public IdleShutdownService(ApiService api, LocalAgentConfig config)
        {
            _api = api;
            _config = config;
            _monitorTimer.Interval = TimeSpan.FromSeconds(30);
            _monitorTimer.Tick += MonitorTimer_Tick;
        }

        /// <summary>
        /// The first fetch runs on the thread pool, so Start returns at once. The first tick comes
        /// 30 seconds later and uses defaults if no policy has arrived by then.
        /// </summary>
        public void Start()
        {
            _monitorTimer.Start();
            _ = Task.Run(RefreshPolicyAsync);
        }

        public void Stop()
        {
            _monitorTimer.Stop();
        }

        /// <summary>
        /// This changes the shared config object and starts a refresh without awaiting it.
        /// </summary>
        public void UpdateEmployee(int employeeId)
        {
            _config.EmployeeId = employeeId;
            _ = RefreshPolicyAsync();
        }

        /// <summary>
        /// Only a non-null reply replaces the cached policy. A server exemption marks today exempt
        /// locally, but a non-exempt reply does not clear a local exemption.
        /// </summary>
        public async Task RefreshPolicyAsync()
        {
            try
            {
                var policy = await _api.GetShutdownPolicyAsync(_config.EmployeeId, _machineName, _username);
                if (policy != null)
                {
                    _policy = policy;
                    _lastPolicyFetch = DateTime.Now;
                    if (policy.IsExempt)
                    {
                        _isLocalExemptForToday = true;
                        _exemptionDay = DateTime.Today;
                    }
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// A blank reason is replaced by a stock text. On success the local state and the cached
        /// policy are marked exempt at once, so the next tick skips its checks without waiting for
        /// a refresh.
        /// </summary>
        public async Task<(bool success, string message)> RequestExemptionForTodayAsync(string reason)
        {
            try
            {
                var req = new ShutdownExemptionRequest
                {
                    EmployeeId = _config.EmployeeId,
                    MachineName = _machineName,
                    Username = _username,
                    Reason = string.IsNullOrWhiteSpace(reason) ? "User requested daily exemption (work in progress)" : reason,
                    RequestedVia = "agent_ui"
                };

                var (success, message) = await _api.RequestShutdownExemptionAsync(req);
                if (success)
                {
                    _isLocalExemptForToday = true;
                    _exemptionDay = DateTime.Today;
                    if (_policy != null)
                    {
                        _policy.IsExempt = true;
                        _policy.ExemptionReason = req.Reason;
                    }
                    OnStatusMessage?.Invoke("🛡️ Daily system shutdown exemption active.");
                    OnExemptionStatusChanged?.Invoke(true);
                }
                return (success, message);
            }
            catch (Exception ex)
            {
                return (false, ex.Message);
            }
        }

        /// <summary>
        /// On success this clears both flags but leaves _exemptionDay, which is harmless because
        /// IsExemptToday then finds neither flag set. A later refresh that still reports an
        /// exemption marks the day exempt again.
        /// </summary>
        public async Task<(bool success, string message)> RevokeExemptionForTodayAsync(string reason = "User cancelled daily exemption")
        {
            try
            {
                var req = new ShutdownExemptionRequest
                {
                    EmployeeId = _config.EmployeeId,
                    MachineName = _machineName,
                    Username = _username,
                    Reason = string.IsNullOrWhiteSpace(reason) ? "User cancelled daily exemption" : reason,
                    RequestedVia = "agent_ui"
                };

                var (success, message) = await _api.RevokeShutdownExemptionAsync(req);
                if (success)
                {
                    _isLocalExemptForToday = false;
                    if (_policy != null)
                    {
                        _policy.IsExempt = false;
                        _policy.ExemptionReason = string.Empty;
                    }
                    OnStatusMessage?.Invoke("⚡ Auto-shutdown protection resumed.");
                    OnExemptionStatusChanged?.Invoke(false);
                }
                return (success, message);
            }
            catch (Exception ex)
            {
                return (false, ex.Message);
            }
        }

        public event Action<bool> OnExemptionStatusChanged = delegate { };
        /// <summary>
        /// If the exemption was set yesterday, or never (_exemptionDay is still MinValue), this
        /// returns false even when the cached policy says exempt.
        /// </summary>
        public bool IsExemptToday()
        {
            // A daily exemption ends at midnight.
            if (_exemptionDay != DateTime.Today) return false;
            if (_isLocalExemptForToday) return true;
            return _policy?.IsExempt ?? false;
        }

        /// <summary>
        /// The checks run in order and each can end the tick: open warning, stale policy, disabled
        /// policy, exemption, hour, idle time, rendering. Without a policy the defaults are
        /// enabled, active after 19:00 and 60 idle minutes.
        /// </summary>
        private async void MonitorTimer_Tick(object? sender, EventArgs e)
        {
            if (_isWarningActive) return;

            // Refresh policy every 15 minutes
            if ((DateTime.Now - _lastPolicyFetch).TotalMinutes >= 15)
            {
                await RefreshPolicyAsync();
            }

            if (_policy != null && !_policy.Enabled) return;
            if (IsExemptToday()) return;

            // Check if within active hours window (after 19:00 by default)
            var activeTime = TimeSpan.FromHours(_policy?.ActiveAfterHour ?? 19);
            // The window runs from the start hour to midnight. With 19, a tick at 21:30 goes on,
            // while one at 01:00 (TimeOfDay 1 h) returns.
            if (DateTime.Now.TimeOfDay < activeTime) return;

            // Check OS idle time
            uint idleMs = GetSystemIdleTimeMs();
            // The lifted comparison is false when _policy is null or the value is 0 or less, and
            // both cases give 60.
            int timeoutMins = _policy?.IdleTimeoutMinutes > 0 ? _policy.IdleTimeoutMinutes : 60;
            var idleSpan = TimeSpan.FromMilliseconds(idleMs);

            if (idleSpan.TotalMinutes >= timeoutMins)
            {
                var (hasRendering, processNames, details) = EvaluateActiveRenderingWorkload();
                // While a rendering process stays over its threshold, the machine is spared and
                // this event is logged on every 30-second tick.
                if (hasRendering)
                {
                    await _api.LogShutdownEventAsync(new ShutdownEventLogRequest
                    {
                        EmployeeId = _config.EmployeeId,
                        MachineName = _machineName,
                        Username = _username,
                        EventType = "rendering_excluded",
                        IdleDurationMinutes = (int)idleSpan.TotalMinutes,
                        ActiveProcesses = processNames,
                        Details = "Rendering spared: " + details
                    });
                    return;
                }
                TriggerShutdownWarning((int)idleSpan.TotalMinutes);
            }
        }

        /// <summary>
        /// Idle time is the current tick count minus the tick count of the last input, and unsigned
        /// subtraction stays correct when the counter wraps. For example, 1,000,000 − 400,000 =
        /// 600,000 ms, which is 10 minutes. A failed call returns 0, which counts as not idle.
        /// </summary>
        private uint GetSystemIdleTimeMs()
        {
            var info = new LASTINPUTINFO();
            info.cbSize = (uint)Marshal.SizeOf(info);
            if (GetLastInputInfo(ref info))
            {
                return (uint)Environment.TickCount - info.dwTime;
            }
            return 0;
        }

        /// <summary>
        /// Returns the first process matching a profile name whose working set reaches that
        /// profile's MinRamMb, using two built-in profiles when the policy has none. ".exe" is
        /// stripped because ProcessName has no extension. For example, 1,572,864,000 bytes is 1,500
        /// MB, which passes Enscape's 1,000.
        /// </summary>
        public (bool hasRendering, string processNames, string details) EvaluateActiveRenderingWorkload()
        {
            Process[] allProcs = Array.Empty<Process>();
            try
            {
                var profiles = _policy?.RenderingProfiles;
                if (profiles == null || !profiles.Any())
                {
                    profiles = new List<RenderingProfile>
                    {
                        new RenderingProfile { Name = "Navisworks", ProcessNames = new List<string> { "Roamer", "Roamer.exe", "Navisworks", "Navisworks.exe" }, MinRamMb = 800 },
                        new RenderingProfile { Name = "Enscape", ProcessNames = new List<string> { "Enscape", "Enscape.exe", "Enscape.Renderer", "Enscape.Renderer.exe", "Enscape3D", "Enscape.Revit" }, MinRamMb = 1000 }
                    };
                }

                allProcs = Process.GetProcesses();
                foreach (var profile in profiles)
                {
                    foreach (var pRaw in profile.ProcessNames)
                    {
                        string cleanName = pRaw.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                            ? pRaw.Substring(0, pRaw.Length - 4) : pRaw;

                        var matchingProcs = allProcs.Where(p => p.ProcessName.Equals(cleanName, StringComparison.OrdinalIgnoreCase)).ToList();
                        foreach (var mp in matchingProcs)
                        {
                            // Reading an exited process can throw, so a failure skips only that
                            // process.
                            try
                            {
                                long ramMb = mp.WorkingSet64 / (1024 * 1024);
                                if (ramMb >= profile.MinRamMb)
                                {
                                    return (true, mp.ProcessName, $"{profile.Name} active with {ramMb:N0} MB RAM working set");
                                }
                            }
                            catch { }
                        }
                    }
                }
            }
            catch (Exception) { }
            finally
            {
                // This disposes every Process from GetProcesses, including on the early return.
                foreach (var p in allProcs) p.Dispose();
            }
            return (false, string.Empty, string.Empty);
        }

        /// <summary>
        /// The flag is set first so that ticks during the countdown return, and the window's Closed
        /// handler clears it. The warning lasts 300 seconds when the policy gives none or a value
        /// of 0 or less.
        /// </summary>
        private void TriggerShutdownWarning(int idleMinutes)
        {
            _isWarningActive = true;
            int warningDuration = _policy?.WarningDurationSeconds > 0 ? _policy.WarningDurationSeconds : 300;

            // This call is not awaited, so the window appears without waiting on the network.
            _api.LogShutdownEventAsync(new ShutdownEventLogRequest
            {
                EmployeeId = _config.EmployeeId,
                MachineName = _machineName,
                Username = _username,
                EventType = "idle_warning",
                IdleDurationMinutes = idleMinutes,
                Details = $"Warning countdown shown ({warningDuration}s)"
            });

            // The window is built on the UI thread through the application dispatcher, and its
            // three delegates lead to shutdown, cancellation or an exemption request.
            Application.Current.Dispatcher.Invoke(() =>
            {
                var warningWin = new ShutdownWarningWindow(
                    warningDuration,
                    () => ExecuteSystemShutdown(idleMinutes),
                    () => HandleShutdownCancelled(idleMinutes),
                    (reason) => HandleExemptionRequested(reason)
                );
                warningWin.Closed += (s, e) => { _isWarningActive = false; };
                warningWin.Show();
                warningWin.Activate();
            });
        }

        /// <summary>
        /// The event is logged before shutdown.exe runs, and a failed log returns false rather than
        /// stopping the shutdown. The arguments /s /t 30 schedule a shutdown 30 seconds out, and
        /// the /c text is shown to the user.
        /// </summary>
        private async void ExecuteSystemShutdown(int idleMinutes)
        {
            try
            {
                await _api.LogShutdownEventAsync(new ShutdownEventLogRequest
                {
                    EmployeeId = _config.EmployeeId,
                    MachineName = _machineName,
                    Username = _username,
                    EventType = "auto_shutdown",
                    IdleDurationMinutes = idleMinutes,
                    Details = "Executing graceful system shutdown via shutdown.exe /s /t 30"
                });

                var psi = new ProcessStartInfo
                {
                    FileName = "shutdown.exe",
                    Arguments = "/s /t 30 /c \"SyraRex: Idle Auto-Shutdown initiated to conserve office energy.\"",
                    CreateNoWindow = true,
                    UseShellExecute = false
                };
                Process.Start(psi);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Clears the warning flag here as well as in Closed, then logs the cancellation.
        /// </summary>
        private async void HandleShutdownCancelled(int idleMinutes)
        {
            _isWarningActive = false;
            await _api.LogShutdownEventAsync(new ShutdownEventLogRequest
            {
                EmployeeId = _config.EmployeeId,
                MachineName = _machineName,
                Username = _username,
                EventType = "shutdown_cancelled",
                IdleDurationMinutes = idleMinutes,
                Details = "User activity detected or cancel clicked. Shutdown aborted."
            });
        }

        /// <summary>
        /// Clears the flag, requests today's exemption and shows the outcome as a toast.
        /// </summary>
        private async void HandleExemptionRequested(string reason)
        {
            _isWarningActive = false;
            var (success, msg) = await RequestExemptionForTodayAsync(reason);
            NotificationService.ShowSavedToast(success ? "✓ Exemption Granted: System will not shut down today." : "Exemption Error: " + msg);
        }
    }
}
