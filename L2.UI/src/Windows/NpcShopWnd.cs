/*
 * Draws an NPC trade window each frame from an NpcShopState. A tab row picks the buy, sell or
 * refund list. The top grid shows the lines that can still be picked, and the bottom grid shows
 * the cart, which is shared by both grids. The cart maps each line to a chosen count and is
 * cleared whenever the state's Serial or the Tab changes. While the QtyPrompt is Busy, every other
 * control ignores clicks. Confirm turns the cart into a list for OnBuy, OnSell or OnRefund, then
 * empties it; the window never changes the shop state itself.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using L2.State.Trade;
using L2.UI.Common;
using UiTex = L2.UI.Common.UiTex;

namespace L2.UI.Windows
{
    /// <summary>
    /// 商店窗（NpcShopWnd）。顶区 6×3 货架 + 底区该商品货架，共享一
    /// 个购物车。按 serial 重置。回调只上抛，数据从不由本窗构造。
    /// </summary>
    public sealed class NpcShopWnd
    {
        public bool Open;
        public Rect ScreenRect;
        public int Tab;                         // 0 购买 1 出售 2 回购

        public Action<List<(int itemId, long count)>> OnBuy;
        public Action<List<(int itemId, int objectId, long count)>> OnSell;
        public Action<List<int>> OnRefund;
        public Func<int, string> ItemName = _ => "";
        public Func<int, bool> Stackable = _ => false;

        /// <summary>
        /// Starting at -1 makes the first Draw run both reset branches.
        /// </summary>
        private int _serial = -1, _cartTab = -1;
        /// <summary>
        /// A line missing from the map counts as zero, which is how InCart reads it; on the refund
        /// tab the value is the line's whole Count.
        /// </summary>
        private readonly Dictionary<ShopLine, long> _cart = new Dictionary<ShopLine, long>();
        private readonly QtyPrompt _qty = new QtyPrompt();
        private string _note = "";

        private const string WN = "ShopWnd";
        private const float Cell = 36f;             // 货架槽尺寸

        private ShopLine _sel;
        private int _topRow, _botRow;
        private long InCart(ShopLine l) => _cart.TryGetValue(l, out long v) ? v : 0;
        /// <summary>
        /// The count is clamped to 0..max, and zero removes the entry and clears the selection. For
        /// example, with 5 in cart and a -10 step, Math.Min(-5, max) clamps to 0 and the line is
        /// dropped.
        /// </summary>
        private void SetCount(ShopLine l, long n, long max)
        {
            n = Math.Max(0, Math.Min(n, max));
            if (n == 0) { _cart.Remove(l); _sel = null; } else _cart[l] = n;
        }

        private string Title(ShopLine l)
        {
            string n = ItemName(l.Item.ItemId);
            // Falls back to a generic label with the item id when ItemName gives an empty string.
            if (n == "") n = "物品 " + l.Item.ItemId;
            // An enchant of 3 prefixes the name with "+3 ".
            return (l.Item.Enchant > 0 ? "+" + l.Item.Enchant + " " : "") + n;
        }

        public void Draw(NpcShopState sh)
        {
            ScreenRect = Rect.zero;
            if (!Open || sh == null) return;
            // A new Serial means a new set of lines, so old cart keys, selection, note and any
            // open prompt are discarded.
            if (_serial != sh.Serial) { _serial = sh.Serial; _cart.Clear(); _sel = null; _note = ""; _qty.Cancel(); }
            // The cart belongs to one list only, so switching tabs empties it and scrolls both
            // grids back to the top.
            if (_cartTab != Tab) { _cartTab = Tab; _cart.Clear(); _sel = null; _topRow = _botRow = 0; _qty.Cancel(); }

            var size = L2Gui.TopSize(WN, new Vector2(263, 410));
            float left = Screen.width / L2Gui.S / 2 - size.x - 20;
            Rect r = L2Gui.Place("商店", new Rect(Mathf.Max(0, left), 70, size.x, size.y));
            L2Gui.Fill(new Rect(r.x + 3, r.y + 3, r.width - 6, r.height - 6), new Color(0.07f, 0.07f, 0.08f));
            L2Gui.Window(r, "商店", out bool close);
            if (close) { Open = false; _qty.Cancel(); return; }
            // Set only after the close check, so it stays Rect.zero on frames where the window is
            // not drawn.
            ScreenRect = L2Gui.Scr(r);

            // Uses the named layout rect when L2Gui.L returns a non-zero width; otherwise it falls
            // back to the given offsets inside r.
            Rect S(string n, float x, float y, float w, float h)
            {
                Rect hit = L2Gui.L(WN, n, r);
                return hit.width > 0 ? hit : new Rect(r.x + x, r.y + y, w, h);
            }

            Rect tab = S("TransactionSelectTab", 9, 31, 189, 23);
            string[] names = { "购买", "出售", "回购" };
            for (int i = 0; i < 3; i++)
            {
                Rect tr = new Rect(tab.x + i * 63, tab.y, 62, tab.height);
                L2Gui.Nine(tr, i == Tab ? "GroupBox.GroupBox_DF" : "GroupBox.GroupBox_DF_2nd", 3);
                L2Gui.Center(tr, names[i], i == Tab ? L2Gui.TextGold : L2Gui.TextGray);
                if (i != Tab && !_qty.Busy && L2Gui.Hit(L2Gui.Scr(tr))) { Tab = i; }
            }

            List<ShopLine> src = Tab == 0 ? sh.Buy : Tab == 1 ? sh.Sell : sh.Refund;
            bool refund = Tab == 2;

            L2Gui.Nine(S("TopListBg", 7, 58, 247, 119), "GroupBox.GroupBox_DF", 3);
            Rect topList = S(Tab == 0 ? "BuyTopList" : "SellTopList", 11, 64, 238, 108);
            var top = new List<ShopLine>();
            foreach (ShopLine l in src)
                if (Tab != 0 && (refund ? InCart(l) != 0 : l.Item.Count - InCart(l) <= 0)) continue;
                else top.Add(l);
            Grid(topList, top, ref _topRow, (l, cell) =>
            {
                // On buy, a Count of zero or less is shown as 0; on sell, the figure shown is what
                // remains after the cart.
                long has = Tab == 0 ? (l.Item.Count > 0 ? l.Item.Count : 0) : (refund ? l.Item.Count : l.Item.Count - InCart(l));
                L2Gui.ItemCell(cell, UiTex.ItemIcon(l.Item.ItemId), has, l.Item.Enchant);
                L2Gui.TipSource(cell, Title(l), Tab == 0 ? "单价 " + l.Price.ToString("N0") : (refund ? "回购价 " : "卖价 ") + l.Price.ToString("N0"));
                if (!_qty.Busy && L2Gui.Hit(L2Gui.Scr(cell)))
                {
                    // Refund lines are taken whole with no prompt.
                    if (refund) { _cart[l] = l.Item.Count; _sel = l; }   // 回购整份点即入框
                    else
                    {
                        long avail = Tab == 0 ? (l.Item.Count > 0 ? l.Item.Count - InCart(l) : 9999) : l.Item.Count - InCart(l);
                        if (Tab == 1 && avail <= 1) { _cart[l] = InCart(l) + 1; _sel = l; }
                        else if (avail > 0) _qty.Ask(Title(l), avail, 1, n => { _cart[l] = InCart(l) + n; _sel = l; });
                    }
                }
            });
            L2Gui.Label(S("BottomText", 13, 184, 60, 12), Tab == 0 ? "购买清单" : Tab == 1 ? "出售清单" : "回购清单", L2Gui.TextGray);
            // The step buttons appear only for a non-refund selection that is still in the cart.
            if (_sel != null && _cart.ContainsKey(_sel) && !refund)
            {
                float bx = r.x + 70, by = S("BottomText", 13, 184, 60, 12).y - 3;
                // Same cap as avail, but measured against the full Count rather than what remains.
                long max = Tab == 0 ? (_sel.Item.Count > 0 ? _sel.Item.Count : 9999) : _sel.Item.Count;
                foreach (var step in new[] { ("-10", -10L), ("-1", -1L), ("+1", 1L), ("+10", 10L) })
                {
                    if (!_qty.Busy && L2Gui.Button(new Rect(bx, by, 28, 17), step.Item1)) SetCount(_sel, InCart(_sel) + step.Item2, max);
                    bx += 30;
                }
                // "全部" exists only on sell and sets the count to the line's full Count.
                if (Tab == 1 && !_qty.Busy && L2Gui.Button(new Rect(bx, by, 36, 17), "全部")) SetCount(_sel, max, max);
            }

            L2Gui.Nine(S("BottomListBg", 7, 201, 247, 118), "GroupBox.GroupBox_DF", 3);
            Rect botList = S(Tab == 0 ? "BuyBottomList" : "SellBottomList", 12, 206, 238, 108);
            var bot = new List<ShopLine>();
            foreach (ShopLine l in src) if (InCart(l) > 0) bot.Add(l);
            Grid(botList, bot, ref _botRow, (l, cell) =>
            {
                L2Gui.ItemCell(cell, UiTex.ItemIcon(l.Item.ItemId), InCart(l), l.Item.Enchant, false, l == _sel);
                L2Gui.TipSource(cell, Title(l), "数量 " + InCart(l).ToString("N0"), "小计 " + (l.Price * InCart(l)).ToString("N0"));
                if (!_qty.Busy && L2Gui.Hit(L2Gui.Scr(cell)))
                {
                    // Clicking the selected line again removes it only for refund or non-stackable
                    // items. A stackable line stays selected so the step buttons can adjust it.
                    if (_sel == l && (refund || !Stackable(l.Item.ItemId))) { _cart.Remove(l); _sel = null; }
                    else _sel = l;
                }
            });

            L2Gui.Nine(S("bottominformationBg", 7, 324, 247, 45), "GroupBox.GroupBox_DF", 3);
            long total = 0;
            // Refund adds Price once per line; the other tabs multiply, e.g. 3 in cart at 100 each
            // gives 300.
            foreach (ShopLine l in bot) total += refund ? l.Price : l.Price * InCart(l);
            L2Gui.Label(S("PriceConstText", 13, 331, Cell, 12), "价格", L2Gui.TextGray);
            // Turns red when buying or refunding costs more than Money; selling is never flagged.
            L2Gui.Value(new Rect(r.x + 139, S("PriceConstText", 13, 331, Cell, 12).y - 2, 110, 16), total.ToString("N0"),
                        Tab != 1 && total > sh.Money ? new Color(1f, 0.4f, 0.35f) : (Color?)null);
            L2Gui.Label(S("AdenaConstText", 13, 350, Cell, 13), "金币", L2Gui.TextGray);
            L2Gui.Value(new Rect(r.x + 139, S("AdenaConstText", 13, 350, Cell, 13).y - 2, 110, 16), sh.Money.ToString("N0"));
            if (_note != "") L2Gui.Label(new Rect(r.x + 50, S("bottominformationBg", 7, 324, 247, 45).y + 6, 85, 32), _note, L2Gui.TextGold);

            float abtn = r.yMax - 8 - 27;
            if (!_qty.Busy && L2Gui.Button(new Rect(r.x + 88, abtn, 85, 27), "确定"))
            {
                // The checks run in order: an empty cart first, then funds (skipped for sell),
                // then dispatch by tab.
                if (bot.Count == 0) _note = "先点上面的物品";
                else if (Tab != 1 && total > sh.Money) _note = "金币不够";
                else if (refund)
                {
                    // Refund reports ShopLine.Index values, not item ids.
                    var idx = new List<int>(); foreach (ShopLine l in bot) idx.Add(l.Index);
                    OnRefund?.Invoke(idx); _cart.Clear(); _sel = null; _note = "";
                }
                else if (Tab == 0)
                {
                    var list = new List<(int, long)>(); foreach (ShopLine l in bot) list.Add((l.Item.ItemId, InCart(l)));
                    OnBuy?.Invoke(list); _cart.Clear(); _sel = null; _note = "";
                }
                else
                {
                    // Sell also passes ObjectId alongside the item id and count.
                    var list = new List<(int, int, long)>(); foreach (ShopLine l in bot) list.Add((l.Item.ItemId, l.Item.ObjectId, InCart(l)));
                    OnSell?.Invoke(list); _cart.Clear(); _sel = null; _note = "";
                }
            }
            // Cancel only closes the window; the cart survives until the Serial or the Tab
            // changes.
            if (!_qty.Busy && L2Gui.Button(new Rect(r.x + 175, abtn, 85, 27), "取消")) Open = false;

            // The prompt is drawn last so it sits above the other controls.
            _qty.Draw(r);
        }

        // ---- 6×3 货架 ----
        internal static void Grid<T>(Rect area, List<T> list, ref int row, Action<T, Rect> cell)
        {
            // Rows round up, with a minimum of 1: 13 items give (13+5)/6 = 3 rows.
            int total = Mathf.Max(1, (list.Count + 5) / 6);
            // Keeps three visible rows inside the list: 25 items give 5 rows, so row is capped at
            // 2.
            row = Mathf.Clamp(row, 0, Mathf.Max(0, total - 3));
            var tex = UiTex.Get("ItemWindow.ItemWindow_DF_SlotBox");
            for (int r = 0; r < 3; r++) for (int c = 0; c < 6; c++)
            {
                // Columns step 37 while rows step by Cell (36), leaving a one-unit gap only
                // between columns.
                Rect slot = new Rect(area.x + c * 37, area.y + r * Cell, Cell, Cell);
                L2Gui.TexPart(slot, tex, new Rect(0, 0, Cell, Cell));
                int idx = (row + r) * 6 + c;
                if (idx < list.Count) cell(list[idx], new Rect(slot.x + 1, slot.y + 1, 34, 34));
            }
            // The scroll arrows appear only when there are more than three rows.
            if (total > 3)
            {
                if (L2Gui.Button(new Rect(area.xMax - 14, area.y, 14, 14), "▲")) row = Mathf.Max(0, row - 1);
                if (L2Gui.Button(new Rect(area.xMax - 14, area.yMax - 14, 14, 14), "▼")) row = Mathf.Min(total - 3, row + 1);
            }
        }
    }
}
