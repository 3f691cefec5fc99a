/*
 * Holds one task row for a day. It is filled from the unfilled-tasks reply and bound in the task
 * lists. InputHours is the only property that raises PropertyChanged; every other property is a
 * plain auto-property, so changing it after binding does not refresh the view. RequiresReason is
 * computed and reaches the view only through the event raised by the InputHours setter.
 */
using System.ComponentModel;
using System.Text.Json.Serialization;

namespace SyraRex.DesktopAgent.Models
{
    /// <summary>
    /// A task row of a day's timesheet, bound by the task lists of the windows.
    /// </summary>
    public class TimesheetTaskItem : INotifyPropertyChanged
    {
        /// <summary>
        /// Backing field for InputHours, which needs a full setter so it can raise change events.
        /// </summary>
        private double _inputHours;

        public event PropertyChangedEventHandler? PropertyChanged;

        [JsonPropertyName("task_id")]
        public int TaskId { get; set; }

        [JsonPropertyName("project_id")]
        public int ProjectId { get; set; }

        [JsonPropertyName("project_code")]
        public string ProjectCode { get; set; } = string.Empty;

        [JsonPropertyName("project_name")]
        public string ProjectName { get; set; } = string.Empty;

        [JsonPropertyName("task_title")]
        public string TaskTitle { get; set; } = string.Empty;

        [JsonPropertyName("stage")]
        public string Stage { get; set; } = string.Empty;

        [JsonPropertyName("category")]
        public string Category { get; set; } = string.Empty;

        [JsonPropertyName("division")]
        public string Division { get; set; } = string.Empty;

        [JsonPropertyName("block_name")]
        public string BlockName { get; set; } = string.Empty;

        [JsonPropertyName("deliverable")]
        public string Deliverable { get; set; } = string.Empty;

        [JsonPropertyName("is_other_project")]
        public bool IsOtherProject { get; set; }

        [JsonPropertyName("allocated_hours")]
        public double AllocatedHours { get; set; }

        [JsonPropertyName("logged_hours")]
        public double LoggedHours { get; set; }

        [JsonPropertyName("input_hours")]
        public double InputHours
        {
            get => _inputHours;
            // Raises both events on every assignment, even when the value does not change.
            set
            {
                // Stored before the events fire, so handlers that read InputHours or
                // RequiresReason see the new value.
                _inputHours = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(InputHours)));
                // RequiresReason has no setter of its own, so without this event a bound indicator
                // would go stale. For example, with AllocatedHours 4, raising InputHours from 3 to
                // 5 turns it from false to true. Changes to AllocatedHours raise no event.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(RequiresReason)));
            }
        }

        [JsonPropertyName("is_allocated")]
        public bool IsAllocated { get; set; }

        [JsonPropertyName("is_locked")]
        public bool IsLocked { get; set; }

        [JsonPropertyName("status")]
        public string Status { get; set; } = string.Empty;

        [JsonPropertyName("progress")]
        public int? Progress { get; set; }

        [JsonPropertyName("reason")]
        public string Reason { get; set; } = string.Empty;

        /// <summary>
        /// Nullable and separate from Reason, so "nothing chosen" stays null rather than becoming
        /// "".
        /// </summary>
        [JsonPropertyName("selected_reason")]
        public string? SelectedReason { get; set; }

        /// <summary>
        /// A reason is needed when the entered hours exceed the allocated hours; added tasks have none allocated.
        /// </summary>
        public bool RequiresReason => AllocatedHours > 0 && InputHours > AllocatedHours;

        public string DisplayTitle => TaskTitle;
    }
}
