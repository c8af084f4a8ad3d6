/*
 * Draws the inventory window in an immediate-mode GUI pass: a left equipment panel that places
 * equipped items into fixed slot rectangles by their Location, and a right six-column grid of
 * unequipped items split over two tabs, followed by the selected item's name, the adena amount and
 * a load gauge. Draw reads Event.current, so it has to run inside the GUI event pass. Selection
 * state (_sel, _selTime) is shared by the cell highlight, the tooltip and Tap, which turns a first
 * click into OnSelect and a quick repeat into OnUse. Scroll owns _scroll, _dragY and _dragged for
 * wheel and drag scrolling of the grid.
 */
using System;
using System.Collections.Generic;
using L2.Data;
using L2.Data.L2text;
using L2.State;
using L2.State.Items;
using L2.State.Objects;
using L2.UI.Common;
using UnityEngine;

namespace L2.UI.Windows
{
    #region 道具清单
    /// <summary>
    /// Each Slots entry is a cell offset and size inside the 211×373 equipment panel; the last
    /// value is matched against InventoryItem.Location, not against BodyPart.
    /// </summary>
    public sealed class InventoryWnd
    {
        // (left, top, w, h, BodyPart)
        static readonly (float, float, float, float, int)[] Slots =
        {
            (7,  8, 36, 36,   1),
            (7,  47, 36, 36,  6),
            (7,  86, 36, 36, 11),
            (7, 125, 36, 36, 10),
            (7, 164, 36, 36, 12),
            (7, 204, 36, 36, 23),
            (7, 244, 36, 36,  0),
            (7, 283, 36, 36, 24),
            (7, 323, 36, 36,  5),
            (161, 8, 36, 36,  2),
            (161, 47, 36, 36, 3),
            (161, 86, 36, 36,  8),
            (161, 125, 36, 36, 9),
            (161, 165, 36, 36, 4),
            (161, 205, 36, 36,13),
            (161, 244, 36, 36,14),
            (161, 283, 36, 36,16),
            (161, 323, 36, 36, 7),
            (111, 323, 36, 36,15),
            (57, 323, 17, 18, 17),
            (74, 323, 17, 18, 18),
            (91, 323, 18, 18, 19),
            (57, 341, 17, 18, 20),
            (74, 341, 17, 18, 21),
            (91, 341, 18, 18, 22),
        };

        // 客户端原始槽位布局。
        const float EquipW = 211f, EquipH = 373f;
        /// <summary>
        /// Columns step 37 px and rows 36 px, so the grid is 6×37 = 222 px wide and 8×36 = 288 px
        /// tall.
        /// </summary>
        const float Cell = 37f, CellH = 36f;
        /// <summary>
        /// VisRows is also the minimum row count, so a short or empty list still draws 8 rows of
        /// empty slot boxes.
        /// </summary>
        const int Cols = 6, VisRows = 8;

        public bool Open;
        /// <summary>
        /// An empty name is replaced by "物品 {id}" in both the tooltip and the info line.
        /// </summary>
        public Func<int, string> ItemName = _ => "";
        /// <summary>
        /// Screen-space area of the window from the last Draw; Rect.zero while the window is hidden
        /// or was just closed.
        /// </summary>
        public Rect ScreenRect;

        /// <summary>
        /// 0 is the general tab and 1 the quest tab; switching tabs resets _scroll to 0.
        /// </summary>
        int _tab;
        /// <summary>
        /// ObjectId of the selected item, 0 when nothing is selected.
        /// </summary>
        int _sel;
        /// <summary>
        /// Time of the last select; Tap sets it to -10 after a use, so the forced tooltip stops and
        /// the next click selects again.
        /// </summary>
        float _selTime;
        /// <summary>
        /// Grid scroll offset in unscaled pixels, kept between 0 and maxScroll by Scroll.
        /// </summary>
        float _scroll;
        bool _dragged;  // 拖动滚动时屏蔽点击
        public Action<InventoryItem> OnUse, OnSelect;

        public void Draw(InventoryState inv, MyStats my)
        {
            // Reset first so that a hidden or closed window reports no screen area.
            ScreenRect = Rect.zero;
            if (!Open || inv == null) return;

            // Width = 211 + 6 + 222 + 30 = 469, leaving room for the scrollbar.
            float w = EquipW + 6 + Cols * Cell + 30, h = 417f;
            // The fallback rect, in unscaled units (Screen.width / L2Gui.S), puts the window 12 px
            // from the right edge at y = 70.
            Rect r = L2Gui.Place("道具清单", L2Gui.TopPos("InventoryWnd", w, h,
                new Rect(Screen.width / L2Gui.S - w - 12, 70, w, h)));
            Rect wr; bool close;
            wr = L2Gui.Window(r, "道具清单", out close);
            // Returning before ScreenRect is set leaves it at Rect.zero for the frame the window
            // closes.
            if (close) { Open = false; return; }
            ScreenRect = L2Gui.Scr(r);

            // 左边装备区（客户端背景 "InventoryWnd.Inventory_DF_EquipBg"，211×373）。
            var eq = new Rect(wr.x, wr.y, EquipW, EquipH);
            L2Gui.TexPart(eq, "InventoryWnd.Inventory_DF_EquipBg", new Rect(0, 0, EquipW, EquipH));
            // 装备格子（客户端 Inventory_DF_EquipSlot，211×373）
            L2Gui.TexPart(eq, "InventoryWnd.Inventory_DF_EquipSlot", new Rect(0, 0, EquipW, EquipH));
            // The first equipped item found for a Location wins. An item at location 5 whose
            // BodyPart has bit 0x4000 set is also drawn in slot 7 when slot 7 is empty.
            var equipMap = new Dictionary<int, InventoryItem>();
            foreach (var it in inv.Items.Values)
                if (it.Equipped && !equipMap.ContainsKey(it.Location)) equipMap[it.Location] = it;
            // 左/右手的语义取的是持有方向：武器方向反选时放在左手，我们照它的位置表画。
            // 这里按物品的部件位和方向再放一遍主手/左手
            if (equipMap.TryGetValue(5, out var rhItm) &&
                !equipMap.ContainsKey(7) && (rhItm.BodyPart & 0x4000) != 0)
                equipMap[7] = rhItm;
            // Slots without an item are skipped and show only the background textures.
            foreach (var (x, y, ww, hh, loc) in Slots)
                if (equipMap.TryGetValue(loc, out var it))
                {
                    var cell = new Rect(eq.x + x, eq.y + y, ww, hh);
                    // Equipped cells always show a count of 1 and pass the equipped flag.
                    L2Gui.ItemCell(cell, UiTex.ItemIcon(it.ItemId), 1, it.Enchant, true, _sel == it.ObjectId);
                    Tip(cell, it);
                    if (Hit(L2Gui.Scr(cell))) Tap(it);
                }

            // 右边列表
            float lx = wr.x + EquipW + 6, ly = wr.y;
            if (L2Gui.Tab(new Rect(lx, ly, 72, 22), "一般", _tab == 0)) { _tab = 0; _scroll = 0; }
            if (L2Gui.Tab(new Rect(lx + 74, ly, 72, 22), "任务", _tab == 1)) { _tab = 1; _scroll = 0; }
            var items = new List<InventoryItem>();
            int normalCount = 0;
            foreach (var it in inv.Items.Values)
            {
                if (it.Equipped) continue;
                // Items with Type2 3 are listed only on tab 1, and all other unequipped items only
                // on tab 0.
                bool quest = it.Type2 == 3;
                if (!quest) normalCount++;
                if (quest == (_tab == 1)) items.Add(it);
            }
            // Adena sorts first, then the rest by Location; for example, adena at Location 5 comes
            // before an item at Location 1.
            items.Sort((a, b) => a.ItemId == InventoryState.AdenaId ? -1 : b.ItemId == InventoryState.AdenaId ? 1 : a.Location.CompareTo(b.Location));

            // The count includes equipped and quest items, and the limit falls back to 80 when my
            // is null.
            L2Gui.Value(new Rect(lx + 150, ly, 72, 22), $"({inv.Items.Count}/{my?.InventoryLimit ?? 80})", L2Gui.TextGray);

            ly += 26;
            var grid = new Rect(lx, ly, Cols * Cell, VisRows * CellH);
            // With 50 items, (50 + 5) / 6 = 9 rows, and Max(8, 9) = 9.
            int rows = Mathf.Max(VisRows, (items.Count + Cols - 1) / Cols);
            // For 9 rows, 9×36 − 288 = 36 px of scroll; with 8 rows or fewer this is 0 and
            // scrolling is disabled.
            float maxScroll = Mathf.Max(0, rows * CellH - grid.height);
            // Runs before the cells are drawn, so this pass already uses the new, clamped offset.
            Scroll(L2Gui.Scr(grid), maxScroll);

            // Cell coordinates below are relative to the grid, and anything scrolled outside it is
            // clipped.
            GUI.BeginClip(L2Gui.Scr(grid));
            var slotTex = UiTex.Get("ItemWindow.ItemWindow_DF_SlotBox");
            // Only visible rows are drawn. With _scroll = 50, firstRow is 1 and rows 1–9 are drawn
            // (capped at rows), because a partial offset shows parts of 9 rows.
            int firstRow = Mathf.FloorToInt(_scroll / CellH);
            for (int row = firstRow; row < Mathf.Min(rows, firstRow + VisRows + 1); row++)
                for (int col = 0; col < Cols; col++)
                {
                    var cell = new Rect(col * Cell, row * CellH - _scroll, Cell, CellH);
                    L2Gui.TexPart(cell, slotTex, new Rect(0, 0, Cell, CellH));
                    int i = row * Cols + col;
                    // Empty slots past the end of the list still get their box texture.
                    if (i >= items.Count) continue;
                    var it = items[i];
                    var icon = new Rect(cell.x + 1, cell.y + 1, 34, 34);  // 客户端：SlotIcon 34×34，原点 (left+1, top+1)
                    L2Gui.ItemCell(icon, UiTex.ItemIcon(it.ItemId), it.Count, it.Enchant, false, _sel == it.ObjectId);
                    L2Gui.DragSource(icon, new L2Gui.DragItem
                    { Kind = L2Gui.DragItem.FromBag, Id = it.ObjectId, Icon = UiTex.ItemIcon(it.ItemId) });
                    Tip(icon, it);
                    if (Hit(L2Gui.Scr(icon))) Tap(it);
                }
            GUI.EndClip();

            // 滚动条
            var sb = new Rect(grid.xMax + 3, grid.y, 8, grid.height);
            L2Gui.Fill(sb, new Color(0, 0, 0, 0.4f));
            if (maxScroll > 0)
            {
                // Thumb size is the visible fraction: 288 / 324 ≈ 0.89 of the track, and it is
                // moved by _scroll / maxScroll along the remaining length.
                float vis = grid.height / (rows * CellH);
                L2Gui.Fill(new Rect(sb.x + 1, sb.y + (sb.height - sb.height * vis) * (_scroll / maxScroll), 6,
                    sb.height * vis), new Color(0.6f, 0.55f, 0.42f, 0.9f));
            }

            // 底部信息条：所选道具的名字、重量、金币
            float by = grid.yMax + 4;
            string sel = "";
            // Uses the same name fallback and enchant prefix as Tip; an ObjectId no longer in the
            // inventory leaves the line blank.
            if (_sel != 0 && inv.Items.TryGetValue(_sel, out var o)) { sel = ItemName(o.ItemId); if (sel == "") sel = $"物品 {o.ItemId}"; if (o.Enchant > 0) sel = $"+{o.Enchant} {sel}"; }
            L2Gui.Label(new Rect(lx, by, 234, 16), sel, L2Gui.TextGold);
            by += 18;
            L2Gui.TexPart(new Rect(lx, by, 18, 16), "Icon.Icon_DF_Common_Adena", new Rect(0, 0, 18, 16));
            L2Gui.Panel(new Rect(lx + 28, by, 206, 16));
            L2Gui.Value(new Rect(lx + 28, by, 202, 16), inv.Adena.ToString("N0"), L2Gui.TextWhite);
            by += 18;
            // 负重条（贴图 link "Exp"）
            L2Gui.TexPart(new Rect(lx, by + 1, 18, 14), "Icon.Icon_DF_Common_Weight", new Rect(0, 0, 18, 14));
            // Falls back to 0 when my is null or MaxLoad is 0, which avoids dividing by zero.
            float frac = my != null && my.MaxLoad > 0 ? (float)my.CurLoad / my.MaxLoad : 0f;
            L2Gui.Gauge(new Rect(lx + 28, by + 2, 206, 12), "Exp", frac, 1f, (frac * 100).ToString("0.00") + "%");
        }

        /// <summary>物品的说明文字，显示在悬浮说明的最后一行。</summary>
        public Func<int, string> ItemDesc = _ => "";
        /// <summary>
        /// Any non-empty grade adds a "等级" line to the tooltip.
        /// </summary>
        public Func<int, string> ItemGrade = Names.ItemGrade;

        /// <summary>
        /// Builds the hover text: name with enchant prefix, then grade, count (only above 1),
        /// equipped marker and description, skipping empty parts.
        /// </summary>
        void Tip(Rect cell, InventoryItem it)
        {
            string n = ItemName(it.ItemId);
            if (n == "") n = $"物品 {it.ItemId}";
            if (it.Enchant > 0) n = $"+{it.Enchant} {n}";
            var lines = new List<string>();
            string g = ItemGrade(it.ItemId);
            if (g != "") lines.Add($"等级 {g} 级");
            if (it.Count > 1) lines.Add($"数量 {it.Count:N0}");
            if (it.Equipped) lines.Add("<已装备>");
            string desc = ItemDesc(it.ItemId);
            if (!string.IsNullOrEmpty(desc)) lines.Add(desc);
            // Right after a select, the same text is also forced visible for 2.5 s; _selTime ≤ 0
            // after a use turns this off.
            L2Gui.TipSource(cell, n, lines.ToArray());
            // 刚选中的格子短时间内强制显示说明。
            if (_sel == it.ObjectId && _selTime > 0 && Time.realtimeSinceStartup - _selTime < 2.5f)
                L2Gui.TipForce(cell, n, lines.ToArray());
        }

        // 滚动写在这个窗口里一次性做完：鼠标滚轮一下 12 像素，竖直拖拽按拖动距离滚动。
        float _dragY = -1f;
        /// <summary>
        /// The wheel scrolls 12 px per delta unit. A press inside the grid arms a drag, and a
        /// release is seen through rawType, so a MouseUp already used by another control still
        /// disarms it.
        /// </summary>
        void Scroll(Rect sv, float maxScroll)
        {
            var e = Event.current;
            if (e.type == EventType.ScrollWheel && sv.Contains(e.mousePosition))
            { _scroll += e.delta.y * 12f; e.Use(); }
            else if (e.type == EventType.MouseDown && sv.Contains(e.mousePosition)) { _dragY = e.mousePosition.y; _dragged = false; }
            else if (e.type == EventType.MouseDrag && _dragY >= 0f && !L2Gui.DragBusy)
            {
                float dy = e.mousePosition.y - _dragY;
                // A drag starts only after moving more than 4 unscaled pixels; after that every
                // move scrolls. Dividing by S converts screen pixels to unscaled ones, and
                // dragging down lowers _scroll so the content follows the pointer.
                if (Mathf.Abs(dy) > 4f * L2Gui.S || _dragged)
                { _dragged = true; _scroll -= dy / L2Gui.S; _dragY = e.mousePosition.y; e.Use(); }
            }
            else if (e.rawType == EventType.MouseUp) _dragY = -1f;
            // Clamping each call also pulls the offset back when the list shrinks or the tab
            // changes.
            _scroll = Mathf.Clamp(_scroll, 0, maxScroll);
        }

        /// <summary>
        /// Logs presses and releases over the rect, then leaves the actual hit test to L2Gui.Hit.
        /// </summary>
        static bool Hit(Rect r)
        {
            var e = Event.current;
            if (e != null && (e.type == EventType.MouseDown || e.type == EventType.MouseUp) && r.Contains(e.mousePosition))
                Debug.Log($"[道具清单] {e.type} 次数 {e.clickCount}");
            return L2Gui.Hit(r, true);
        }

        // 第一次点（或距上次点击超过 3 秒）是选中、第二次是使用。点空格子不用管。
        void Tap(InventoryItem it)
        {
            Debug.Log($"[道具清单] 点 {it.ItemId}（双击 {Event.current?.clickCount}、距上次 {Time.realtimeSinceStartup - _selTime:0.00}、选中 {_sel == it.ObjectId}）");
            // && binds tighter than ||, so this is true for a system double-click or for a second
            // click on the already selected item within 3 s of selecting it.
            bool dbl = Event.current != null && Event.current.clickCount >= 2
                || (_sel == it.ObjectId && Time.realtimeSinceStartup - _selTime < 3f);
            if (dbl)
            {
                _sel = it.ObjectId;
                OnUse?.Invoke(it);
                // A third click on the same item then selects it again instead of using it twice.
                _selTime = -10;
            }
            else
            {
                _sel = it.ObjectId;
                _selTime = Time.realtimeSinceStartup;
                OnSelect?.Invoke(it);
            }
        }
    }
    #endregion
}
