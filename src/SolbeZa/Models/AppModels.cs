/*
 * Maps each tab identifier to the label and glyph the UI shows, and flags which tabs count as
 * premium. Also defines the envelope shape for JSON messages: a type string plus an untyped
 * payload.
 */
using System.Text.Json.Serialization;

namespace SolbeZa.Models
{
    public static class TabIdentifierExtensions
    {
        /// <summary>
        /// Unlisted values fall back to the enum name; Transfers is labelled File Manager rather
        /// than by its identifier.
        /// </summary>
        public static string DisplayName(this TabIdentifier tab) => tab switch
        {
            TabIdentifier.Notifications => "Notifications",
            TabIdentifier.Messages => "Messages",
            TabIdentifier.Calls => "Calls",
            TabIdentifier.Apps => "Apps",
            TabIdentifier.Transfers => "File Manager",
            TabIdentifier.Photos => "Photos",
            TabIdentifier.P2P => "P2P",
            TabIdentifier.Help => "Help",
            TabIdentifier.Settings => "Settings",
            TabIdentifier.Qr => "Scan QR",
            _ => tab.ToString()
        };

        /// <summary>
        /// Returns single-character glyph strings, and any unlisted tab gets the fallback glyph.
        /// </summary>
        public static string Icon(this TabIdentifier tab) => tab switch
        {
            TabIdentifier.Notifications => "\uEA8F",
            TabIdentifier.Messages => "\uE8BD",
            TabIdentifier.Calls => "\uE717",
            TabIdentifier.Apps => "\uE71D",
            TabIdentifier.Transfers => "\uE896",
            TabIdentifier.Photos => "\uE722",
            TabIdentifier.P2P => "\uE968",
            TabIdentifier.Help => "\uE897",
            TabIdentifier.Settings => "\uE713",
            TabIdentifier.Qr => "\uE8B7",
            _ => "\uE700"                              // Fallback
        };

        public static bool IsPremiumFeature(this TabIdentifier tab) => tab
            is TabIdentifier.Apps or TabIdentifier.Transfers or TabIdentifier.Photos;
    }

    public class WsMessage
    {
        [JsonPropertyName("type")]
        public string Type { get; set; } = string.Empty;
        /// <summary>
        /// Because the type is object, System.Text.Json deserializes the payload into a
        /// JsonElement, so readers must look at Type before converting it.
        /// </summary>
        [JsonPropertyName("data")]
        public object? Data { get; set; }
    }
}
