/*
 * Supplies the test settings: the client data folder, cached after its first read, and the run
 * mode, which rereads the file on every access. Both fall back to defaults when the file or the
 * key is missing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace L2.Boot
{
    // 测试设定档：每行一个「键=值」，# 开头为注解。
    // 编辑器里放在专案根目录，打包出来的版本放在 persistentDataPath。
    public static class TestSettings
    {
        static string _cd;

        public static string Root => Application.isEditor
            ? Path.GetFullPath(Path.Combine(Application.dataPath, ".."))
            : Application.persistentDataPath;

        public static string FilePath => Path.Combine(Root, "测试设定.txt");

        /// <summary>设定档里的 clientdata；没设定就用 Root 底下的 ClientData。读过一次后就记住。</summary>
        public static string ClientData
        {
            get
            {
                if (_cd != null) return _cd;
                var m = Read();
                // Cached for the rest of the session, so later edits to the file are not picked
                // up.
                _cd = m != null && m.TryGetValue("clientdata", out var v) && !string.IsNullOrWhiteSpace(v) ? v.Trim() : Path.Combine(Root, "ClientData");
                return _cd;
            }
        }

        /// <summary>設定檔不存在就回 null——要區分「走預設路線」與「從沒設定過」兩種情況的呼叫端會用到。</summary>
        public static Dictionary<string, string> Read()
        {
            if (!File.Exists(FilePath)) return null;
            // Keys are case-insensitive, and a later duplicate key overwrites an earlier one.
            var m = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var raw in File.ReadAllLines(FilePath))
            {
                var s = raw.Trim();
                if (s.Length == 0 || s.StartsWith("#")) continue;
                int eq = s.IndexOf('=');
                // Lines with no '=' or with '=' first are ignored, and the value keeps any further
                // '=' signs.
                if (eq <= 0) continue;
                m[s.Substring(0, eq).Trim()] = s.Substring(eq + 1).Trim();
            }
            return m;
        }

        public static string Mode
        {
            get
            {
                var m = Read();
                // A missing file, a missing key or a blank value all fall back to "game".
                return m != null && m.TryGetValue("mode", out var v) && !string.IsNullOrWhiteSpace(v) ? v.Trim().ToLowerInvariant() : "game";
            }
        }
    }
}
