/*
 * Draws the centered item enchant dialog from an EnchantItemState and the inventory: scroll,
 * target and support slots, a status message, a progress bar and the enchant and cancel buttons.
 * When a target or a support item can still be chosen, an extra picker is drawn below the window.
 * Pressing enchant only starts a 2.2 s timer in _progStart, and OnEnchant fires from a later Draw
 * once the bar is full, so Draw must keep being called every frame. Choices leave through OnPut,
 * OnPutSupport and OnCancel; the window never changes EnchantItemState itself.
 */
using System;
using System.Collections.Generic;
using L2.State.Items;
using L2.UI.Common;
using UnityEngine;

namespace L2.UI.Windows
{
    // 物品强化窗：默认大小 265×237，顶上是标题和关闭钮。
    // 中间两个 36×36 槽（RefineryWnd.refineslot_item）：卷轴(77,60)、装备(156,60)；
    // 辅助 (212,60)、指示文字 (14,142,238,30)、强化进度 (10,190,244,7)；
    // 确认 (48,204,84,27) "强化"、取消 (133,204,84,27) "取消"。
    // 按一下强化先走进度条，跑满 2.2 秒之后才触发强化。
    public sealed class ItemEnchantWnd
    {
        /// <summary>
        /// Layout key used for both the window size lookup and the per-node positions in C.
        /// </summary>
        const string WN = "ItemEnchantWnd";
        public Rect ScreenRect;
        public Func<int, string> ItemName = _ => "";

        /// <summary>
        /// Scroll row of the picker grid, shared by the support list and the equipment list.
        /// </summary>
        int _row;
        /// <summary>
        /// -1 means idle; it is reset when the window is closed or cancelled, so a running bar
        /// never fires afterwards.
        /// </summary>
        float _progStart = -1f;  // 确认之后进度条开始走的时间
        public Action<int> OnPut, OnPutSupport;
        public Action OnEnchant, OnCancel;

        public void Draw(EnchantItemState e, InventoryState inv)
        {
            ScreenRect = Rect.zero;
            // Closing from the state side drops a running bar instead of letting it fire OnEnchant
            // later.
            if (e == null || !e.Open) { _progStart = -1f; return; }
            // 辅助道具按名字判断（名字里带"辅助"）。
            var scrolls = new List<InventoryItem>();
            // Support candidates are gathered only when a target is set, no support item is placed
            // and no result is pending. They are Type2 5 items, other than the scroll, whose name
            // contains "辅助".
            if (e.TargetObj != 0 && e.SupportObj == 0 && !e.Waiting && inv != null)
                foreach (var it in inv.Items.Values)
                    if (it.Type2 == 5 && it.ItemId != e.ScrollItemId
                        && ItemName(it.ItemId).Contains("辅助")) scrolls.Add(it);
            // 124 px of extra height when the equipment picker (no target and not waiting) or the
            // support picker will be shown.
            float extra = (e.TargetObj == 0 && !e.Waiting) || scrolls.Count > 0 ? 124 : 0;
            Vector2 size = L2Gui.TopSize(WN, new Vector2(265, 237));
            // Centered, with 124 px kept free for the extra area and the top held at 20 or lower.
            var r0 = L2Gui.Place("物品强化", new Rect((Screen.width / L2Gui.S - size.x) / 2,
                Mathf.Max(20, (Screen.height / L2Gui.S - size.y - 124) / 2), size.x, size.y));
            // 有额外的放入区时窗口往下加高
            var r = new Rect(r0.x, r0.y, size.x, size.y + extra);
            // The dark fill covers the extra area too, not only the base size.
            L2Gui.Fill(new Rect(r.x + 3, r.y + 3, r.width - 6, r.height - 6), new Color(0.07f, 0.07f, 0.08f, 1));
            bool close;
            L2Gui.Window(r, "物品强化", out close);
            ScreenRect = L2Gui.Scr(r);
            // Closing only calls OnCancel and stops drawing this frame.
            if (close) { OnCancel?.Invoke(); return; }
            // C resolves layout nodes against this base area, so the extra area never shifts the
            // layout.
            var wr = new Rect(r.x, r.y, size.x, size.y);  // 内容区，extra 区在它外面额外加出来

            // C uses a layout node when one with non-zero width exists; otherwise it uses the
            // default offsets from the window corner.
            L2Gui.Nine(C("Groupbox1", 5, 35, 254, 145), "GroupBox.GroupBox_DF", 3);
            L2Gui.Tex(C("BackPattern", 9, 39, 246, 137), "RefineryWnd.RefineWnd_back_pattern", new Color(1, 1, 1, 0.5f));
            // 卷轴槽 / 装备槽
            var scrollSlot = C("EnchantScriptSlotBackTex", 77, 60, 36, 36);
            L2Gui.Tex(scrollSlot, "RefineryWnd.refineslot_item");
            var scrollIcon = C("EnchantScriptSlot", 78, 60, 32, 32);
            // scr is null when the inventory holds no scroll with that id; the count then shows 0
            // and enchanting is disabled.
            var scr = inv?.FindByItemId(e.ScrollItemId);
            L2Gui.ItemCell(scrollIcon, UiTex.ItemIcon(e.ScrollItemId), scr?.Count ?? 0, 0, false, false);
            L2Gui.TipSource(scrollIcon, ItemName(e.ScrollItemId));
            var itemSlot = C("EnchantItemSlotBackTex", 156, 60, 36, 36);
            // Uses the scroll slot's y so both backgrounds line up even if the layout moves one of
            // them.
            L2Gui.Tex(new Rect(itemSlot.x, scrollSlot.y, itemSlot.width, itemSlot.height), "RefineryWnd.refineslot_item");
            var targetIcon = C("EnchantItemSlot", 157, 60, 32, 32);
            InventoryItem target = null;
            // target stays null when the object is no longer in the inventory, which disables
            // enchanting.
            if (e.TargetObj != 0 && inv != null) inv.Items.TryGetValue(e.TargetObj, out target);
            if (target != null)
            {
                L2Gui.ItemCell(targetIcon, UiTex.ItemIcon(target.ItemId), 1, target.Enchant, false, false);
                L2Gui.TipSource(targetIcon, Title(target));
            }
            L2Gui.Label(new Rect(scrollIcon.x - 20, scrollIcon.yMax + 4, 72, 12), "强化卷轴", L2Gui.TextGray);
            L2Gui.Label(new Rect(targetIcon.x - 6, targetIcon.yMax + 4, 60, 12), "装备", L2Gui.TextGray);
            // 辅助
            var supSlot = C("EnchantSupportSlot", 212, 60, 32, 32);
            L2Gui.Tex(new Rect(supSlot.x - 1, scrollSlot.y, 36, 36), "RefineryWnd.refineslot_item");
            InventoryItem sup = null;
            if (e.SupportObj != 0 && inv != null) inv.Items.TryGetValue(e.SupportObj, out sup);
            if (sup != null)
            {
                L2Gui.ItemCell(supSlot, UiTex.ItemIcon(sup.ItemId), sup.Count, 0, false, false);
                L2Gui.TipSource(supSlot, Title(sup));
            }
            L2Gui.Label(new Rect(supSlot.x - 6, supSlot.yMax + 4, 50, 12), "辅助", L2Gui.TextGray);
            // 指示文字
            string msg; Color mc = L2Gui.TextWhite;
            // Message priority: running bar, then pending result, then placed target, then a
            // result from the last 8 s, and otherwise the prompt to place an item.
            if (_progStart >= 0) msg = "强化中……";
            else if (e.Waiting) msg = "等待结果……";
            else if (target != null) msg = $"{Title(target)}\n按「强化」开始";
            else
            {
                // 上一次强化的结果显示若干秒钟
                if (e.LastResult >= 0 && (DateTime.UtcNow - e.ResultAt).TotalSeconds < 8)
                { msg = ResultText(e); mc = e.LastResult == 0 ? L2Gui.TextGold : new Color(1f, 0.5f, 0.45f); }
                else msg = "请放入要强化的装备";
            }
            var hint = C("InstructionTxt", 14, 142, 238, 30);
            // Font size follows the GUI scale, for example 11 × 1.5 rounds to 17.
            var st = new GUIStyle(GUI.skin.label) { fontSize = Mathf.RoundToInt(11 * L2Gui.S), wordWrap = true,
                alignment = TextAnchor.MiddleCenter, normal = { textColor = mc } };
            GUI.Label(L2Gui.Scr(hint), msg, st);
            // 进度条
            L2Gui.Nine(C("Groupbox2", 5, 185, 254, 17), "GroupBox.GroupBox_DF", 3);
            var prog = C("EnchantProgress", 10, 190, 244, 7);
            float frac = 0;
            if (_progStart >= 0)
            {
                // After 1.1 s the bar is at 0.5; while waiting for a result it is shown full
                // instead.
                frac = Mathf.Clamp01((Time.realtimeSinceStartup - _progStart) / 2.2f);
                // The timer is cleared before invoking, so OnEnchant fires once per press.
                if (frac >= 1) { _progStart = -1; OnEnchant?.Invoke(); }
            }
            else if (e.Waiting) frac = 1;
            L2Gui.Gauge(prog, "Attribute_Earth", frac, 1, "");
            // 确认 / 取消
            bool can = target != null && !e.Waiting && _progStart < 0 && scr != null;
            // The button is always drawn, but a click is ignored unless can is true.
            if (L2Gui.Button(C("EnchantBtn", 48, 204, 84, 27), "强化") && can) _progStart = Time.realtimeSinceStartup;
            // Returning here skips the pickers for the frame in which cancel was pressed.
            if (L2Gui.Button(C("ExitBtn", 133, 204, 84, 27), "取消")) { _progStart = -1; OnCancel?.Invoke(); return; }

            // 额外区域：可放的辅助道具
            if (extra > 0 && scrolls.Count > 0)
            {
                var area = new Rect(r.x + 11, r.y + size.y + 4, 220, 108);
                L2Gui.Label(new Rect(area.x, area.y - 2, 200, 12), "辅助道具（可不放）点一下放进去：", L2Gui.TextGray);
                NpcShopWnd.Grid(new Rect(area.x, area.y + 12, area.width, 108), scrolls, ref _row,
                    (it, cell) => {
                        L2Gui.ItemCell(cell, UiTex.ItemIcon(it.ItemId), it.Count, 0, false, false);
                        L2Gui.TipSource(cell, Title(it));
                        if (L2Gui.Hit(L2Gui.Scr(cell), false)) OnPutSupport?.Invoke(it.ObjectId);
                    });
                // Returning keeps the equipment picker from being drawn over the support list.
                return;
            }
            // 额外区域：可放的装备（Type2 0..2），穿着的排前面
            if (extra > 0 && inv != null)
            {
                var area = new Rect(r.x + 11, r.y + size.y + 4, 220, 108);
                L2Gui.Label(new Rect(area.x, area.y - 2, 200, 12), "点一下放进去：", L2Gui.TextGray);
                var items = new List<InventoryItem>();
                // Only Type2 0 to 2 items, excluding the scroll's item id.
                foreach (var it in inv.Items.Values) if (it.Type2 >= 0 && it.Type2 <= 2 && it.ItemId != e.ScrollItemId) items.Add(it);
                // Equipped items come first, then ascending ItemId within each group.
                items.Sort((a, b) => b.Equipped.CompareTo(a.Equipped) is 0 ? a.ItemId.CompareTo(b.ItemId) : b.Equipped.CompareTo(a.Equipped));
                NpcShopWnd.Grid(new Rect(area.x, area.y + 12, area.width, 108), items, ref _row,
                    (it, cell) => {
                        L2Gui.ItemCell(cell, UiTex.ItemIcon(it.ItemId), 1, it.Enchant, it.Equipped, false);
                        L2Gui.TipSource(cell, Title(it), it.Equipped ? "（穿着）" : "");
                        if (L2Gui.Hit(L2Gui.Scr(cell), false)) OnPut?.Invoke(it.ObjectId);
                    });
            }

            // 布局里有该节点就用节点位置，否则用默认坐标
            Rect C(string n, float x, float y, float w, float h)
                { var t = L2Gui.L(WN, n, wr); return t.width > 0 ? t : new Rect(r.x + x, r.y + y, w, h); }
        }

        /// <summary>
        /// Maps LastResult to a message. Code 1 adds the crystal name (or "结晶") and count when
        /// CrystalCount &gt; 0, and values not listed give an empty string.
        /// </summary>
        string ResultText(EnchantItemState e) => e.LastResult switch
        {
            0 => "强化成功！",
            1 => "强化失败，装备碎成了结晶" + (e.CrystalCount > 0 ? $"（{(ItemName(e.Crystal) != "" ? ItemName(e.Crystal) : "结晶")} ×{e.CrystalCount}）" : ""),
            3 => "受祝福的强化失败，强化值变成 0",
            4 => "强化失败，装备消失了",
            5 => "强化失败，强化值保持不变",
            _ => ""
        };

        /// <summary>
        /// Same naming rule as the inventory window: fallback name for an empty result, and a "+N "
        /// prefix only when Enchant &gt; 0.
        /// </summary>
        string Title(InventoryItem it)
        {
            string n = ItemName(it.ItemId);
            if (n == "") n = $"物品 {it.ItemId}";
            return (it.Enchant > 0 ? $"+{it.Enchant} " : "") + n;
        }
    }
}
