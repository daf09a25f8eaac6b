/*
 * Represents one text message parsed from JSON that also raises change notifications, so a bound
 * conversation view updates when status, read state or content changes. Setters raise
 * PropertyChanged only when the value actually differs, and a timestamp change also notifies the
 * derived Date. Send status is local only and never goes through JSON, while the two source device
 * properties are plain properties that never notify.
 */
using System;
using System.Text.Json.Serialization;

namespace SolbeZa.Models
{
    public class SmsMessage : System.ComponentModel.INotifyPropertyChanged
    {
        private string _id = "";
        private string _threadId = "";
        private string _address = "";
        private string? _contactName;
        private string? _contactPhoto;
        private string _body = "";
        private long _timestamp;
        private bool _isIncoming;
        private bool _isRead;
        private string _sendStatus = "";
        private bool _isMms;

        [JsonPropertyName("id")]
        public string Id { get => _id; set { if (_id != value) { _id = value; OnPropertyChanged(); } } }

        [JsonPropertyName("threadId")]
        public string ThreadId { get => _threadId; set { if (_threadId != value) { _threadId = value; OnPropertyChanged(); } } }

        [JsonPropertyName("address")]
        public string Address { get => _address; set { if (_address != value) { _address = value; OnPropertyChanged(); } } }

        [JsonPropertyName("contactName")]
        public string? ContactName { get => _contactName; set { if (_contactName != value) { _contactName = value; OnPropertyChanged(); } } }

        [JsonPropertyName("contactPhoto")]
        public string? ContactPhoto { get => _contactPhoto; set { if (_contactPhoto != value) { _contactPhoto = value; OnPropertyChanged(); } } }

        [JsonPropertyName("body")]
        public string Body { get => _body; set { if (_body != value) { _body = value; OnPropertyChanged(); } } }

        /// <summary>
        /// Date is computed from Timestamp, so its change is announced here too; without that, a
        /// binding on Date would keep showing the old time.
        /// </summary>
        [JsonPropertyName("timestamp")]
        public long Timestamp { get => _timestamp; set { if (_timestamp != value) { _timestamp = value; OnPropertyChanged(); OnPropertyChanged(nameof(Date)); } } }

        [JsonPropertyName("isIncoming")]
        public bool IsIncoming { get => _isIncoming; set { if (_isIncoming != value) { _isIncoming = value; OnPropertyChanged(); } } }

        [JsonPropertyName("isRead")]
        public bool IsRead { get => _isRead; set { if (_isRead != value) { _isRead = value; OnPropertyChanged(); } } }

        /// <summary>
        /// The JSON key is isMMS in capitals, unlike the property name.
        /// </summary>
        [JsonPropertyName("isMMS")]
        public bool IsMms { get => _isMms; set { if (_isMms != value) { _isMms = value; OnPropertyChanged(); } } }

        /// <summary>
        /// These are plain auto-properties, so setting them after binding raises no notification.
        /// </summary>
        [JsonPropertyName("sourceDeviceId")]
        public string? SourceDeviceId { get; set; }

        [JsonPropertyName("sourceDeviceName")]
        public string? SourceDeviceName { get; set; }

        /// <summary>
        /// Kept out of JSON, so it only holds a value set locally, and it starts empty.
        /// </summary>
        [JsonIgnore]
        public string SendStatus { get => _sendStatus; set { if (_sendStatus != value) { _sendStatus = value; OnPropertyChanged(); } } }

        /// <summary>
        /// Timestamp is read as Unix milliseconds and converted to local time.
        /// </summary>
        [JsonIgnore]
        public DateTime Date => DateTimeOffset.FromUnixTimeMilliseconds(Timestamp).LocalDateTime;

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
        private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
        }
    }
}
