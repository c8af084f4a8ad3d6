/*
 * Draws the duel overlay from a DuelState: a large shadowed banner for the current phase, and,
 * while the duel is running, a column of opponent frames showing name, level, class and CP/HP/MP
 * gauges. Draw also changes the state. Once the outcome banner has been up for three seconds, it
 * sets the phase back to None, so later calls draw nothing until the phase changes again.
 */
using System;
using L2.State.Social;
using L2.UI.Common;
using UnityEngine;

namespace L2.UI.Windows
{
    /// <summary>
    /// 决斗：阶段闪讯息、决斗期间左侧列出对手选框（名字 Lv 职业与 CP HP MP）。
    /// </summary>
    public sealed class DuelWnd
    {
        public Rect ScreenRect;
        /// <summary>
        /// Maps a class id to a display name. An empty result makes the frame leave the class out.
        /// </summary>
        public Func<int, string> ClassName = id => "";
        /// <summary>对手选框顶端的 y（游戏坐标）。</summary>
        public float Top = 220f;

        public void Draw(DuelState d)
        {
            ScreenRect = Rect.zero;
            if (d == null || d.Phase == DuelState.None) return;
            float sw = Screen.width / L2Gui.S, sh = Screen.height / L2Gui.S;

            // Seconds since the phase began. The Start and Outcome banners show only while this is
            // under 3, but the Prepare banner stays for the whole phase.
            var age = (DateTime.UtcNow - d.PhaseAt).TotalSeconds;
            string msg = d.Phase == DuelState.Prepare ? (d.PartyDuel ? "队伍决斗准备" : "决斗准备")
                      : d.Phase == DuelState.Start && age < 3 ? "决斗开始！"
                      : d.Phase == DuelState.Outcome && age < 3 ? "决斗结束" : null;
            if (msg != null)
            {
                var st = new GUIStyle(GUI.skin.label)
                {
                    fontSize = Mathf.RoundToInt(26 * L2Gui.S),
                    alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold,
                };
                var rr = L2Gui.Scr(new Rect(0, sh * 0.28f, sw, 40));
                // The banner is drawn twice: first in dark colour, offset by 2 units as a drop
                // shadow, then in the phase colour on top.
                st.normal.textColor = new Color(0, 0, 0, 0.8f);
                GUI.Label(new Rect(rr.x + 2, rr.y + 2, rr.width, rr.height), msg, st);
                st.normal.textColor = d.Phase == DuelState.Start ? new Color(1f, 0.45f, 0.3f) : L2Gui.TextGold;
                GUI.Label(rr, msg, st);
            }
            // Outcome is cleared here, inside the draw call, by writing to the shared DuelState.
            if (d.Phase == DuelState.Outcome && age >= 3) { d.Phase = DuelState.None; return; }

            if (d.Phase != DuelState.Start || d.Enemies.Count == 0) return;

            // ---- 对手选框 ------------------------------------------------------
            const float W = 170f, H = 46f;
            int i = 0;
            float x = 15f, y = Top;
            // The column height is the enemy count × 46, and ScreenRect is taken from it after the
            // loop. For example, 3 enemies give a 170 × 138 rect at (15, Top).
            var win = new Rect(x, y, W, d.Enemies.Count * H);
            foreach (var e in d.Enemies.Values)
            {
                // Each frame is 2 units shorter than its 46-unit stride, which leaves a gap
                // between rows.
                var r = new Rect(x, y + i * H, W, H - 2);
                L2Gui.SmallFrame(r);
                L2Gui.Fill(new Rect(r.x + 1, r.y + 1, r.width - 2, r.height - 2), new Color(0.25f, 0.04f, 0.04f, 0.35f));

                string cls = ClassName(e.ClassId);
                L2Gui.Label(new Rect(r.x + 5, r.y + 2, r.width - 10, 13),
                    $"{e.Name}  Lv{e.Level}" + (cls != "" ? "  " + cls : ""), new Color(1f, 0.6f, 0.5f));
                // 三条：CP HP MP
                L2Gui.Gauge(new Rect(r.x + 5, r.y + 16, r.width - 10, 8), "CP", e.Cp, Math.Max(1, e.MaxCp));
                // Maximums are raised to at least 1, so Gauge never receives a zero maximum.
                L2Gui.Gauge(new Rect(r.x + 5, r.y + 25, r.width - 10, 8), "HP", e.Hp, Math.Max(1, e.MaxHp));
                L2Gui.Gauge(new Rect(r.x + 5, r.y + 34, r.width - 10, 8), "MP", e.Mp, Math.Max(1, e.MaxMp));
                i++;
            }
            ScreenRect = L2Gui.Scr(win);
        }
    }
}
