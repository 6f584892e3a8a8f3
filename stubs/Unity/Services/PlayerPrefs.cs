// Stand-in for the Unity engine: PlayerPrefs kept in a JSON file.
using System;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Player preferences in a JSON file whose path is the STANDIN_PLAYERPREFS environment variable
    /// (default ~/.hotupdate-standin/playerprefs.json), read again whenever the variable changes and
    /// written on every Set, Delete and Save.
    /// </summary>
    public static class PlayerPrefs
    {
        /// <summary>
        /// In this stub, values are read from a JSON file whose path comes from STANDIN_PLAYERPREFS
        /// and reloaded when that variable changes; Unity uses a fixed storage place for each
        /// platform.
        /// </summary>
        private static readonly object _lock = new object();
        private static string _path;
        private static JObject _values = new JObject();

        public static string GetString(string key, string defaultValue = "") => Get(key, JTokenType.String, defaultValue);

        public static int GetInt(string key, int defaultValue = 0) => Get(key, JTokenType.Integer, defaultValue);

        public static void SetString(string key, string value) => Set(key, new JValue(value ?? ""));

        public static void SetInt(string key, int value) => Set(key, new JValue(value));

        public static bool HasKey(string key)
        {
            lock (_lock) return Values().ContainsKey(key);
        }

        public static void DeleteKey(string key)
        {
            lock (_lock)
            {
                Values().Remove(key);
                Write();
            }
        }

        public static void Save()
        {
            lock (_lock)
            {
                Values();
                Write();
            }
        }

        private static T Get<T>(string key, JTokenType type, T defaultValue)
        {
            lock (_lock) return Values().TryGetValue(key, out var token) && token.Type == type ? token.ToObject<T>() : defaultValue;
        }

        private static void Set(string key, JValue value)
        {
            lock (_lock)
            {
                Values()[key] = value;
                // The file is written on every Set and DeleteKey, unlike Unity, which keeps
                // changes in memory until Save or application quit.
                Write();
            }
        }

        private static JObject Values()
        {
            var path = Environment.GetEnvironmentVariable("STANDIN_PLAYERPREFS");
            if (string.IsNullOrEmpty(path))
                path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".hotupdate-standin", "playerprefs.json");
            if (path == _path) return _values;
            _path = path;
            _values = new JObject();
            if (File.Exists(path))
            {
                try { _values = (JObject)JsonUtility.Parse(File.ReadAllText(path)); }
                catch (Exception e) when (e is JsonException || e is InvalidCastException) { Debug.LogWarning("PlayerPrefs file unreadable, starting empty: " + path + " (" + e.Message + ")"); }
            }
            return _values;
        }

        private static void Write()
        {
            var dir = Path.GetDirectoryName(Path.GetFullPath(_path));
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            var temp = _path + ".tmp";
            File.WriteAllText(temp, _values.ToString(Formatting.Indented));
            File.Move(temp, _path, true);
        }
    }
}
