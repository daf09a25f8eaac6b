/*
 * Builds a key-to-text table for the UI from Localization/en.json beside the executable, overlaid
 * by the file for the chosen or current UI language. The single shared instance loads at
 * construction, and Text and L look keys up, returning the key itself when no entry exists.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace SolbeZa.Core
{
    public sealed class Localizer
    {
        public static readonly Localizer Instance = new Localizer();

        private Dictionary<string, string> _strings = new();

        private Localizer()
        {
            Load(null);
        }

        /// <summary>
        /// Passing null uses the current UI culture's two-letter code. Example: en holds Save and
        /// Quit and de holds only Save, so with "de" Save comes from de and Quit falls back to
        /// English.
        /// </summary>
        public void Load(string? locale = null)
        {
            var culture = locale ?? System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
            var result = new Dictionary<string, string>();

            // Fallback to English
            var en = LoadJson("en");
            if (en != null)
            {
                foreach (var kv in en) result[kv.Key] = kv.Value;
            }

            // Override with locale
            if (culture != "en")
            {
                var loc = LoadJson(culture);
                if (loc != null)
                {
                    foreach (var kv in loc) result[kv.Key] = kv.Value;
                }
            }

            // The table is built separately and swapped in whole, so lookups see either the old
            // set or the new one.
            _strings = result;
        }

        /// <summary>
        /// Returns null when the file is missing or does not parse as a flat string-to-string JSON
        /// object.
        /// </summary>
        private static Dictionary<string, string>? LoadJson(string name)
        {
            var dir = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Localization");
            var path = System.IO.Path.Combine(dir, $"{name}.json");
            if (!System.IO.File.Exists(path)) return null;
            try
            {
                return JsonSerializer.Deserialize<Dictionary<string, string>>(System.IO.File.ReadAllText(path));
            }
            catch { return null; }
        }

        public string Text(string key) => _strings.TryGetValue(key, out var val) ? val : key;

        public static string L(string key) => Instance.Text(key);
    }
}
