/*
 * Draws world-event overlays in GUI units, which are screen pixels divided by L2Gui.S. These are a
 * red tint while RedSkyUntil is still ahead, a cutscene label, a marker per radar point and dice
 * results queued by OnDice. Radar coordinates go through ToWorld, and distances use MyPos. Dice
 * labels follow PosOf for their object. With the default delegates, distances are blank and dice
 * labels are skipped.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using L2.State.Events;
using L2.UI.Common;

namespace L2.UI.Hud
{
    // 世界事件呈现：
    // 红天期间整屏微红罩、特殊镜头时显示提示行；
    // 雷达目标（屏内箭头 + 距离，屏外贴边方向箭头 + 距离）；
    // 头顶「骰子 N 点」飞字，持续 3 秒。
    public sealed class WorldEventsHud
    {
        public Func<int, UnityEngine.Vector3?> PosOf = _ => null;
        public Func<UnityEngine.Vector3?> MyPos = () => null;
        /// <summary>
        /// By default the input (x, y, z) becomes Unity (y, z, x), so the third value is the
        /// height.
        /// </summary>
        public Func<int, int, int, UnityEngine.Vector3> ToWorld = (x, y, z) => new UnityEngine.Vector3(y, z, x);
        readonly List<(int obj, int n, float until)> _dice = new List<(int obj, int n, float until)>();
        /// <summary>
        /// Each roll shows for 3 seconds of real time, so time scale does not affect it.
        /// </summary>
        public void OnDice(int obj, int item, int n) => _dice.Add((obj, n, Time.realtimeSinceStartup + 3f));

        public void Draw(WorldEventState e)
        {
            if (e == null) return;
            var cam = Camera.main;
            float w = Screen.width / L2Gui.S, h = Screen.height / L2Gui.S;

            if (DateTime.UtcNow < e.RedSkyUntil)
                L2Gui.Fill(new Rect(0, 0, w, h), new Color(.6f, .05f, .02f, .18f));
            if (e.SpecialCam)
                L2Gui.LabelCenter(new Rect(0, 30, w, 16), "（过场中）", L2Gui.TextGray);

            if (cam == null) return;

            // 雷达目标
            var mine = MyPos();
            foreach (var (x, y, z) in e.Radar)
            {
                var pos = ToWorld(x, y, z);
                float dist = mine.HasValue ? Vector3.Distance(mine.Value, pos) : 0;
                Vector3 sp = cam.WorldToScreenPoint(pos + Vector3.up * 40f);
                bool ahead = sp.z > 0;
                var sx = sp.x / L2Gui.S; var sy = (Screen.height - sp.y) / L2Gui.S;
                var ds = dist > 0 ? $"{Mathf.RoundToInt(dist)}" : "";
                // In front of the camera and inside a 10-unit margin gives the on-screen marker;
                // anything else gets an edge arrow.
                if (ahead && sx > 10 && sx < w - 10 && sy > 10 && sy < h - 10)
                {
                    // 屏内：目标上方箭头
                    L2Gui.LabelCenter(new Rect(sx - 20, sy - 18, 40, 18), "▼", new Color(1f, .85f, .3f));
                    if (ds != "") L2Gui.Center(new Rect(sx - 30, sy, 60, 12), ds, L2Gui.TextGold);
                }
                else
                {   // 屏外：贴屏幕边缘的方向箭头
                    var dir = new Vector2(sx - w / 2, sy - h / 2);
                    // Points behind the camera project mirrored, so their direction is flipped.
                    if (!ahead) dir = -dir;
                    if (dir.sqrMagnitude < 1f) dir = Vector2.up;
                    dir.Normalize();
                    // 求方向线与边框交点
                    float k = Mathf.Min((w / 2 - 30) / Mathf.Max(.01f, Mathf.Abs(dir.x)),
                                        (h / 2 - 30) / Mathf.Max(.01f, Mathf.Abs(dir.y)));
                    var ep = new Vector2(w / 2, h / 2) + dir * k;
                    string ar = Mathf.Abs(dir.x) > Mathf.Abs(dir.y)
                                ? (dir.x > 0 ? "▶" : "◀") : (dir.y > 0 ? "▼" : "▲");
                    L2Gui.LabelCenter(new Rect(ep.x - 15, ep.y - 12, 30, 24), ar, new Color(1f, .85f, .3f));
                    if (ds != "") L2Gui.Center(new Rect(ep.x - 30, ep.y + 10, 60, 12), ds, L2Gui.TextGold);
                }
            }

            // 骰子飞字
            float now = Time.realtimeSinceStartup;
            // Expired rolls are removed before drawing, so the list holds only entries less than 3
            // seconds old.
            _dice.RemoveAll(d => d.until < now);
            foreach (var d in _dice)
            {
                var p = PosOf(d.obj);
                if (p == null) continue;
                Vector3 sp = cam.WorldToScreenPoint(p.Value + Vector3.up * 70f);
                if (sp.z <= 0) continue;
                L2Gui.LabelCenter(new Rect(sp.x / L2Gui.S - 40, (Screen.height - sp.y) / L2Gui.S - 10, 80, 20),
                    "骰子 " + d.n + " 点", L2Gui.TextGold);
            }
        }
    }
}
