/*
 * Holds one app entry read from or written to JSON, with change notification so bound UI updates
 * when a field is set. Two extra properties track a pending notification toggle and its last error
 * for display only, and they are kept out of JSON.
 */
using System.ComponentModel;
using System.Text.Json.Serialization;

namespace SolbeZa.Models
{
    public class AndroidApp : INotifyPropertyChanged
    {
        private string _packageName = "";
        private string _name = "";

        [JsonPropertyName("packageName")]
        public string PackageName { get => _packageName; set { _packageName = value; OnPropertyChanged(); } }

        [JsonPropertyName("name")]
        public string Name { get => _name; set { _name = value; OnPropertyChanged(); } }
        private string? _iconUrl;

        [JsonPropertyName("iconUrl")]
        public string? IconUrl { get => _iconUrl; set { _iconUrl = value; OnPropertyChanged(); } }

        private bool _listening;

        [JsonPropertyName("listening")]
        public bool Listening { get => _listening; set { _listening = value; OnPropertyChanged(); } }

        private bool _systemApp;

        [JsonPropertyName("systemApp")]
        public bool SystemApp { get => _systemApp; set { _systemApp = value; OnPropertyChanged(); } }

        private bool _isNotificationTogglePending;

        /// <summary>
        /// This is local UI state, so JSON never reads or writes it.
        /// </summary>
        [JsonIgnore]
        public bool IsNotificationTogglePending
        {
            get => _isNotificationTogglePending;
            set { _isNotificationTogglePending = value; OnPropertyChanged(); }
        }

        private string _lastNotificationToggleError = string.Empty;

        [JsonIgnore]
        public string LastNotificationToggleError
        {
            get => _lastNotificationToggleError;
            set { _lastNotificationToggleError = value; OnPropertyChanged(); }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// Every setter in this class calls this without comparing values, so assigning an
        /// unchanged value still raises PropertyChanged; CallerMemberName fills in the name of the
        /// calling property.
        /// </summary>
        private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
