/*
 * Describes one file or folder entry parsed from JSON, and adds a local date and a readable size
 * for display.
 */
using System;
using System.Text.Json.Serialization;

namespace SolbeZa.Models
{
    public class FileItem
    {
        [JsonPropertyName("name")]
        public string Name { get; set; } = "";

        [JsonPropertyName("path")]
        public string Path { get; set; } = "";

        [JsonPropertyName("isDirectory")]
        public bool IsDirectory { get; set; }

        [JsonPropertyName("size")]
        public long Size { get; set; }

        [JsonPropertyName("lastModified")]
        public long LastModified { get; set; }

        /// <summary>
        /// LastModified is read as Unix milliseconds and converted to local time; a value of 0
        /// gives the 1970 epoch.
        /// </summary>
        [JsonIgnore]
        public DateTime Date => DateTimeOffset.FromUnixTimeMilliseconds(LastModified).LocalDateTime;

        /// <summary>
        /// Uses 1024-based units: 1536 gives 1.5 KB and 5368709120 gives 5.00 GB, while folders
        /// show an empty string.
        /// </summary>
        [JsonIgnore]
        public string SizeFormatted
        {
            get
            {
                if (IsDirectory) return "";
                if (Size < 1024) return $"{Size} B";
                if (Size < 1024 * 1024) return $"{Size / 1024.0:F1} KB";
                if (Size < 1024 * 1024 * 1024) return $"{Size / (1024.0 * 1024):F1} MB";
                return $"{Size / (1024.0 * 1024 * 1024):F2} GB";
            }
        }
    }
}
