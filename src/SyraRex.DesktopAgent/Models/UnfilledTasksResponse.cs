/*
 * Describes the unfilled-tasks reply. Tasks and AvailableTasks both use TimesheetTaskItem, so the
 * same row binding serves both lists. The three catalogs are maps from a string to a map from a
 * string to a list of strings, and each is null when the reply leaves it out.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace SyraRex.DesktopAgent.Models
{
    /// <summary>
    /// Response of the unfilled-tasks endpoint: a day's tasks and what can be added to it.
    /// </summary>
    public class UnfilledTasksResponse
    {
        [JsonPropertyName("tasks")]
        public List<TimesheetTaskItem> Tasks { get; set; } = new();

        [JsonPropertyName("available_tasks")]
        public List<TimesheetTaskItem> AvailableTasks { get; set; } = new();

        [JsonPropertyName("attendance")]
        public AttendanceInfo? Attendance { get; set; }

        /// <summary>
        /// Null when absent, so look it up only after a null check.
        /// </summary>
        [JsonPropertyName("deliverables_catalog")]
        public Dictionary<string, Dictionary<string, List<string>>>? DeliverablesCatalog { get; set; }

        [JsonPropertyName("pharma_catalog")]
        public Dictionary<string, Dictionary<string, List<string>>>? PharmaCatalog { get; set; }

        [JsonPropertyName("solar_catalog")]
        public Dictionary<string, Dictionary<string, List<string>>>? SolarCatalog { get; set; }

        [JsonPropertyName("default_division")]
        public string DefaultDivision { get; set; } = string.Empty;

        [JsonPropertyName("is_locked")]
        public bool IsLocked { get; set; }

        [JsonPropertyName("is_week_locked")]
        public bool IsWeekLocked { get; set; }

        /// <summary>
        /// Defaults to true, so a reply that leaves this field out allows unlisted projects; only
        /// an explicit false turns them off.
        /// </summary>
        [JsonPropertyName("allow_unlisted_projects")]
        public bool AllowUnlistedProjects { get; set; } = true;
    }
}
