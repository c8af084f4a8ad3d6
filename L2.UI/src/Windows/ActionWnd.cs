/*
 * Draws the action window while Open is set. Three fixed groups of actions come from
 * Names.ActionsOf, and each is laid out as a six-column grid of slot cells under a section title.
 * Row counts are computed first so the window height fits every group before it is placed. Clicks
 * go through Tap: a repeat click on the same action within three seconds fires OnUse, and any
 * other click fires OnPick. The name of the picked action is shown under the grids.
 */
using System.Collections.Generic;
using L2.Data.L2text;
using L2.UI.Common;
using UnityEngine;

namespace L2.UI.Windows
{
    /// <summary>动作窗：坐下/社交动作，图标格子 + 分类标题。</summary>
    public sealed class ActionWnd
    {
        /// <summary>
        /// Cleared by the window's own close button; Draw does nothing while it is false.
        /// </summary>
        public bool Open;
        public Rect ScreenRect;

        /// <summary>双击触发。</summary>
        public System.Action<Names.ActionInfo> OnUse;
        /// <summary>单击登记。</summary>
        public System.Action<Names.ActionInfo> OnPick;

        /// <summary>
        /// Slot width and height; with six columns the window is 20 + 6×37 = 242 wide.
        /// </summary>
        private const float Cell = 37f, CellH = 36f;
        private const int Cols = 6;
        /// <summary>
        /// Ids passed to Names.ActionsOf, paired with their section titles.
        /// </summary>
        private static readonly (int Id, string Name)[] Groups =
        {
            (1, "基本动作"), (2, "队伍动作"), (3, "社交动作"),
        };

        private int _sel = -1;           // 已登记的 actionId（取消登记传 -1）
        private float _selTime;          // 双击判定

        public void Draw()
        {
            ScreenRect = Rect.zero;
            if (!Open) return;

            var groups = new List<(string Name, List<Names.ActionInfo> List)>();
            float h = 0f;
            foreach (var (id, nm) in Groups)
            {
                 var l = new List<Names.ActionInfo>(Names.ActionsOf(id));
                groups.Add((nm, l));
                // Ceiling division with a minimum of one row, so 7 actions make 2 rows and an
                // empty group still reserves a row. Each group adds 20 for its title, rows×36 and
                // 6 for spacing.
                int rows = Mathf.Max(1, (l.Count + Cols - 1) / Cols);
                h += 20 + rows * CellH + 6;
            }
            const float w = 20 + Cols * Cell;
            float total = CellH + h + 30;
            // TopPos supplies the position, falling back to a rect at (268, 110) with the computed
            // size.
            var r = L2Gui.Place("动作", L2Gui.TopPos("ActionWnd", w, total, new Rect(268, 110, w, total)));
            var body = L2Gui.Window(r, "动作", out bool closed);
            if (closed) { Open = false; return; }
            ScreenRect = L2Gui.Scr(r);

            var slotBg = UiTex.Get("ItemWindow.ItemWindow_DF_SlotBox");
            float y = body.y;
            foreach (var (nm, l) in groups)
            {
                L2Gui.Section(new Rect(body.x, y, w - 16, 18), nm);
                y += 20;
                int rows = Mathf.Max(1, (l.Count + Cols - 1) / Cols);
                for (int row = 0; row < rows; row++)
                    for (int c = 0; c < Cols; c++)
                    {
                        var cell = new Rect(body.x + c * Cell, y + row * CellH, Cell, CellH);
                        // The slot background is drawn for every cell, including empty trailing
                        // ones, so each row looks full.
                        L2Gui.TexPart(cell, slotBg, new Rect(0, 0, Cell, CellH));
                        int i = row * Cols + c;
                        if (i >= l.Count) continue;
                        var a = l[i];
                        var g = new Rect(cell.x + 1, cell.y + 1, 34, 34);
                        L2Gui.ItemCell(g, UiTex.Get(a.Icon), 0, 0, false, selected: _sel == a.Id);
                        L2Gui.TipSource(g, a.Name);
                        if (L2Gui.Hit(L2Gui.Scr(g))) Tap(a);
                    }
                y += rows * CellH + 6;
            }
            // Drawn only when an action is picked and Names.Action returns an entry for it.
            var last = _sel >= 0 ? Names.Action(_sel) : null;
            if (last != null)
                L2Gui.Label(new Rect(body.x, y, body.width, 16), last.Name, L2Gui.TextGold);
        }

        /// <summary>双击 = 执行，单击 = 登记。</summary>
        private void Tap(Names.ActionInfo a)
        {
            // A double tap needs the same action id and a gap under three seconds of real time.
            bool dbl = _sel == a.Id && Time.realtimeSinceStartup - _selTime < 3f;
            _sel = a.Id; _selTime = Time.realtimeSinceStartup;
            // Pushing _selTime to -10 makes the next click on the same action count as a pick
            // rather than a second use.
            if (dbl) { OnUse?.Invoke(a); _selTime = -10; }
            else OnPick?.Invoke(a);
        }
    }
}
