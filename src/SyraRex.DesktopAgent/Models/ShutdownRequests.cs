/*
 * Request bodies posted to the shutdown endpoints, with wire names set by the attributes. Every
 * string property defaults to an empty string rather than null, so a field the caller leaves unset
 * is sent as "" instead of JSON null.
 */
using System.Text.Json.Serialization;

namespace SyraRex.DesktopAgent.Models
{
    /// <summary>
    /// Body of the request- and revoke-shutdown-exemption endpoints.
    /// </summary>
    public class ShutdownExemptionRequest
    {
        [JsonPropertyName("employee_id")]
        public int EmployeeId { get; set; }

        [JsonPropertyName("machine_name")]
        public string MachineName { get; set; } = string.Empty;

        [JsonPropertyName("username")]
        public string Username { get; set; } = string.Empty;

        [JsonPropertyName("reason")]
        public string Reason { get; set; } = string.Empty;

        [JsonPropertyName("requested_via")]
        public string RequestedVia { get; set; } = string.Empty;
    }

    /// <summary>
    /// Body of the log-shutdown-event endpoint.
    /// </summary>
    public class ShutdownEventLogRequest
    {
        [JsonPropertyName("employee_id")]
        public int EmployeeId { get; set; }

        [JsonPropertyName("machine_name")]
        public string MachineName { get; set; } = string.Empty;

        [JsonPropertyName("username")]
        public string Username { get; set; } = string.Empty;

        [JsonPropertyName("event_type")]
        public string EventType { get; set; } = string.Empty;

        /// <summary>
        /// A whole number of minutes, so any fractional idle time has to be rounded or cut off
        /// before it is assigned.
        /// </summary>
        [JsonPropertyName("idle_duration_minutes")]
        public int IdleDurationMinutes { get; set; }

        /// <summary>
        /// A single string, not a list, so a caller with several process names must join them
        /// itself.
        /// </summary>
        [JsonPropertyName("active_processes")]
        public string ActiveProcesses { get; set; } = string.Empty;

        [JsonPropertyName("details")]
        public string Details { get; set; } = string.Empty;
    }
}
