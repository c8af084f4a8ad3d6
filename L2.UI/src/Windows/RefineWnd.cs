/*
 * Draws two immediate-mode windows, one for refining a weapon and one for removing a refinement,
 * and is called every GUI frame with the current RefineState and InventoryState. Each draw shows
 * the item slots, a status message, a progress gauge and buttons. While a slot still needs
 * filling, a clickable list of matching inventory items appears below the window. The window only
 * reads the state objects and reports user actions through the Action callbacks, passing item
 * object ids. Clicking the main button starts a two-second timer in _prog or _cprog, and OnRefine
 * or OnCancelRefine fires only when that timer runs out.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using L2.State.Items;
using L2.State.Refine;
using L2.UI.Common;

namespace L2.UI.Windows
{
    public sealed class RefineWnd
    {
        /// <summary>
        /// Reset to zero at the start of each Draw, then set to the window's screen-space rectangle
        /// once the window is laid out, so it stays zero whenever the refine window is hidden.
        /// </summary>
        public Rect ScreenRect;
        public Rect CancelRect;
        public Action<int> OnPutTarget, OnPutRefiner, OnPutCancel;
        public Action OnRefine, OnCloseMake, OnCancelRefine, OnCloseCancel;
        /// <summary>
        /// Start times taken from Time.realtimeSinceStartup for the running refine and cancel
        /// animations; any negative value means no animation is running.
        /// </summary>
        private float _prog = -1f, _cprog = -1f;
        /// <summary>
        /// Scroll rows for the two inventory grids, passed by ref to NpcShopWnd.Grid so the scroll
        /// position survives from frame to frame.
        /// </summary>
        private int _row, _crow;
        /// <summary>
        /// The default returns an empty string, which every caller here treats as an unknown name
        /// and replaces with a placeholder.
        /// </summary>
        public Func<int, string> ItemName = id => "";

        public void Draw(RefineState f, InventoryState inv)
        {
            ScreenRect = Rect.zero;
            // Dropping the timer while hidden keeps a stale start time from completing and firing
            // OnRefine when the window is reopened.
            if (f == null || !f.MakeOpen) { _prog = -1; return; }
            var sz = L2Gui.TopSize("RefineryWnd", new Vector2(265, 257));
            float sw = Screen.width / L2Gui.S, sh = Screen.height / L2Gui.S;
            bool pickTarget = f.TargetObj == 0 && !f.Waiting;   // 弹出来要先放你要精炼的武器
            // At most one pick list shows, because the target list needs an empty target slot and
            // the refiner list needs a filled one. While Waiting neither list shows, and listH
            // stays 0.
            bool pickRefiner = f.TargetObj != 0 && f.RefinerObj == 0 && !f.Waiting;
            float listH = (pickTarget || pickRefiner) ? 124 : 0;
            // Centers the window while leaving room for the 124-unit list, but never places it
            // above y=20. For example, sh=600 and sz.y=257 give (600-257-124)/2 = 109.5. Only x
            // and y of the placed rect are used.
            var r0 = L2Gui.Place("精炼", new Rect((sw - sz.x) / 2, Mathf.Max(20, (sh - sz.y - 124) / 2), sz.x, sz.y));
            var r = new Rect(r0.x, r0.y, sz.x, sz.y + listH);
            L2Gui.Fill(new Rect(r.x + 3, r.y + 3, r.width - 6, r.height - 6), new Color(0.07f, 0.07f, 0.08f, 1));
            L2Gui.Window(r, "精炼", out bool close);
            ScreenRect = L2Gui.Scr(r);
            if (close) { _prog = -1; OnCloseMake?.Invoke(); return; }
            var wr = new Rect(r.x, r.y, sz.x, sz.y);
            // Looks up a named layout rect inside wr, the window area without the list. A
            // zero-width result means the name was not found, and the fixed offset from r is used
            // instead.
            Rect ny(string n, float x, float y, float w, float h) { var a = L2Gui.L("RefineryWnd", n, wr); return a.width > 0 ? a : new Rect(r.x + x, r.y + y, w, h); }

            L2Gui.Nine(ny("Groupbox1", 5f, 35f, 254f, 145f), "GroupBox.GroupBox_DF", 3);
            L2Gui.Tex(ny("BackPattern", 9f, 39f, 246f, 137f), "RefineryWnd.RefineWnd_back_pattern", new Color(1, 1, 1, 0.5f));

            // Get returns null for a zero id or an object no longer in the inventory, and the
            // weapon slot then falls back to TargetItemId from the state.
            var targetInv = Get(inv, f.TargetObj);
            var refiner = Get(inv, f.RefinerObj);
            var gemInv = Get(inv, f.GemObj);

            // 三只物品槽
            Slot(ny("ItemDragBox1Wnd", 77f, 60f, 37f, 37f), targetInv != null ? targetInv.ItemId : f.TargetItemId,
                0, targetInv != null ? targetInv.Enchant : 0, "武器");
            // The life stone icon shows a count of 1 only while the refiner object is still found
            // in the inventory.
            Slot(ny("ItemDragBox2Wnd", 157f, 60f, 37f, 37f), f.LifeStoneId, refiner != null ? 1 : 0, 0, "生命石");
            Slot(ny("ItemDragBox3Wnd", 117f, 100f, 37f, 37f), f.GemOk ? f.GemItemId : 0, f.GemOk ? f.GemNeed : 0, 0, "宝石");

            // 说明文字
            string msg; Color mc = L2Gui.TextWhite;
            // Messages are checked in priority order: running animation, waiting for the server, a
            // recent result, then the first empty slot. A result is shown for 10 seconds after
            // ResultAt, and only once the target slot is empty again. The success text shows the
            // low 16 bits of Stat12 and Stat34.
            if (_prog >= 0) msg = "精炼中……";
            else if (f.Waiting) msg = "等待结果……";
            else if (f.LastResult >= 0 && f.TargetObj == 0 && (DateTime.UtcNow - f.ResultAt).TotalSeconds < 10)
            { msg = f.LastResult == 1 ? $"精炼成功！（效果 {f.Stat12 & 0xffff}／{f.Stat34 & 0xffff}）\n可以再放下一把" : "精炼失败"; mc = f.LastResult == 1 ? L2Gui.TextGold : new Color(1, .5f, .45f); }
            else if (f.TargetObj == 0) msg = "请放入要精炼的武器";
            else if (f.RefinerObj == 0) msg = "请放入生命石";
            else if (!f.GemOk) { msg = f.Note != "" ? f.Note : "正在放入宝石……"; if (f.Note != "") mc = new Color(1, .5f, .45f); }
            else msg = "按「精炼」开始";
            // The font size follows the UI scale L2Gui.S, for example 11 at scale 1 and 17 at
            // scale 1.5 after rounding.
            var st = new GUIStyle(GUI.skin.label) { fontSize = Mathf.RoundToInt(11 * L2Gui.S), wordWrap = true, alignment = TextAnchor.MiddleCenter, normal = { textColor = mc } };
            GUI.Label(L2Gui.Scr(ny("txtInstruction", 14f, 142f, 238f, 36f)), msg, st);

            L2Gui.Nine(ny("Groupbox2", 5f, 185f, 254f, 37f), "GroupBox.GroupBox_DF", 3);
            // 显示的是「放进去需要几个」，不是手里有几个
            float vy = r.y + 190f;
            if (f.GemItemId != 0)
            {
                string gn = ItemName(f.GemItemId); if (gn == "") gn = "宝石";
                L2Gui.Label(new Rect(r.x + 13, vy, 120, 14), gn, L2Gui.TextGray);
                L2Gui.Value(new Rect(r.x + 137, vy, 114, 14), $"需要 {f.GemNeed:N0} 个", L2Gui.TextWhite);
            }

            // 进度条
            float pv = 0;
            if (_prog >= 0)
            {
                // The gauge fills linearly over two seconds, so 1 second elapsed gives 0.5. When
                // it reaches 1, the timer is cleared before OnRefine is invoked, so the callback
                // fires exactly once.
                pv = Mathf.Clamp01((Time.realtimeSinceStartup - _prog) / 2f);   // 这里只是个动画
                if (pv >= 1f) { _prog = -1f; OnRefine?.Invoke(); }
            }
            else if (f.Waiting) pv = 1f;
            L2Gui.Gauge(ny("RefineryProgress", 10f, 210f, 244f, 7f), "Attribute_Earth", pv, 1, "");

            // The button is drawn every frame, and a click only starts the timer when the gem is
            // ready, no reply is pending and no animation is already running.
            bool canClick = f.GemOk && !f.Waiting && _prog < 0;
            if (L2Gui.Button(ny("btnRefine", 48, 224, 84, 27), "精炼") && canClick) _prog = Time.realtimeSinceStartup;
            // Closing during the animation cancels it without calling OnRefine. The return also
            // skips the inventory list for this frame.
            if (L2Gui.Button(ny("btnClose", 133, 224, 84, 27), "关闭")) { _prog = -1; OnCloseMake?.Invoke(); return; }

            // —— 物品栏：要放什么列什么 —— 武器是 0/2，生命石是 5
            if (listH > 0 && inv != null)
            {
                // The list area starts just below the base window height sz.y, inside the extra
                // listH space.
                var box = new Rect(r.x + 11, r.y + sz.y + 4, 220, 108);
                var list = new List<InventoryItem>();
                if (pickTarget)
                {
                    // Weapons are items with Type2 0 or 2. The server checks the chosen item
                    // again.
                    foreach (var it in inv.Items.Values) if (it.Type2 == 0 || it.Type2 == 2) list.Add(it);
                }
                else
                {
                    // Life stones must have Type2 5 and a name containing 生命, so with the default
                    // ItemName no item matches.
                    foreach (var it in inv.Items.Values) if (it.Type2 == 5 && ItemName(it.ItemId).Contains("生命")) list.Add(it);
                }
                // Sorting by ItemId keeps the grid order stable between frames, because dictionary
                // enumeration order is not guaranteed.
                list.Sort((a, b) => a.ItemId.CompareTo(b.ItemId));
                L2Gui.Label(new Rect(box.x, box.y - 2, 220, 12), pickTarget ? "点一下放进去（武器；服务器会再挑一次）：" : "生命石，点一下放进去：", L2Gui.TextGray);
                if (list.Count == 0) L2Gui.Label(new Rect(box.x, box.y + 16, 220, 14), pickTarget ? "背包里没有可精炼的东西" : "背包里没有生命石", L2Gui.TextGray);
                NpcShopWnd.Grid(new Rect(box.x, box.y + 12, box.width, 108), list, ref _row,
                    (it, cell) =>
                    {
                        // Weapons always show a count of 1, while life stones show how many are
                        // held.
                        L2Gui.ItemCell(cell, UiTex.ItemIcon(it.ItemId), pickTarget ? 1 : it.Count, it.Enchant, it.Equipped);
                        L2Gui.TipSource(cell, Title(it), it.Augmentation != 0 ? "（已经精炼过）" : "");
                        if (L2Gui.Hit(L2Gui.Scr(cell)))
                        {
                            // The callbacks receive ObjectId, the inventory instance key used by
                            // Get, not ItemId.
                            if (pickTarget) OnPutTarget?.Invoke(it.ObjectId);
                            else OnPutRefiner?.Invoke(it.ObjectId);
                        }
                    });
            }
        }

        /// <summary>
        /// Mirrors Draw for the cancel window, with its own timer _cprog, scroll row _crow and rect
        /// CancelRect. The list shows only while no weapon is placed, and there is no waiting
        /// state.
        /// </summary>
        public void DrawCancel(RefineState f, InventoryState inv)
        {
            CancelRect = Rect.zero;
            if (f == null || !f.CancelOpen) { _cprog = -1; return; }
            var sz = L2Gui.TopSize("UnrefineryWnd", new Vector2(265, 257));
            float sw = Screen.width / L2Gui.S, sh = Screen.height / L2Gui.S;
            float listH = f.CancelObj == 0 ? 124 : 0;
            var r0 = L2Gui.Place("取消精炼", new Rect((sw - sz.x) / 2, Mathf.Max(20, (sh - sz.y - 124) / 2), sz.x, sz.y));
            var r = new Rect(r0.x, r0.y, sz.x, sz.y + listH);
            L2Gui.Fill(new Rect(r.x + 3, r.y + 3, r.width - 6, r.height - 6), new Color(0.07f, 0.07f, 0.08f, 1));
            L2Gui.Window(r, "取消精炼", out bool close);
            CancelRect = L2Gui.Scr(r);
            if (close) { _cprog = -1; OnCloseCancel?.Invoke(); return; }
            var wr = new Rect(r.x, r.y, sz.x, sz.y);
            Rect ny(string n, float x, float y, float w, float h) { var a = L2Gui.L("UnrefineryWnd", n, wr); return a.width > 0 ? a : new Rect(r.x + x, r.y + y, w, h); }
            L2Gui.Nine(ny("Groupbox1", 5f, 35f, 254f, 145f), "GroupBox.GroupBox_DF", 3);
            // Unlike the other parts, the background pattern uses a fixed offset from r rather
            // than a layout lookup.
            L2Gui.Tex(new Rect(r.x + 9, r.y + 39, 246, 137), "RefineryWnd.RefineWnd_back_pattern", new Color(1, 1, 1, 0.5f));
            var it0 = Get(inv, f.CancelObj);
            Slot(ny("Itemtounrefine", 116f, 90f, 37f, 37f), it0 != null ? it0.ItemId : f.CancelItemId, 0, it0 != null ? it0.Enchant : 0, "武器");

            string msg; Color mc = L2Gui.TextWhite;
            // The result message lasts 10 seconds after CancelAt, and only after the server has
            // emptied CancelObj.
            if (_cprog >= 0) msg = "取消精炼中……";
            else if (f.CancelResult >= 0 && f.CancelObj == 0 && (DateTime.UtcNow - f.CancelAt).TotalSeconds < 10)
            { msg = f.CancelResult == 1 ? "精炼效果已经去掉了" : "取消精炼失败"; mc = f.CancelResult == 1 ? L2Gui.TextGold : new Color(1, .5f, .45f); }
            else if (f.CancelObj == 0) msg = "请放入要去掉精炼效果的武器";
            else msg = "按「取消精炼」去掉精炼效果";
            var st = new GUIStyle(GUI.skin.label) { fontSize = Mathf.RoundToInt(11 * L2Gui.S), wordWrap = true, alignment = TextAnchor.MiddleCenter, normal = { textColor = mc } };
            GUI.Label(L2Gui.Scr(ny("txtInstruction", 14f, 142f, 238f, 36f)), msg, st);

            L2Gui.Nine(ny("Groupbox2", 5f, 185f, 254f, 37f), "GroupBox.GroupBox_DF", 3);
            L2Gui.Label(new Rect(r.x + 13, r.y + 190f, 120, 14), "手续费", L2Gui.TextGray);
            // The fee is shown only once a weapon is placed.
            L2Gui.Value(new Rect(r.x + 137, r.y + 190f, 114, 14), f.CancelObj != 0 ? $"{f.CancelPrice:N0} 金币" : "", L2Gui.TextWhite);

            float pv = 0;
            if (_cprog >= 0)
            {
                // The gauge stays at 0 except during the two-second animation. When the animation
                // ends, the timer is cleared and OnCancelRefine is invoked once.
                pv = Mathf.Clamp01((Time.realtimeSinceStartup - _cprog) / 2f);
                if (pv >= 1f) { _cprog = -1f; OnCancelRefine?.Invoke(); }
            }
            L2Gui.Gauge(ny("UnRefineryProgress", 10f, 210f, 244f, 7f), "Attribute_Earth", pv, 1, "");
            if (L2Gui.Button(ny("btnUnRefine", 48, 224, 84, 27), "取消精炼") && f.CancelObj != 0 && _cprog < 0) _cprog = Time.realtimeSinceStartup;
            if (L2Gui.Button(ny("btnClose", 133, 224, 84, 27), "关闭")) { _cprog = -1; OnCloseCancel?.Invoke(); return; }

            if (listH > 0 && inv != null)
            {
                var box = new Rect(r.x + 11, r.y + sz.y + 4, 220, 108);
                var list = new List<InventoryItem>();
                // This list is not sorted, so its order follows the inventory dictionary.
                foreach (var it in inv.Items.Values) if (it.Augmentation != 0) list.Add(it);   // 只有精炼过的东西才取消得了
                L2Gui.Label(new Rect(box.x, box.y - 2, 220, 12), "精炼过的东西，点一下放进去：", L2Gui.TextGray);
                if (list.Count == 0) L2Gui.Label(new Rect(box.x, box.y + 16, 220, 14), "背包里没有精炼过的东西", L2Gui.TextGray);
                NpcShopWnd.Grid(new Rect(box.x, box.y + 12, box.width, 108), list, ref _crow,
                    (it, cell) =>
                    {
                        L2Gui.ItemCell(cell, UiTex.ItemIcon(it.ItemId), 1, it.Enchant, it.Equipped);
                        L2Gui.TipSource(cell, Title(it));
                        if (L2Gui.Hit(L2Gui.Scr(cell))) OnPutCancel?.Invoke(it.ObjectId);
                    });
            }
        }

        /// <summary>
        /// Draws the slot frame with a 32×32 icon inset by 2 units. The tooltip falls back to "物品 "
        /// plus the id when the name is unknown, and the label is centered under the box, 12 units
        /// wider on each side.
        /// </summary>
        private void Slot(Rect box, int itemId, long count, int enchant, string label)
        {
            L2Gui.Tex(box, "RefineryWnd.refineslot_item");
            var icon = new Rect(box.x + 2, box.y + 2, 32, 32);
            if (itemId != 0)
            {
                L2Gui.ItemCell(icon, UiTex.ItemIcon(itemId), count, enchant, false, false);
                string n = ItemName(itemId);
                L2Gui.TipSource(icon, n != "" ? n : "物品 " + itemId);
            }
            L2Gui.Center(new Rect(box.x - 12, box.yMax + 1, box.width + 24, 12), label, L2Gui.TextGray);
        }

        /// <summary>
        /// Returns null for a missing inventory, a zero id or an id not in Items. TryGetValue
        /// leaves it null when the key is absent.
        /// </summary>
        private static InventoryItem Get(InventoryState inv, int obj)
        {
            if (inv == null || obj == 0) return null;
            inv.Items.TryGetValue(obj, out var it); return it;
        }
        /// <summary>
        /// Prefixes the enchant level only when it is positive, so enchant 3 gives "+3 " followed
        /// by the name.
        /// </summary>
        private string Title(InventoryItem it)
        {
            string n = ItemName(it.ItemId); if (n == "") n = "物品 " + it.ItemId;
            return (it.Enchant > 0 ? "+" + it.Enchant + " " : "") + n;
        }
    }
}
