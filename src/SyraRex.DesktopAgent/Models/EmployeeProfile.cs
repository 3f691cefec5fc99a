using System.Text.Json.Serialization;

namespace SyraRex.DesktopAgent.Models
{
    /// <summary>
    /// The employee that the identify endpoint maps this PC's user to.
    /// </summary>
    public class EmployeeProfile
    {
        [JsonPropertyName("id")]
        public int Id { get; set; }

        [JsonPropertyName("name")]
        public string Name { get; set; } = string.Empty;

        [JsonPropertyName("employee_code")]
        public string EmployeeCode { get; set; } = string.Empty;

        [JsonPropertyName("designation")]
        public string Designation { get; set; } = string.Empty;

        [JsonPropertyName("department")]
        public string Department { get; set; } = string.Empty;
    }
}
