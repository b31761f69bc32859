// Stand-in for the Unity engine: PlayerPrefs, kept in the file PlayerPrefs.json under Application.persistentDataPath.
// The file is read on first use (again when persistentDataPath changes) and written after every change.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace UnityEngine
{
    public class PlayerPrefs
    {
        sealed class Entry
        {
            public string Type { get; set; }
            public string Value { get; set; }
        }

        static readonly object s_Lock = new object();
        static Dictionary<string, Entry> s_Values;
        static string s_File;

        static Dictionary<string, Entry> Values
        {
            get
            {
                string file = Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");
                if (s_Values == null || s_File != file)
                {
                    s_File = file;
                    s_Values = new Dictionary<string, Entry>();
                    if (File.Exists(file))
                    {
                        try { s_Values = JsonSerializer.Deserialize<Dictionary<string, Entry>>(File.ReadAllText(file)) ?? new Dictionary<string, Entry>(); }
                        catch (Exception e) { Debug.LogWarning("PlayerPrefs: could not read " + file + ": " + e.Message); }
                    }
                }
                return s_Values;
            }
        }

        static void Set(string key, string type, string value)
        {
            if (key == null) throw new ArgumentNullException(nameof(key));
            lock (s_Lock)
            {
                Values[key] = new Entry { Type = type, Value = value };
                // Unity keeps changes in memory and writes them on Save or on quit. This stub
                // rewrites the whole file on every set and on every delete that removes a key.
                Write();
            }
        }

        static Entry Get(string key, string type)
        {
            if (key == null) return null;
            lock (s_Lock)
            {
                return Values.TryGetValue(key, out Entry e) && e.Type == type ? e : null;
            }
        }

        static void Write()
        {
            File.WriteAllText(s_File, JsonSerializer.Serialize(s_Values, new JsonSerializerOptions { WriteIndented = true }));
        }

        public static void SetInt(string key, int value) => Set(key, "int", value.ToString(CultureInfo.InvariantCulture));
        public static void SetFloat(string key, float value) => Set(key, "float", value.ToString("R", CultureInfo.InvariantCulture));
        public static void SetString(string key, string value) => Set(key, "string", value ?? string.Empty);

        public static int GetInt(string key) => GetInt(key, 0);
        public static int GetInt(string key, int defaultValue)
        {
            Entry e = Get(key, "int");
            return e != null && int.TryParse(e.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int v) ? v : defaultValue;
        }

        public static float GetFloat(string key) => GetFloat(key, 0f);
        public static float GetFloat(string key, float defaultValue)
        {
            Entry e = Get(key, "float");
            return e != null && float.TryParse(e.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out float v) ? v : defaultValue;
        }

        public static string GetString(string key) => GetString(key, string.Empty);
        public static string GetString(string key, string defaultValue) => Get(key, "string")?.Value ?? defaultValue;

        public static bool HasKey(string key)
        {
            if (key == null) return false;
            lock (s_Lock) return Values.ContainsKey(key);
        }

        public static void DeleteKey(string key)
        {
            if (key == null) return;
            lock (s_Lock)
            {
                if (Values.Remove(key)) Write();
            }
        }

        public static void Save()
        {
            lock (s_Lock)
            {
                // Save only rewrites what the last change already wrote to disk.
                if (s_Values != null) Write();
            }
        }
    }
}
