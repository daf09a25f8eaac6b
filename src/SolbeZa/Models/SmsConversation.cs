using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using System.Collections.ObjectModel;

namespace SolbeZa.Models
{
    /// <summary>
    /// Most setters raise only on a real change. Id, Participants and ContactName also raise
    /// DisplayName, and Timestamp also raises Date, because those values are derived from them.
    /// </summary>
    public class SmsConversation : System.ComponentModel.INotifyPropertyChanged
    {
        private string _id = "";
        private List<string> _participants = new List<string>();
        private string? _contactName;
        private string? _contactPhoto;
        private SmsMessage? _lastMessage;
        private int _unreadCount;
        private ObservableCollection<SmsMessage> _messages = new ObservableCollection<SmsMessage>();
        private long _timestamp;
        private bool _isGroupChat;

        [JsonPropertyName("id")]
        public string Id
        {
            get => _id;
            set { if (_id != value) { _id = value; OnPropertyChanged(); OnPropertyChanged(nameof(DisplayName)); } }
        }

        [JsonPropertyName("participants")]
        public List<string> Participants
        {
            // Changing the list in place raises nothing. Assign a new list so that DisplayName is
            // refreshed.
            get => _participants;
            // A null list becomes an empty one, so DisplayName can still fall back to Id.
            set { _participants = value ?? new List<string>(); OnPropertyChanged(); OnPropertyChanged(nameof(DisplayName)); }
        }

        [JsonPropertyName("contactName")]
        public string? ContactName
        {
            get => _contactName;
            set { if (_contactName != value) { _contactName = value; OnPropertyChanged(); OnPropertyChanged(nameof(DisplayName)); } }
        }

        [JsonPropertyName("contactPhoto")]
        public string? ContactPhoto
        {
            get => _contactPhoto;
            set { if (_contactPhoto != value) { _contactPhoto = value; OnPropertyChanged(); } }
        }

        [JsonPropertyName("lastMessage")]
        public SmsMessage? LastMessage
        {
            get => _lastMessage;
            // LastMessage is compared by reference, so editing the same instance does not re-raise
            // this property.
            set { if (_lastMessage != value) { _lastMessage = value; OnPropertyChanged(); } }
        }

        [JsonPropertyName("unreadCount")]
        public int UnreadCount
        {
            get => _unreadCount;
            set { if (_unreadCount != value) { _unreadCount = value; OnPropertyChanged(); } }
        }

        [JsonPropertyName("messages")]
        public ObservableCollection<SmsMessage> Messages
        {
            get => _messages;
            // Replacing the collection raises Messages. Adding items raises only the collection's
            // own events and leaves LastMessage and UnreadCount unchanged.
            set { _messages = value ?? new ObservableCollection<SmsMessage>(); OnPropertyChanged(); }
        }

        [JsonPropertyName("timestamp")]
        public long Timestamp
        {
            get => _timestamp;
            set { if (_timestamp != value) { _timestamp = value; OnPropertyChanged(); OnPropertyChanged(nameof(Date)); } }
        }

        [JsonPropertyName("isGroupChat")]
        public bool IsGroupChat { get => _isGroupChat; set { if (_isGroupChat != value) { _isGroupChat = value; OnPropertyChanged(); } } }

        /// <summary>
        /// The source device fields are plain auto-properties and raise no change notifications.
        /// </summary>
        [JsonPropertyName("sourceDeviceId")]
        public string? SourceDeviceId { get; set; }

        [JsonPropertyName("sourceDeviceName")]
        public string? SourceDeviceName { get; set; }

        /// <summary>
        /// DisplayName uses the contact name, then the first participant, then the conversation Id
        /// when participants are empty.
        /// </summary>
        [JsonIgnore]
        public string DisplayName => ContactName ?? Participants.FirstOrDefault() ?? Id;

        [JsonIgnore]
        public DateTime Date => DateTimeOffset.FromUnixTimeMilliseconds(Timestamp).LocalDateTime;

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
        private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
        }
    }
}
