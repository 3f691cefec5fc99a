/*
 * Describes the timesheet-check reply as System.Text.Json reads it, using the names in the
 * attributes. Dates and times arrive as strings and nothing here parses them. Lists start out
 * empty, but the two nested objects are nullable, so a reply without them leaves TodayAttendance
 * or WeeklyUtilization null and readers must check for that. The counts, totals and percentages
 * are taken as sent; no property here derives one value from another except the two display
 * helpers on AttendanceInfo.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace SyraRex.DesktopAgent.Models
{
    /// <summary>
    /// Response of the timesheet-check endpoint: the employee's compliance state.
    /// </summary>
    public class TimesheetStatusResponse
    {
        [JsonPropertyName("is_accounted")]
        public bool IsAccounted { get; set; }

        [JsonPropertyName("is_exempt")]
        public bool IsExempt { get; set; }

        [JsonPropertyName("exemption_reason")]
        public string ExemptionReason { get; set; } = string.Empty;

        [JsonPropertyName("is_remote_unlocked")]
        public bool IsRemoteUnlocked { get; set; }

        [JsonPropertyName("remote_unlock_reason")]
        public string RemoteUnlockReason { get; set; } = string.Empty;

        [JsonPropertyName("remote_unlock_until")]
        public string RemoteUnlockUntil { get; set; } = string.Empty;

        [JsonPropertyName("is_week_lock_pending")]
        public bool IsWeekLockPending { get; set; }

        [JsonPropertyName("prev_week_end")]
        public string PrevWeekEnd { get; set; } = string.Empty;

        [JsonPropertyName("prev_week_formatted")]
        public string PrevWeekFormatted { get; set; } = string.Empty;

        [JsonPropertyName("prev_week_logged")]
        public double PrevWeekLogged { get; set; }

        /// <summary>
        /// Starts as an empty list, so code can loop over it even when the reply leaves it out.
        /// </summary>
        [JsonPropertyName("missing_days")]
        public List<MissingDayInfo> MissingDays { get; set; } = new();

        /// <summary>
        /// Read from its own field and not computed from MissingDays.Count, so nothing here keeps
        /// the two in step.
        /// </summary>
        [JsonPropertyName("missing_days_count")]
        public int MissingDaysCount { get; set; }

        [JsonPropertyName("target_date")]
        public string TargetDate { get; set; } = string.Empty;

        /// <summary>
        /// Each locked date is a plain string, so callers must match it against the same text
        /// format the server sends.
        /// </summary>
        [JsonPropertyName("locked_dates")]
        public List<string> LockedDates { get; set; } = new();

        [JsonPropertyName("selected_week_formatted")]
        public string SelectedWeekFormatted { get; set; } = string.Empty;

        /// <summary>
        /// Null when the reply omits it or sends null.
        /// </summary>
        [JsonPropertyName("today_attendance")]
        public AttendanceInfo? TodayAttendance { get; set; }

        /// <summary>
        /// Null when the reply omits it or sends null.
        /// </summary>
        [JsonPropertyName("weekly_utilization")]
        public WeeklyUtilizationInfo? WeeklyUtilization { get; set; }

        [JsonPropertyName("is_date_locked")]
        public bool IsDateLocked { get; set; }

        [JsonPropertyName("is_week_locked")]
        public bool IsWeekLocked { get; set; }
    }

    /// <summary>
    /// A working day that still lacks its hours.
    /// </summary>
    public class MissingDayInfo
    {
        [JsonPropertyName("date")]
        public string Date { get; set; } = string.Empty;

        [JsonPropertyName("date_formatted")]
        public string DateFormatted { get; set; } = string.Empty;

        [JsonPropertyName("logged_hours")]
        public double LoggedHours { get; set; }

        [JsonPropertyName("required_hours")]
        public double RequiredHours { get; set; }

        /// <summary>
        /// Read as sent and not recomputed from RequiredHours and LoggedHours here.
        /// </summary>
        [JsonPropertyName("missing_hours")]
        public double MissingHours { get; set; }

        [JsonPropertyName("has_leave")]
        public bool HasLeave { get; set; }
    }

    /// <summary>
    /// A day's attendance punches.
    /// </summary>
    public class AttendanceInfo
    {
        [JsonPropertyName("check_in")]
        public string CheckIn { get; set; } = string.Empty;

        [JsonPropertyName("check_out")]
        public string CheckOut { get; set; } = string.Empty;

        [JsonPropertyName("status")]
        public string Status { get; set; } = string.Empty;

        /// <summary>
        /// Shows "--:--" for an empty or whitespace-only value, so "  " gives "--:--" while "09:12"
        /// passes through unchanged.
        /// </summary>
        public string DisplayCheckIn => string.IsNullOrWhiteSpace(CheckIn) ? "--:--" : CheckIn;

        public string DisplayCheckOut => string.IsNullOrWhiteSpace(CheckOut) ? "--:--" : CheckOut;
    }

    /// <summary>
    /// The hours of a week against its 45-hour target.
    /// </summary>
    public class WeeklyUtilizationInfo
    {
        [JsonPropertyName("total_hours")]
        public double TotalHours { get; set; }

        [JsonPropertyName("project_hours")]
        public double ProjectHours { get; set; }

        [JsonPropertyName("general_hours")]
        public double GeneralHours { get; set; }

        /// <summary>
        /// Taken as sent, with no scaling applied here.
        /// </summary>
        [JsonPropertyName("project_utilization_pct")]
        public double ProjectUtilizationPct { get; set; }

        [JsonPropertyName("shortfall")]
        public double Shortfall { get; set; }
    }
}
