/*
 * Represents one call record parsed from JSON, with computed display values for name, direction,
 * missed state, date and duration. Type and State default to voice and ended when the JSON leaves
 * them out.
 */
using System;
using System.Text.Json.Serialization;

namespace SolbeZa.Models
{
    public class PhoneCall
    {
        [JsonPropertyName("id")]
        public string Id { get; set; } = "";

        [JsonPropertyName("phoneNumber")]
        public string PhoneNumber { get; set; } = "";

        [JsonPropertyName("contactName")]
        public string? ContactName { get; set; }

        [JsonPropertyName("contactPhoto")]
        public string? ContactPhoto { get; set; }

        [JsonPropertyName("type")]
        public string Type { get; set; } = "voice";

        [JsonPropertyName("state")]
        public string State { get; set; } = "ended";

        [JsonPropertyName("startTime")]
        public long StartTime { get; set; }

        [JsonPropertyName("duration")]
        public double? Duration { get; set; }

        [JsonPropertyName("sourceDeviceId")]
        public string? SourceDeviceId { get; set; }

        [JsonPropertyName("sourceDeviceName")]
        public string? SourceDeviceName { get; set; }

        [JsonIgnore]
        public DateTime Date => DateTimeOffset.FromUnixTimeMilliseconds(StartTime).LocalDateTime;

        /// <summary>
        /// Falls back to the number only when ContactName is null.
        /// </summary>
        [JsonIgnore]
        public string DisplayName => ContactName ?? PhoneNumber;

        /// <summary>
        /// Missed calls also count as incoming, so both flags are true for a missed call.
        /// </summary>
        [JsonIgnore]
        public bool IsIncoming => State == "incoming" || State == "missed";

        [JsonIgnore]
        public bool IsMissed => State == "missed";

        /// <summary>
        /// Duration is in seconds: null or 0 gives an empty string, 3725 gives 1h 2m, 95 gives 1m
        /// 35s, and 0.4 gives 0s because the fraction is dropped.
        /// </summary>
        [JsonIgnore]
        public string DurationFormatted
        {
            get
            {
                if (Duration == null || Duration == 0) return "";
                var ts = TimeSpan.FromSeconds(Duration.Value);
                if (ts.Hours > 0) return $"{ts.Hours}h {ts.Minutes}m";
                if (ts.Minutes > 0) return $"{ts.Minutes}m {ts.Seconds}s";
                return $"{ts.Seconds}s";
            }
        }
    }
}
