// Engine stand-in (Unity): PlayerPrefs, kept in a JSON file ($TORNEREX_PREFS or ~/.config/tornerex/playerprefs.json).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;

namespace UnityEngine
{
    public static class PlayerPrefs
    {
        static readonly object Gate = new object();
        static Dictionary<string, object> _values;
        static string _loadedPath;

        static string FilePath
        {
            get
            {
                string p = Environment.GetEnvironmentVariable("TORNEREX_PREFS");
                if (!string.IsNullOrEmpty(p)) return p;
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config", "tornerex", "playerprefs.json");
            }
        }

        // Loads lazily; reloads if the file path (environment) changed since the last load.
        static Dictionary<string, object> Values
        {
            get
            {
                string path = FilePath;
                if (_values != null && path == _loadedPath) return _values;
                _loadedPath = path;
                _values = new Dictionary<string, object>();
                try
                {
                    if (File.Exists(path))
                    {
                        using var doc = JsonDocument.Parse(File.ReadAllText(path));
                        foreach (var p in doc.RootElement.EnumerateObject())
                        {
                            var v = p.Value;
                            if (v.ValueKind == JsonValueKind.String) _values[p.Name] = v.GetString();
                            else if (v.ValueKind == JsonValueKind.Number)
                            {
                                string raw = v.GetRawText();
                                if (raw.IndexOfAny(new[] { '.', 'e', 'E' }) < 0 && v.TryGetInt32(out int i)) _values[p.Name] = i;
                                else _values[p.Name] = (float)v.GetDouble();
                            }
                        }
                    }
                }
                catch (Exception e) { Debug.LogWarning("[PlayerPrefs] could not read " + path + ": " + e.Message); }
                return _values;
            }
        }

        static void Write()
        {
            string path = _loadedPath ?? FilePath;
            var sb = new StringBuilder("{\n");
            bool first = true;
            foreach (var kv in _values)
            {
                if (!first) sb.Append(",\n");
                first = false;
                sb.Append("  ");
                JsonUtility.WriteString(sb, kv.Key);
                sb.Append(": ");
                switch (kv.Value)
                {
                    case int i: sb.Append(i.ToString(CultureInfo.InvariantCulture)); break;
                    case float f:
                        string s = float.IsFinite(f) ? f.ToString("R", CultureInfo.InvariantCulture) : "0";
                        if (s.IndexOfAny(new[] { '.', 'e', 'E' }) < 0) s += ".0";
                        sb.Append(s);
                        break;
                    default: JsonUtility.WriteString(sb, (string)kv.Value); break;
                }
            }
            sb.Append("\n}\n");
            try
            {
                string dir = Path.GetDirectoryName(Path.GetFullPath(path));
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                File.WriteAllText(path, sb.ToString());
            }
            catch (Exception e) { Debug.LogWarning("[PlayerPrefs] could not write " + path + ": " + e.Message); }
        }

        static void Set(string key, object value)
        {
            // Each set rewrites the whole JSON file at once in this stub, whereas Unity keeps
            // changes in memory and writes them on Save or when the application quits.
            lock (Gate) { Values[key] = value; Write(); }
        }

        static T Get<T>(string key, T defaultValue)
        {
            lock (Gate) return Values.TryGetValue(key, out var v) && v is T t ? t : defaultValue;
        }

        public static void SetInt(string key, int value) => Set(key, value);
        public static void SetFloat(string key, float value) => Set(key, value);
        public static void SetString(string key, string value) => Set(key, value ?? "");
        public static int GetInt(string key, int defaultValue = 0) => Get(key, defaultValue);
        public static float GetFloat(string key, float defaultValue = 0f) => Get(key, defaultValue);
        public static string GetString(string key, string defaultValue = "") => Get(key, defaultValue);
        public static void DeleteKey(string key) { lock (Gate) { if (Values.Remove(key)) Write(); } }
        public static void Save() { lock (Gate) { _ = Values; Write(); } }
    }
}
