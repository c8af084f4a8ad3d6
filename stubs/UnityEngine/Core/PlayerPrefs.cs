// Stand-in for the Unity engine: player preferences, kept in the file PlayerPrefs.txt in
// Application.persistentDataPath (one "kind<TAB>key<TAB>value" line each, kind i/f/s).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace UnityEngine
{
    /// <summary>
    /// Only part of Unity's PlayerPrefs exists in this stub: there is no SetFloat, HasKey,
    /// DeleteKey or DeleteAll.
    /// </summary>
    public static class PlayerPrefs
    {
        static Dictionary<string, object> s_Values;
        static string s_LoadedFrom;
        static readonly object s_Lock = new object();
        static bool s_Dirty;

        static string FilePath => Path.Combine(Application.persistentDataPath, "PlayerPrefs.txt");

        static Dictionary<string, object> Values
        {
            get
            {
                string path = FilePath;
                if (s_Values == null || s_LoadedFrom != path)
                {
                    s_Values = new Dictionary<string, object>();
                    s_LoadedFrom = path;
                    if (File.Exists(path))
                    {
                        foreach (var line in File.ReadAllLines(path, Encoding.UTF8))
                        {
                            var parts = line.Split('\t');
                            if (parts.Length != 3) continue;
                            string key = Unescape(parts[1]), val = Unescape(parts[2]);
                            switch (parts[0])
                            {
                                case "i": if (int.TryParse(val, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i)) s_Values[key] = i; break;
                                case "f": if (float.TryParse(val, NumberStyles.Float, CultureInfo.InvariantCulture, out float f)) s_Values[key] = f; break;
                                case "s": s_Values[key] = val; break;
                            }
                        }
                    }
                }
                return s_Values;
            }
        }

        static string Escape(string s) => s.Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\n", "\\n").Replace("\r", "\\r");

        static string Unescape(string s)
        {
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '\\' && i + 1 < s.Length)
                {
                    char n = s[++i];
                    sb.Append(n == 't' ? '\t' : n == 'n' ? '\n' : n == 'r' ? '\r' : n);
                }
                else sb.Append(c);
            }
            return sb.ToString();
        }

        public static void SetInt(string key, int value) { lock (s_Lock) { s_Dirty = true; Values[key] = value; } }
        public static void SetString(string key, string value) { lock (s_Lock) { s_Dirty = true; Values[key] = value ?? ""; } }

        public static int GetInt(string key) => GetInt(key, 0);
        public static int GetInt(string key, int defaultValue)
        {
            lock (s_Lock) return Values.TryGetValue(key, out var v) && v is int i ? i : defaultValue;
        }

        public static float GetFloat(string key, float defaultValue)
        {
            lock (s_Lock) return Values.TryGetValue(key, out var v) && v is float f ? f : defaultValue;
        }

        public static string GetString(string key) => GetString(key, "");
        public static string GetString(string key, string defaultValue)
        {
            lock (s_Lock) return Values.TryGetValue(key, out var v) && v is string s ? s : defaultValue;
        }

        // the player saves on exit what was changed since the last save
        internal static void SaveIfChanged()
        {
            lock (s_Lock) if (!s_Dirty) return;
            Save();
        }

        public static void Save()
        {
            lock (s_Lock)
            {
                s_Dirty = false;
                var sb = new StringBuilder();
                foreach (var kv in Values)
                {
                    string kind, val;
                    switch (kv.Value)
                    {
                        case int i: kind = "i"; val = i.ToString(CultureInfo.InvariantCulture); break;
                        case float f: kind = "f"; val = f.ToString("R", CultureInfo.InvariantCulture); break;
                        default: kind = "s"; val = (string)kv.Value; break;
                    }
                    sb.Append(kind).Append('\t').Append(Escape(kv.Key)).Append('\t').Append(Escape(val)).Append('\n');
                }
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                File.WriteAllText(FilePath, sb.ToString(), new UTF8Encoding(false));
            }
        }
    }
}
