/*
 * Holds the shutdown policy returned as JSON, with each property bound to a snake_case field name
 * through JsonPropertyName. A policy carries zero or more rendering profiles, each listing process
 * names together with RAM and CPU thresholds. Initializer values remain in place whenever a field
 * is absent from the payload.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace SyraRex.DesktopAgent.Models
{
    /// <summary>
    /// Response of the shutdown policy endpoint.
    /// </summary>
    public class ShutdownPolicyResponse
    {
        [JsonPropertyName("success")]
        public bool Success { get; set; }

        /// <summary>
        /// If "enabled" is missing, the policy deserializes as enabled rather than false.
        /// </summary>
        [JsonPropertyName("enabled")]
        public bool Enabled { get; set; } = true;

        /// <summary>
        /// The defaults here and below (60, 19, 300) apply only when the field is absent.
        /// </summary>
        [JsonPropertyName("idle_timeout_minutes")]
        public int IdleTimeoutMinutes { get; set; } = 60;

        [JsonPropertyName("active_after_hour")]
        public int ActiveAfterHour { get; set; } = 19;

        [JsonPropertyName("warning_duration_seconds")]
        public int WarningDurationSeconds { get; set; } = 300;

        /// <summary>
        /// Starts as an empty list, so a missing field yields no profiles instead of null.
        /// </summary>
        [JsonPropertyName("rendering_profiles")]
        public List<RenderingProfile> RenderingProfiles { get; set; } = new();

        [JsonPropertyName("is_exempt")]
        public bool IsExempt { get; set; }

        [JsonPropertyName("exemption_date")]
        public string ExemptionDate { get; set; } = string.Empty;

        [JsonPropertyName("exemption_reason")]
        public string ExemptionReason { get; set; } = string.Empty;

        /// <summary>
        /// Nullable, so a missing or null id stays null instead of becoming 0.
        /// </summary>
        [JsonPropertyName("exemption_id")]
        public int? ExemptionId { get; set; }
    }

    /// <summary>
    /// A named rendering profile defining process patterns + resource thresholds.
    /// </summary>
    public class RenderingProfile
    {
        [JsonPropertyName("name")]
        public string Name { get; set; } = string.Empty;

        [JsonPropertyName("process_names")]
        public List<string> ProcessNames { get; set; } = new();

        /// <summary>
        /// A missing "min_ram_mb" falls back to 800, and "min_cpu_percent" below falls back to 5.0.
        /// </summary>
        [JsonPropertyName("min_ram_mb")]
        public long MinRamMb { get; set; } = 800;

        [JsonPropertyName("check_cpu")]
        public bool CheckCpu { get; set; } = true;

        [JsonPropertyName("min_cpu_percent")]
        public double MinCpuPercent { get; set; } = 5.0;
    }
}
