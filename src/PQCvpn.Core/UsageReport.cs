/*
 * Request body for reporting a session's usage: bytes received, sent and used, seconds used, and a
 * report id that is sent as "" unless set. Metrics must be assigned, or it serializes as null.
 */
using System.Text.Json.Serialization;

namespace PQCvpn
{
    public class UsageReportRequest
    {
        [JsonPropertyName("metrics")]
        public UsageMetrics Metrics { get; set; }

        [JsonPropertyName("report_id")]
        public string ReportId { get; set; } = string.Empty;
    }

    public class UsageMetrics
    {
        [JsonPropertyName("bytes_received")]
        public long BytesReceived { get; set; }

        [JsonPropertyName("bytes_sent")]
        public long BytesSent { get; set; }

        [JsonPropertyName("bytes_used")]
        public long BytesUsed { get; set; }

        [JsonPropertyName("time_used_seconds")]
        public long TimeUsedSeconds { get; set; }
    }
}
