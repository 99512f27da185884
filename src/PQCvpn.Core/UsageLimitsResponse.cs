/*
 * Shapes for the JSON of a usage-limits reply, mapped from snake_case names by System.Text.Json.
 * Plan and Limits stay null when they are absent from the JSON, which SavePlanInfo checks before
 * storing them.
 */
using System.Text.Json.Serialization;

namespace PQCvpn
{
    public class UsageLimitsResponse
    {
        [JsonPropertyName("data")]
        public UsageLimitsData Data { get; set; }
    }

    public class UsageLimitsData
    {
        [JsonPropertyName("plan")]
        public PlanInfo Plan { get; set; }

        [JsonPropertyName("limits")]
        public LimitsInfo Limits { get; set; }
    }

    public class PlanInfo
    {
        [JsonPropertyName("is_premium")]
        public bool IsPremium { get; set; }

        [JsonPropertyName("name")]
        public string Name { get; set; } = string.Empty;

        [JsonPropertyName("product_tier")]
        public string ProductTier { get; set; } = string.Empty;
    }

    /// <summary>
    /// Daily limits in whole bytes and whole seconds, as stored in the user_plan table.
    /// </summary>
    public class LimitsInfo
    {
        [JsonPropertyName("daily_bytes_limit")]
        public long DailyBytesLimit { get; set; }

        [JsonPropertyName("daily_time_limit_seconds")]
        public long DailyTimeLimitSeconds { get; set; }
    }
}
