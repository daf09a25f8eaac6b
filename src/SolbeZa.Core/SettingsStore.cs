/*
 * Keeps string settings in a JSON object file under the roaming application data folder. The file
 * is loaded lazily once into a cache shared by all callers, and every Set rewrites the whole file.
 * The typed setters store text forms that the typed getters parse back, and all cache access goes
 * through one lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace SolbeZa.Core
{
    public static class SettingsStore
    {
        private static readonly string SettingsDir = System.IO.Path.Combine(
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
            "SolbeZa");
        private static readonly string SettingsFile = System.IO.Path.Combine(SettingsDir, "settings.json");

        private static Dictionary<string, string> _cache = new();
        private static bool _loaded;
        private static readonly object _lock = new object();

        /// <summary>
        /// This is a double-checked load: the outer test skips the lock once loaded. _loaded is set
        /// even when reading or parsing fails, so a damaged file gives an empty cache, is not read
        /// again, and is overwritten by the next Save.
        /// </summary>
        private static void EnsureLoaded()
        {
            if (_loaded) return;
            lock (_lock)
            {
                if (_loaded) return;
                try
                {
                    if (System.IO.File.Exists(SettingsFile))
                    {
                        var json = System.IO.File.ReadAllText(SettingsFile);
                        _cache = JsonSerializer.Deserialize<Dictionary<string, string>>(json) ?? new();
                    }
                }
                catch { _cache = new(); }
                _loaded = true;
            }
        }

        public static string? Get(string key)
        {
            EnsureLoaded();
            lock (_lock)
            {
                return _cache.TryGetValue(key, out var val) ? val : null;
            }
        }

        public static bool GetBool(string key, bool defaultValue = false)
        {
            var val = Get(key);
            // A stored value that does not parse, such as "yes", yields false rather than the
            // default; only a missing key returns defaultValue.
            return val == null ? defaultValue : bool.TryParse(val, out var result) && result;
        }

        public static int GetInt(string key, int defaultValue = 0)
        {
            var val = Get(key);
            return val != null && int.TryParse(val, out var result) ? result : defaultValue;
        }

        public static void Set(string key, string? value)
        {
            EnsureLoaded();
            lock (_lock)
            {
                _cache[key] = value!;
                // Saving inside the lock keeps file writes from different threads in step with the
                // cache. Save ignores write errors, so the cache can hold values the file lacks.
                Save();
            }
        }

        public static void Set(string key, bool value) => Set(key, value.ToString());
        public static void Set(string key, int value) => Set(key, value.ToString());

        private static void Save()
        {
            try
            {
                System.IO.Directory.CreateDirectory(SettingsDir);
                var json = JsonSerializer.Serialize(_cache, new JsonSerializerOptions { WriteIndented = true });
                System.IO.File.WriteAllText(SettingsFile, json);
            }
            catch (System.Exception) { }
        }
    }
}
