/*
 * Draws two separate windows for attribute stones. The enchant window lets the player pick a
 * weapon or armor from the inventory for the stone described in AttributeState. The remove window
 * offers only items listed in a.Removable, together with each item's fee. Each Draw method resets
 * its own rect every frame, and clears its own selection and returns early while its window is
 * closed. Both place named controls through a local P helper, draw items through NpcShopWnd.Grid,
 * and act only through the callbacks. Result lines come from timestamps in the state and show for
 * six seconds.
 */
using System;
using System.Collections.Generic;
using L2.State.Attribute;
using L2.State.Items;
using L2.UI.Common;
using UnityEngine;

namespace L2.UI.Windows
{
    /// <summary>属性强化/去除窗。</summary>
    public sealed class AttributeWnd
    {
        public Rect ScreenRect;                // 强化窗
        public Rect RemoveRect;                // 去除窗（与上并存，各窗都得挡输入）
        public Func<int, string> ItemName = _ => "";

        public Action<int> OnEnchant;                        // 选中物品 ObjectId
        public Action OnCancelEnchant;
        public Action<int, int> OnRemove;                    // (ObjectId, Element)
        public Action OnCloseRemove;                         // 关去除窗（X/取消）

        /// <summary>
        /// One colour per element value 0–5, indexed the same way as AttributeState.Names; every
        /// lookup is range-guarded first.
        /// </summary>
        private static readonly Color[] ElemCol =
            { new Color(1f, .4f, .3f), new Color(.4f, .6f, 1f), new Color(.5f, .95f, .6f),
              new Color(.85f, .7f, .4f), new Color(1f, 1f, .8f), new Color(.75f, .5f, 1f) };

        /// <summary>
        /// Holds an ObjectId, with 0 meaning none; OK sends nothing while it is 0.
        /// </summary>
        private int _sel;                      // 强化：选中物品
        /// <summary>
        /// Grid scroll offset, updated by reference inside NpcShopWnd.Grid.
        /// </summary>
        private int _row;
        /// <summary>
        /// _relem is an element value, with -1 meaning none. _rsel is an ObjectId, with 0 meaning
        /// none.
        /// </summary>
        private int _relem = -1, _rsel;       // 去除：选中属性槽 / 选中物品
        private int _rrow;

        public void Draw(AttributeState a, InventoryState inv)
        {
            ScreenRect = Rect.zero;
            if (a == null || !a.EnchantOpen || inv == null) { _sel = 0; return; }

            // Uses the stored size when there is one, otherwise 254×359.
            var size = L2Gui.TopSize("AttributeEnchantWnd", new Vector2(254, 359));
            float sw = Screen.width / L2Gui.S, sh = Screen.height / L2Gui.S;
            // Centred, but the top is kept at least 10 units down when the window is taller than
            // the screen.
            var r = L2Gui.Place("属性强化", new Rect((sw - size.x) / 2, Mathf.Max(10, (sh - size.y) / 2),
                                                     size.x, size.y));
            L2Gui.Fill(new Rect(r.x + 3, r.y + 3, r.width - 6, r.height - 6),
                new Color(0.07f, 0.07f, 0.08f, 1f));
            var body = L2Gui.Window(r, "属性强化", out bool closed);
            ScreenRect = L2Gui.Scr(r);
            if (closed) { OnCancelEnchant?.Invoke(); return; }
            // Returns the rect from L2Gui.L for the named control when its width is positive;
            // otherwise it uses the given offset from the window corner.
            Rect P(string n, float x, float y, float w, float h) { var ax = L2Gui.L("AttributeEnchantWnd", n, r); return ax.width > 0 ? ax : new Rect(r.x + x, r.y + y, w, h); }

            // 使用的属性道具
            L2Gui.Label(P("txtScrollNameStr", 12, 35, 230, 16), "使用的属性道具", L2Gui.TextGray);
            var stoneRow = P("txtScrollNameBg", 6, 51, 240, 26);
            L2Gui.Panel(stoneRow);
            var stoneNm = ItemName(a.StoneItemId); if (stoneNm == "") stoneNm = "物品 " + a.StoneItemId;
            // The element hint appears only for element values 0–5.
            string stoneHint = a.Element >= 0 && a.Element < 6
                ? $"（{AttributeState.Names[a.Element]}属性，最高 {a.MaxLevel} 阶）" : "";
            L2Gui.Label(new Rect(stoneRow.x + 6, stoneRow.y + 5, stoneRow.width - 12, 16),
                        stoneNm + stoneHint,
                        a.Element >= 0 && a.Element < 6 ? ElemCol[a.Element] : L2Gui.TextWhite);

            // 物品选择
            L2Gui.Label(P("txtItemSelectStr", 12, 83, 230, 16), "选择要加属性的装备", L2Gui.TextGray);
            var items = new List<InventoryItem>();
            // Only Type2 0 or 1 is offered, which the empty-grid label calls weapons and armor.
            foreach (var it in inv.Items.Values) if (it.Type2 == 0 || it.Type2 == 1) items.Add(it);
            // Equipped items come first, because comparing y to x puts true before false; ties are
            // ordered by ascending ItemId.
            items.Sort((x, y) => y.Equipped.CompareTo(x.Equipped) != 0
                ? y.Equipped.CompareTo(x.Equipped) : x.ItemId.CompareTo(y.ItemId));
            var gridR = P("ItemWnd", 11, 104, 232, 216);
            L2Gui.Nine(new Rect(gridR.x - 4, gridR.y - 4, gridR.width + 6, gridR.height + 6),
                       "GroupBox.GroupBox_DF", 3);
            if (items.Count == 0) L2Gui.Label(new Rect(gridR.x + 4, gridR.y + 4, 220, 14), "背包里没有武器、防具", L2Gui.TextGray);
            NpcShopWnd.Grid(gridR, items, ref _row, (it, cell) => {
                L2Gui.ItemCell(cell, UiTex.ItemIcon(it.ItemId), 1, it.Enchant, it.Equipped, selected: _sel == it.ObjectId);
                L2Gui.TipSource(cell, Title(it), ElemText(it));
                // Selection is by ObjectId, so it follows the item through re-sorting.
                if (L2Gui.Hit(L2Gui.Scr(cell))) _sel = it.ObjectId;
            });

            // The message shows only when LastAdded is non-negative and ResultAt is less than six
            // seconds old in UTC.
            if (a.LastAdded >= 0 && (DateTime.UtcNow - a.ResultAt).TotalSeconds < 6)
                L2Gui.Label(new Rect(r.x + 12, r.y + 308, 230, 14),
                            "属性加了 " + a.LastAdded, L2Gui.TextGold);

            // _sel is kept after sending, so the same item can be enchanted again.
            if (L2Gui.Button(P("btnOK", 44, 326, 84, 27), "确定") && _sel != 0) OnEnchant?.Invoke(_sel);
            // Clears the selection before notifying, so a reopened window starts empty.
            if (L2Gui.Button(P("btnCancel", 127, 326, 84, 27), "取消")) { _sel = 0; OnCancelEnchant?.Invoke(); }
        }

        /// <summary>去除窗（AttributeRemoveWnd）：物品 + 属性 + 手续费。</summary>
        public void DrawRemove(AttributeState a, InventoryState inv)
        {
            RemoveRect = Rect.zero;
            // Clears both the item and element choice while the remove window is closed.
            if (a == null || !a.RemoveOpen || inv == null) { _rsel = 0; _relem = -1; return; }

            var size = L2Gui.TopSize("AttributeRemoveWnd", new Vector2(254, 378));
            float sw = Screen.width / L2Gui.S, sh = Screen.height / L2Gui.S;
            var r = L2Gui.Place("属性去除", new Rect((sw - size.x) / 2, Mathf.Max(10, (sh - size.y) / 2),
                                                     size.x, size.y));
            L2Gui.Fill(new Rect(r.x + 3, r.y + 3, r.width - 6, r.height - 6),
                new Color(0.07f, 0.07f, 0.08f, 1f));
            var body = L2Gui.Window(r, "属性去除", out bool closed);
            RemoveRect = L2Gui.Scr(r);
            if (closed) { OnCloseRemove?.Invoke(); return; }
            Rect P(string n, float x, float y, float w, float h) { var ax = L2Gui.L("AttributeRemoveWnd", n, r); return ax.width > 0 ? ax : new Rect(r.x + x, r.y + y, w, h); }

            L2Gui.Label(P("txtItemSelectStr", 12, 35, 230, 16), "选择要去除属性的装备", L2Gui.TextGray);

            var items = new List<InventoryItem>();
            var remMap = new Dictionary<int, long>();          // objectId → 手续费
            // Entries whose ObjectId is not in the inventory are skipped. A duplicate ObjectId
            // adds the item twice and keeps the later fee.
            foreach (var rm in a.Removable)
                if (inv.Items.TryGetValue(rm.ObjectId, out var it)) { items.Add(it); remMap[rm.ObjectId] = rm.Fee; }
            var gridR = P("ItemWnd", 11, 55, 232, 144);
            L2Gui.Nine(new Rect(gridR.x - 4, gridR.y - 4, gridR.width + 6, gridR.height + 6),
                       "GroupBox.GroupBox_DF", 3);
            if (items.Count == 0) L2Gui.Label(new Rect(gridR.x + 4, gridR.y + 4, 220, 14), "没有带属性的装备", L2Gui.TextGray);
            NpcShopWnd.Grid(gridR, items, ref _rrow, (it, cell) => {
                L2Gui.ItemCell(cell, UiTex.ItemIcon(it.ItemId), 1, it.Enchant, it.Equipped, selected: _rsel == it.ObjectId);
                L2Gui.TipSource(cell, Title(it), ElemText(it));
                // Picking an item clears the element choice, since each item has its own element
                // slots.
                if (L2Gui.Hit(L2Gui.Scr(cell))) { _rsel = it.ObjectId; _relem = -1; }
            });

            // 属性选择：一格一条属性，多出的格留空。
            L2Gui.Label(P("txtAttributeSelectStr", 12, 209, 230, 16), "选择要去除的属性", L2Gui.TextGray);
            var elems = new List<(int E, int Power)>();
            InventoryItem sel = null;
            // The item is looked up again every frame. If it has left the inventory, elems stays
            // empty and every slot is drawn blank.
            if (_rsel != 0 && inv.Items.TryGetValue(_rsel, out sel))
            {
                // A weapon yields at most one element. Armor yields each positive defence, but
                // only the first three found get a slot.
                if (sel.Type2 == 0)
                {                                              // 武器：一格攻击属性
                    if (sel.AttackElement >= 0 && sel.AttackElement < 6 && sel.AttackElementPower > 0)
                        elems.Add((sel.AttackElement, sel.AttackElementPower));
                }
                else for (int e = 0; e < 6; e++)               // 防具：逐个防御属性
                    if (sel.ElementDefense[e] > 0) elems.Add((e, sel.ElementDefense[e]));
            }
            // Three slots laid out 27 apart from y 227, using the control names btnListSelect0–2.
            for (int r2 = 0; r2 < 3; r2++)
            {
                var cell = P("btnListSelect" + r2, 8, 227 + r2 * 27, 236, 27);
                if (r2 >= elems.Count) { L2Gui.Panel(cell); continue; }
                var (e, power) = elems[r2];
                // Highlighting matches on the element value, not the slot position.
                if (_relem == e) L2Gui.Fill(cell, new Color(0.35f, 0.30f, 0.18f, 0.55f));
                else L2Gui.Panel(cell);
                L2Gui.Label(new Rect(cell.x + 6, cell.y + 2, 100, 12),
                            (_relem == e ? "● " : "○ ") + AttributeState.Names[e] + " " + power,
                            ElemCol[e]);
                // The gauge scale is 450 for weapons and 180 for armor, so armor power 90 shows
                // half full.
                L2Gui.Gauge(new Rect(cell.x + 25, cell.y + 17, 208, 7), "Exp",
                            Mathf.Min(power, 450), sel != null && sel.Type2 == 0 ? 450 : 180);
                if (L2Gui.Hit(L2Gui.Scr(cell))) _relem = e;
            }
            L2Gui.Label(P("txtRemoveAdenaStr", 14, 324, 125, 16), "手续费", L2Gui.TextGray);
            // Shows the fee for the selected item from remMap, or "0" when there is no selection
            // or no entry.
            L2Gui.Value(P("txtRemoveAdena", 144, 324, 95, 15),
                        _rsel != 0 && remMap.TryGetValue(_rsel, out var fee) ? fee.ToString("N0") : "0");
            // The message is range-guarded on the element and shown for six seconds after
            // RemovedAt.
            if (a.LastRemovedElement >= 0 && (DateTime.UtcNow - a.RemovedAt).TotalSeconds < 6
                && a.LastRemovedElement < 6)
                L2Gui.Label(new Rect(r.x + 12, r.y + 304, 230, 14),
                            "已去除" + AttributeState.Names[a.LastRemovedElement] + "属性", L2Gui.TextGold);

            // Needs both an item and an element. It clears only the element after sending, so the
            // item stays selected.
            if (L2Gui.Button(P("btnOK", 44, 345, 84, 27), "确定")
                && _rsel != 0 && _relem >= 0) { OnRemove?.Invoke(_rsel, _relem); _relem = -1; }
            // Only notifies here; the selection is cleared on the first frame after RemoveOpen
            // turns false.
            if (L2Gui.Button(P("btnCancel", 127, 345, 84, 27), "取消")) OnCloseRemove?.Invoke();
        }

        /// <summary>属性值文本：武器读 AttackElementPower，防具读各格防御。</summary>
        private static string ElemText(InventoryItem it)
        {
            // Type2 0 is read as a weapon with a single attack element; anything else is read as
            // armor.
            if (it.Type2 == 0)
            {
                if (it.AttackElement < 0 || it.AttackElement >= 6 || it.AttackElementPower <= 0)
                    return "没有属性";
                return AttributeState.Names[it.AttackElement] + "属性攻击 " + it.AttackElementPower;
            }
            var sb = new System.Text.StringBuilder();
            // Joins every positive defence with "、". Defence 40 at element 1 and 20 at element 3
            // produce Names[1] 40、Names[3] 20 after the prefix.
            for (int e = 0; e < 6; e++) if (it.ElementDefense[e] > 0)
                sb.Append(sb.Length > 0 ? "、" : "").Append(AttributeState.Names[e]).Append(" ").Append(it.ElementDefense[e]);
            return sb.Length > 0 ? "属性防御：" + sb : "没有属性";
        }
        private string Title(InventoryItem it)
        {
            var nm = ItemName(it.ItemId); if (nm == "") nm = "物品 " + it.ItemId;
            // Enchanted items get a "+N " prefix; +0 items show the bare name.
            return (it.Enchant > 0 ? "+" + it.Enchant + " " : "") + nm;
        }
    }
}
