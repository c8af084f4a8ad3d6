using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace L2.UI.Common
{
    /// <summary>
    /// 界面布局表 system/uiconfig.ini（设计像素）。[窗口] 一节给窗口自己的位置和大小，
    /// [窗口.部件] 一节给窗口里的部件：
    ///   Rp / Ap = 锚点 1–9（九宫格，1 左上，5 正中，9 右下）：Rp 在参照物上，Ap 在自己身上；
    ///   X / Y = 从锚点再挪多少；W / H = 大小；
    ///   Rel = 参照的同窗部件（不写就是窗口本身）；Tex = 逗号分隔的贴图名；Hide=1 = 不显示。
    /// 没有这个文件时读程序旁随客户端带的那份 uiconfig.ini；那份里也没有的，各窗口用自己的默认值。
    /// </summary>
    public static class UiLayout
    {
        public sealed class Entry
        {
            public int Rp, Ap;
            public float X, Y, W, H;
            public string Rel;
            public bool Hide;
            public string[] Tex;
        }

        static Dictionary<string, Entry> _all;

        internal static void Reset() { _all = null; }

        static Dictionary<string, Entry> All()
        {
            if (_all != null) return _all;
            _all = new Dictionary<string, Entry>();
            string path = string.IsNullOrEmpty(UiTex.SystemDir) ? null : Path.Combine(UiTex.SystemDir, "uiconfig.ini");
            if (path == null || !File.Exists(path)) path = Path.Combine(AppContext.BaseDirectory, "uiconfig.ini");
            if (!File.Exists(path)) return _all;
            Entry cur = null;
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line[0] == ';' || line[0] == '#') continue;
                if (line[0] == '[' && line[line.Length - 1] == ']')
                {
                    cur = new Entry();
                    _all[line.Substring(1, line.Length - 2).Trim()] = cur;
                    continue;
                }
                int eq = line.IndexOf('=');
                if (cur == null || eq <= 0) continue;
                string k = line.Substring(0, eq).Trim(), v = line.Substring(eq + 1).Trim();
                switch (k)
                {
                    case "Rp": cur.Rp = (int)Num(v); break;
                    case "Ap": cur.Ap = (int)Num(v); break;
                    case "X": cur.X = Num(v); break;
                    case "Y": cur.Y = Num(v); break;
                    case "W": cur.W = Num(v); break;
                    case "H": cur.H = Num(v); break;
                    case "Rel": cur.Rel = v; break;
                    case "Hide": cur.Hide = v == "1" || v.Equals("true", StringComparison.OrdinalIgnoreCase); break;
                    case "Tex": cur.Tex = v.Split(','); for (int i = 0; i < cur.Tex.Length; i++) cur.Tex[i] = cur.Tex[i].Trim(); break;
                }
            }
            return _all;
        }

        static float Num(string v)
        {
            float f;
            return float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out f) ? f : 0f;
        }

        /// <summary>The window's own entry ([wnd]), or null.</summary>
        public static Entry Top(string wnd)
        {
            Entry e;
            return All().TryGetValue(wnd, out e) ? e : null;
        }

        /// <summary>The element's entry ([wnd.el]), or null.</summary>
        public static Entry Get(string wnd, string el)
        {
            Entry e;
            return All().TryGetValue(wnd + "." + el, out e) ? e : null;
        }

        /// <summary>
        /// The element's rect inside a w×h window, relative to the window's top-left; null when the
        /// ini has no entry or hides it. <paramref name="n"/> counts the Rel hops already followed:
        /// a chain longer than 8 (a loop) gives null.
        /// </summary>
        public static Rect? Place(string wnd, string el, float w, float h, int n = 0)
        {
            var e = Get(wnd, el);
            if (e == null || e.Hide || n > 8) return null;
            // The reference is the window itself, or the sibling named by Rel.
            Rect by = new Rect(0, 0, w, h);
            if (!string.IsNullOrEmpty(e.Rel))
            {
                Rect? sib = Place(wnd, e.Rel, w, h, n + 1);
                if (sib == null) return null;
                by = sib.Value;
            }
            Vector2 d = Anchor(by.width, by.height, e.Rp), a = Anchor(e.W, e.H, e.Ap);
            return new Rect(by.x + d.x - a.x + e.X, by.y + d.y - a.y + e.Y, e.W, e.H);
        }

        // The same 3x3 grid as L2Gui.TopPos: p=6 is (W, H/2), the middle of the right edge.
        static Vector2 Anchor(float W, float H, int p)
        {
            if (p <= 0) p = 1;
            return new Vector2(W * ((p - 1) % 3) * 0.5f, H * ((p - 1) / 3) * 0.5f);
        }
    }
}
