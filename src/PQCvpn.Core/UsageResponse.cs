/*
 * Shapes for a current-usage reply, read by System.Text.Json from snake_case fields. Each usage
 * dimension carries a limit, a remaining amount and a used amount, in bytes or in seconds. Data
 * and Usage are null when missing from the JSON.
 */
using System.Text.Json.Serialization;

namespace PQCvpn
{
    public class UsageCurrentResponse
    {
        [JsonPropertyName("data")]
        public UsageData Data { get; set; }
    }

    public class UsageData
    {
        [JsonPropertyName("usage")]
        public UsageDetail Usage { get; set; }

        [JsonPropertyName("limit_exceeded")]
        public bool LimitExceeded { get; set; }

        /// <summary>
        /// Defaults to "none" when the reply omits it. PeriodStart and PeriodEnd stay raw strings
        /// and are not parsed into dates here.
        /// </summary>
        [JsonPropertyName("exceeded_type")]
        public string ExceededType { get; set; } = "none";

        [JsonPropertyName("period_end")]
        public string PeriodEnd { get; set; } = string.Empty;

        [JsonPropertyName("period_start")]
        public string PeriodStart { get; set; } = string.Empty;
    }

    public class UsageDetail
    {
        [JsonPropertyName("bytes_limit")]
        public long BytesLimit { get; set; }

        [JsonPropertyName("bytes_remaining")]
        public long BytesRemaining { get; set; }

        [JsonPropertyName("bytes_used")]
        public long BytesUsed { get; set; }

        [JsonPropertyName("time_limit_seconds")]
        public long TimeLimitSeconds { get; set; }

        [JsonPropertyName("time_remaining_seconds")]
        public long TimeRemainingSeconds { get; set; }

        [JsonPropertyName("time_used_seconds")]
        public long TimeUsedSeconds { get; set; }
    }
}
