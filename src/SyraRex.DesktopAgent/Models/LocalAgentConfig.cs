/*
 * Holds the agent's settings, serialized to and from JSON under the snake_case names in the
 * attributes. Loading fills only the properties present in the file, so any property missing from
 * an older or partial file keeps the initializer value shown here.
 */
using System.Text.Json.Serialization;

namespace SyraRex.DesktopAgent.Models
{
    /// <summary>
    /// The agent's local settings, kept by LocalStorageService.
    /// </summary>
    public class LocalAgentConfig
    {
        /// <summary>
        /// Defaults to AppConfig.DefaultBaseUrl, both when the file omits this property and when
        /// LoadConfig falls back to a fresh config.
        /// </summary>
        [JsonPropertyName("api_base_url")]
        public string ApiBaseUrl { get; set; } = AppConfig.DefaultBaseUrl;

        [JsonPropertyName("employee_id")]
        public int EmployeeId { get; set; }

        [JsonPropertyName("employee_code")]
        public string EmployeeCode { get; set; } = string.Empty;

        [JsonPropertyName("employee_name")]
        public string EmployeeName { get; set; } = string.Empty;

        [JsonPropertyName("windows_username")]
        public string WindowsUsername { get; set; } = string.Empty;

        /// <summary>
        /// Has no initializer, so a file without this property reads it as 0.
        /// </summary>
        [JsonPropertyName("floater_opacity")]
        public double FloaterOpacity { get; set; }

        /// <summary>
        /// Stored as text and not parsed here.
        /// </summary>
        [JsonPropertyName("last_prompt_date")]
        public string LastPromptDate { get; set; } = string.Empty;

        [JsonPropertyName("developer_bypass_code")]
        public string DeveloperBypassCode { get; set; } = string.Empty;
    }
}
