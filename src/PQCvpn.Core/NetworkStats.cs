using System;

namespace PQCvpn
{
    /// <summary>
    /// Live Usage numbers of the tunnel adapter since connect, or since the last ResetStats.
    /// </summary>
    public class NetworkStats
    {
        public long BytesIn { get; set; }
        public long BytesOut { get; set; }
        public long PacketsIn { get; set; }
        public long PacketsOut { get; set; }
        public TimeSpan ConnectedTime { get; set; }

        public string FormattedBytesIn => UsageRecord.FormatBytes(BytesIn);
        public string FormattedBytesOut => UsageRecord.FormatBytes(BytesOut);

        /// <summary>
        /// Hours, minutes and seconds as "00:00:00"; hours go past 24 instead of adding days.
        /// </summary>
        public string FormattedConnectedTime =>
            $"{(long)ConnectedTime.TotalHours:00}:{ConnectedTime.Minutes:00}:{ConnectedTime.Seconds:00}";
    }
}
