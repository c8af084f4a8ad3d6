/*
 * Draws the skill-learning window on each GUI pass from an AcquireSkillState. The left side is a
 * scrollable list of learnable skills, and the right side is a pane showing the selected skill's
 * requirements. Clicking a row records its index and fires OnInfo with that skill's id and level.
 * The pane lists requirements only once the state's InfoId and InfoLevel match that row; until
 * then it shows a loading line. The Learn button passes the selected Id and Level to OnLearn, and
 * both close paths fire OnClose.
 */
using System;
using System.Collections.Generic;
using L2.State.Skills;
using L2.UI.Common;
using UnityEngine;

namespace L2.UI.Windows
{
    /// <summary>学技能窗。左列表（图标 + 名字 + Lv + SP）；右边预览条件。</summary>
    public sealed class AcquireSkillWnd
    {
        /// <summary>
        /// Reset to Rect.zero at the start of every Draw, so it stays zero whenever the window is
        /// not shown.
        /// </summary>
        public Rect ScreenRect;

        /// <summary>
        /// These lookups default to empty strings, and an empty result makes the window fall back
        /// to a label built from the numeric id.
        /// </summary>
        public Func<int, string> SkillName  = _ => "";
        public Func<int, string> SkillIcon  = _ => "";
        public Func<int, string> ItemName   = _ => "";

        public Action<int, int> OnInfo;
        public Action<int, int> OnLearn;
        public Action OnClose;

        /// <summary>
        /// _row is the list index of the first visible entry. _sel is an index into a.List, or -1
        /// for none, and is cleared whenever the state is null or closed.
        /// </summary>
        private int _row, _sel = -1;

        public void Draw(AcquireSkillState a)
        {
            ScreenRect = Rect.zero;
            if (a == null || !a.Open) { _sel = -1; return; }
            // Works in screen units divided by L2Gui.S, then centres a 460×340 window in that
            // space.
            float sw = Screen.width / L2Gui.S, sh = Screen.height / L2Gui.S;
            var r = L2Gui.Place("技能学习", new Rect((sw - 460) / 2, (sh - 340) / 2, 460, 340));
            L2Gui.Fill(new Rect(r.x + 3, r.y + 3, r.width - 6, r.height - 6),
                new Color(0.07f, 0.07f, 0.08f, 1f));
            // Type 1 and 2 pick special titles; any other value uses the general title.
            var body = L2Gui.Window(r, a.Type == 1 ? "钓鱼技能" : a.Type == 2 ? "血盟技能" : "技能学习", out bool closed);
            // Assigned before the close check, so the rect is still set on the frame that reports
            // the close.
            ScreenRect = L2Gui.Scr(r);
            if (closed) { OnClose?.Invoke(); return; }

            var list = new Rect(body.x, body.y, 250, body.height - 34);
            L2Gui.Panel(list);
            // Only whole 36-unit rows count: a list 266 high gives 7 visible rows.
            int rows = (int)(list.height / 36);
            // Keeps the last page full: with 12 skills and 7 rows, _row stays in 0..5. It also
            // bounds the unclamped step from the down button on the following frame.
            _row = Mathf.Clamp(_row, 0, Mathf.Max(0, a.List.Count - rows));
            if (a.List.Count == 0) L2Gui.Label(new Rect(list.x + 6, list.y + 6, 230, 14), "没有可以学的技能", L2Gui.TextGray);
            for (int i = 0; i < rows && _row + i < a.List.Count; i++)
            {
                var it = a.List[_row + i];
                // Absolute index into a.List, which is what _sel stores.
                int idx = _row + i;
                var row = new Rect(list.x + 2, list.y + 2 + i * 36, list.width - 4, 34);
                if (idx == _sel) L2Gui.Fill(row, new Color(0.35f, 0.30f, 0.18f, 0.45f));
                var tex = UiTex.Get(SkillIcon(it.Id));
                var iconR = new Rect(row.x + 2, row.y + 1, 32, 32);
                if (tex != null) GUI.DrawTexture(L2Gui.Scr(iconR), tex);
                else L2Gui.Fill(iconR, new Color(0.2f, 0.2f, 0.25f));
                string nm = SkillName(it.Id);
                if (nm == "") nm = "技能 " + it.Id;
                // A MaxLevel of zero or less drops the "/max" suffix.
                L2Gui.Label(new Rect(row.x + 38, row.y + 2, row.width - 40, 14), nm + "  Lv" + it.Level + (it.MaxLevel > 0 ? "/" + it.MaxLevel : ""), L2Gui.TextWhite);
                L2Gui.Label(new Rect(row.x + 38, row.y + 18, row.width - 40, 14), "SP " + it.Sp.ToString("N0"), L2Gui.TextGold);
                if (L2Gui.Hit(L2Gui.Scr(row)))
                {
                    _sel = idx;
                    OnInfo?.Invoke(it.Id, it.Level);   // 要服务端把条件发下来
                }
            }
            if (a.List.Count > rows)
            {
                // Scrolls one row less than a page, so the old top row stays in view: rows 7 and
                // _row 10 give 4.
                if (L2Gui.Button(new Rect(list.xMax - 17, list.y + 2, 15, 15), "▲")) _row = Mathf.Max(0, _row - rows + 1);
                // Not clamped here; the clamp at the start of the next Draw brings it back into
                // range.
                if (L2Gui.Button(new Rect(list.xMax - 17, list.yMax - 17, 15, 15), "▼")) _row = _row + rows - 1;
            }

            // 右边预览
            var right = new Rect(list.xMax + 6, body.y, body.xMax - list.xMax - 6, list.height);
            L2Gui.Panel(right);
            if (_sel >= 0 && _sel < a.List.Count)
            {
                var it = a.List[_sel];
                float yy = right.y + 6;
                string nm = SkillName(it.Id); if (nm == "") nm = "技能 " + it.Id;
                L2Gui.Label(new Rect(right.x + 6, yy, right.width - 12, 14), nm + " Lv" + it.Level, L2Gui.TextGold); yy += 18;
                // Both Id and Level must match, so requirements that arrive for an earlier click
                // are not shown under a different row.
                if (a.InfoId == it.Id && a.InfoLevel == it.Level)
                {
                    L2Gui.Label(new Rect(right.x + 6, yy, right.width - 12, 14), "需要 SP " + a.InfoSp.ToString("N0"), L2Gui.TextWhite); yy += 16;
                    foreach (var pair in a.InfoReq)
                    {
                        // Each required item falls back to the generic label plus its id when
                        // ItemName returns empty.
                        L2Gui.Label(new Rect(right.x + 6, yy, right.width - 12, 14), "需要 " + (ItemName(pair.ItemId) != "" ? ItemName(pair.ItemId) : "物品 " + pair.ItemId) + " ×" + pair.Count, L2Gui.TextWhite);
                        yy += 16;
                    }
                }
                else L2Gui.Label(new Rect(right.x + 6, yy, right.width - 12, 14), "（条件载入中…）", L2Gui.TextGray);
            }
            else L2Gui.Label(new Rect(right.x + 6, right.y + 6, right.width - 12, 14), "点左边的技能看条件", L2Gui.TextGray);

            var learn = new Rect(body.xMax - 180, body.yMax - 28, 88, 26);
            // The button is evaluated first, so it draws even with no selection; OnLearn fires
            // only for an in-range _sel.
            if (L2Gui.Button(learn, "学习") && _sel >= 0 && _sel < a.List.Count) OnLearn?.Invoke(a.List[_sel].Id, a.List[_sel].Level);
            if (L2Gui.Button(new Rect(body.xMax - 88, body.yMax - 28, 86, 26), "关闭")) OnClose?.Invoke();
        }
    }
}
