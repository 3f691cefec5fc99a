/*
 * Request bodies the agent serializes for the submit-timesheet and lock-week endpoints, with wire
 * names set by the attributes. A day submission carries EmployeeId, a WorkDate string and a list
 * of TimesheetEntryPayload rows, with the leave flags alongside. Entries starts as an empty list,
 * so a leave-only day still sends an empty array rather than null.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace SyraRex.DesktopAgent.Models
{
    /// <summary>
    /// Body of the submit-timesheet endpoint: one day's entries, or the day as leave.
    /// </summary>
    public class TimesheetSubmissionPayload
    {
        [JsonPropertyName("employee_id")]
        public int EmployeeId { get; set; }

        [JsonPropertyName("work_date")]
        public string WorkDate { get; set; } = string.Empty;

        /// <summary>
        /// Starts empty, so if nothing is added it serializes as [] and not null.
        /// </summary>
        [JsonPropertyName("entries")]
        public List<TimesheetEntryPayload> Entries { get; set; } = new();

        [JsonPropertyName("is_leave")]
        public bool IsLeave { get; set; }

        [JsonPropertyName("is_half_day")]
        public bool IsHalfDay { get; set; }

        [JsonPropertyName("early_leave_reason")]
        public string EarlyLeaveReason { get; set; } = string.Empty;
    }

    /// <summary>
    /// One task's hours in a submitted day.
    /// </summary>
    public class TimesheetEntryPayload
    {
        [JsonPropertyName("task_id")]
        public int TaskId { get; set; }

        [JsonPropertyName("project_id")]
        public int ProjectId { get; set; }

        [JsonPropertyName("project_code")]
        public string ProjectCode { get; set; } = string.Empty;

        [JsonPropertyName("block_name")]
        public string BlockName { get; set; } = string.Empty;

        [JsonPropertyName("stage")]
        public string Stage { get; set; } = string.Empty;

        [JsonPropertyName("deliverable")]
        public string Deliverable { get; set; } = string.Empty;

        [JsonPropertyName("is_other_project")]
        public bool IsOtherProject { get; set; }

        [JsonPropertyName("task_title")]
        public string TaskTitle { get; set; } = string.Empty;

        [JsonPropertyName("hours")]
        public double Hours { get; set; }

        /// <summary>
        /// Unlike the other strings here, Reason and Description are nullable with no initializer,
        /// so an unset one is written as JSON null rather than "".
        /// </summary>
        [JsonPropertyName("reason")]
        public string? Reason { get; set; }

        [JsonPropertyName("description")]
        public string? Description { get; set; }

        [JsonPropertyName("status")]
        public string Status { get; set; } = string.Empty;

        /// <summary>
        /// Nullable, so a row with no progress value goes out as null instead of 0.
        /// </summary>
        [JsonPropertyName("progress")]
        public int? Progress { get; set; }
    }

    /// <summary>
    /// Body of the lock-week endpoint.
    /// </summary>
    public class WeekLockPayload
    {
        [JsonPropertyName("employee_id")]
        public int EmployeeId { get; set; }

        /// <summary>
        /// Both dates are plain strings, sent in whatever format the caller writes them.
        /// </summary>
        [JsonPropertyName("start_date")]
        public string StartDate { get; set; } = string.Empty;

        [JsonPropertyName("end_date")]
        public string EndDate { get; set; } = string.Empty;
    }
}
