/*
 * Draws four popup windows: freight sending, try-on preview, item auction and manor trade. Each is
 * redrawn every frame from a state object the caller passes in. Each Draw first resets ScreenRect
 * to zero and returns early when its state is null or not showing. Otherwise it builds its frame
 * through MiscUi.Box, which positions the frame, paints a backdrop and reports the close click and
 * the screen rect. Choices leave only through the On… callbacks, while each window keeps small
 * local state such as a cart, selected ids or typed text. ItemName is a lookup the caller injects,
 * with MiscUi.Name supplying a fallback label.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using L2.State.Items;
using L2.State.Manor;
using L2.State.Trade;
using L2.UI.Common;
using UnityEngine;

namespace L2.UI.Windows
{
    // 货运／试穿／拍卖／庄园
    #region 共用壳
    internal static class MiscUi
    {
        /// <summary>
        /// Works in the GUI's scaled units (Screen size divided by L2Gui.S) and proposes a centred
        /// rect whose top is never above 10. For example, W=800, H=500 and a 300×360 box give
        /// x=250, y=70. That proposal goes to L2Gui.Place under id, and Place's result is the rect
        /// used. The inset fill is drawn before the window frame so it sits behind it; scr is the
        /// screen-space rect that callers store as ScreenRect.
        /// </summary>
        public static Rect Box(string id, string title, float w, float h, out Rect c, out bool close, out Rect scr)
        {
            float W = Screen.width / L2Gui.S, H = Screen.height / L2Gui.S;
            var r = L2Gui.Place(id, new Rect((W - w) / 2, Mathf.Max(10, (H - h) / 2), w, h));
            L2Gui.Fill(new Rect(r.x + 3, r.y + 3, r.width - 6, r.height - 6), new Color(0.07f, 0.07f, 0.08f));
            c = L2Gui.Window(r, title, out close);
            scr = L2Gui.Scr(r);
            return r;
        }
        /// <summary>
        /// An empty name from the lookup becomes "物品 " plus the id, e.g. "物品 57", so cells and rows
        /// never show a blank label.
        /// </summary>
        public static string Name(Func<int, string> f, int id)
        {
            var n = f(id);
            return n != "" ? n : "物品 " + id;
        }
    }
    #endregion

    #region 货运
    /// <summary>寄件单＝(物件ID→件数)；整张一次送出</summary>
    public sealed class FreightWnd
    {
        /// <summary>
        /// Zero while the window is hidden; otherwise the frame's screen rect as reported by
        /// MiscUi.Box.
        /// </summary>
        public Rect ScreenRect;
        /// <summary>
        /// Receives the object id of the character clicked in the recipient picker.
        /// </summary>
        public Action<int> OnPick;
        /// <summary>
        /// Arguments are the recipient, the object ids and their counts; the two arrays are
        /// parallel.
        /// </summary>
        public Action<int, int[], long[]> OnSend;
        /// <summary>
        /// _cart maps an inventory object id to the count to send; _row is the scroll row handed to
        /// NpcShopWnd.Grid.
        /// </summary>
        private readonly Dictionary<int, long> _cart = new Dictionary<int, long>(); int _row, _to;
        public Func<int, string> ItemName = _ => "";

        public void Draw(FreightState f)
        {
            ScreenRect = Rect.zero;
            // Hiding empties the cart so a reopened window starts with nothing queued.
            if (f == null || !f.Open) { _cart.Clear(); return; }
            var r = MiscUi.Box("货运", "货运", 300, 360, out var inner, out var closed, out ScreenRect);
            // Unlike the other windows here, closing clears the state's Open flag directly instead
            // of calling back.
            if (closed) { f.Open = false; _cart.Clear(); return; }
            // A To of 0 means no recipient yet, so only the picker is drawn. Clicking a name just
            // fires OnPick, and the picker stays until the state's To changes.
            if (f.To == 0)
            {
                L2Gui.Label(new Rect(inner.x, inner.y, inner.width, 14), "寄给哪个角色（同帐号）：", L2Gui.TextGray);
                float y = inner.y + 18;
                if (f.Targets.Count == 0) L2Gui.Label(new Rect(inner.x, y, inner.width, 14), "这个帐号没有其他角色", L2Gui.TextGray);
                foreach (var t in f.Targets)
                {
                    if (L2Gui.Button(new Rect(inner.x, y, inner.width, 24), t.Name)) { _to = t.ObjId; OnPick?.Invoke(t.ObjId); }
                    y += 28;
                }
                return;
            }
            var who = "";
            // Stays empty if To matches no target; if several match, the last one wins.
            foreach (var t in f.Targets) if (t.ObjId == f.To) who = t.Name;
            L2Gui.Label(new Rect(inner.x, inner.y, inner.width, 14), "寄给：" + who + "　点一下＝整叠加进／拿出", L2Gui.TextGray);
            // The grid leaves 70 units at the bottom for the summary line and the buttons.
            NpcShopWnd.Grid(new Rect(inner.x, inner.y + 18, inner.width, inner.height - 70), f.Sendable, ref _row,
                            (it, cell) =>
                            {
                                bool on = _cart.ContainsKey(it.ObjectId);
                                L2Gui.ItemCell(cell, UiTex.ItemIcon(it.ItemId), it.Count, it.Enchant, false, on);
                                L2Gui.TipSource(cell, MiscUi.Name(ItemName, it.ItemId) + (it.Count > 1 ? " ×" + it.Count.ToString("N0") : ""),
                                                on ? "<已放进寄件单>" : "");
                                if (L2Gui.Hit(L2Gui.Scr(cell)))
                                {
                                    // A click toggles the whole stack: in the cart it is removed,
                                    // otherwise its full Count is stored, so partial amounts
                                    // cannot be sent.
                                    if (on) _cart.Remove(it.ObjectId); else _cart[it.ObjectId] = it.Count;
                                }
                            });
            L2Gui.Label(new Rect(inner.x, inner.yMax - 48, inner.width, 14),
                        $"寄件单 {_cart.Count} 件　金币 {f.Adena:N0}", L2Gui.TextWhite);
            // The button is always drawn, but sending happens only with a non-empty cart. The cart
            // is cleared right after the callback, whatever the outcome.
            if (L2Gui.Button(new Rect(inner.x, inner.yMax - 28, 90, 26), "寄出") && _cart.Count > 0)
            {
                var ids = new List<int>(); var ns = new List<long>();
                // Keys and values are filled in one pass, so index i of both arrays describes the
                // same item.
                foreach (var kv in _cart) { ids.Add(kv.Key); ns.Add(kv.Value); }
                OnSend?.Invoke(f.To, ids.ToArray(), ns.ToArray()); _cart.Clear();
            }
            // Returns to the recipient picker and drops everything queued.
            if (L2Gui.Button(new Rect(inner.x + 94, inner.yMax - 28, 90, 26), "换人")) { f.To = 0; _cart.Clear(); }
        }
    }
    #endregion

    #region 试穿
    public sealed class PreviewWnd
    {
        public Rect ScreenRect;
        public Action<List<int>> OnTry;
        public Action OnClose;
        /// <summary>
        /// _sel holds item ids, not object ids, so entries sharing an ItemId toggle together; _row
        /// is the grid scroll row.
        /// </summary>
        private readonly HashSet<int> _sel = new HashSet<int>(); int _row;
        public Func<int, string> ItemName = _ => "";

        public void Draw(PreviewState p)
        {
            ScreenRect = Rect.zero;
            if (p == null || !p.Open) { _sel.Clear(); return; }
            var r = MiscUi.Box("试穿", "试穿", 300, 360, out var inner, out var closed, out ScreenRect);
            // Closing only notifies the caller; hiding depends on the state's Open flag being
            // changed elsewhere.
            if (closed) { _sel.Clear(); OnClose?.Invoke(); return; }
            L2Gui.Label(new Rect(inner.x, inner.y, inner.width, 14), "点一下＝选／不选（同一部位只能一件）", L2Gui.TextGray);
            NpcShopWnd.Grid(new Rect(inner.x, inner.y + 18, inner.width, inner.height - 70), p.Items, ref _row,
                (it, cell) =>
                {
                    bool on = _sel.Contains(it.ItemId);
                    // Count and enchant are passed as 0 because these are catalogue entries, not
                    // owned stacks.
                    L2Gui.ItemCell(cell, UiTex.ItemIcon(it.ItemId), 0, 0, false, on);
                    L2Gui.TipSource(cell, MiscUi.Name(ItemName, it.ItemId), "试穿费 " + it.Price.ToString("N0"));
                    if (L2Gui.Hit(L2Gui.Scr(cell)))
                    {
                        if (on) _sel.Remove(it.ItemId); else _sel.Add(it.ItemId);
                    }
                });
            // The fee is recomputed every frame by summing the price of each listed entry whose
            // ItemId is selected. For example, picks priced 1,000 and 2,500 give 3,500. The total
            // turns reddish when it exceeds Money.
            long fee = 0;
            foreach (var it in p.Items) if (_sel.Contains(it.ItemId)) fee += it.Price;
            L2Gui.Label(new Rect(inner.x, inner.yMax - 48, inner.width, 14),
                        "试穿费 " + fee.ToString("N0") + "　金币 " + p.Money.ToString("N0"),
                        fee > p.Money ? new Color(1, 0.5f, 0.45f) : L2Gui.TextWhite);
            if (L2Gui.Button(new Rect(inner.x, inner.yMax - 28, 90, 26), "试穿") && _sel.Count > 0)
                OnTry?.Invoke(new List<int>(_sel));
            if (L2Gui.Button(new Rect(inner.xMax - 90, inner.yMax - 28, 88, 26), "关闭")) { _sel.Clear(); OnClose?.Invoke(); }
        }
    }
    #endregion

    #region 拍卖
    public sealed class AuctionWnd
    {
        public Rect ScreenRect;
        public Action<long> OnBid;
        public Action OnRefresh;
        public Action OnClose;
        public Func<int, string> ItemName = _ => "";
        /// <summary>
        /// Raw text of the bid box, kept between frames.
        /// </summary>
        private string _bid = "";

        public void Draw(AuctionState a)
        {
            ScreenRect = Rect.zero;
            if (a == null || !a.Open) return;
            var r = MiscUi.Box("物品拍卖", "物品拍卖", 320, 280, out var inner, out var closed, out ScreenRect);
            // Releases the text box under the "拍卖." prefix that the bid field's id uses, then
            // notifies the caller.
            if (closed) { Common.TextBox.Release("拍卖."); OnClose?.Invoke(); return; }
            float y = inner.y;
            if (a.Item != null)
            {
                L2Gui.ItemCell(new Rect(inner.x, y, 32, 32), UiTex.ItemIcon(a.Item.ItemId), a.Item.Count, a.Item.Enchant);
                L2Gui.Label(new Rect(inner.x + 38, y, inner.width - 40, 14),
                            (a.Item.Enchant > 0 ? "+" + a.Item.Enchant + " " : "") + MiscUi.Name(ItemName, a.Item.ItemId), L2Gui.TextGold);
                // TimeLeft counts from the moment At, so the seconds elapsed since then are
                // subtracted and the result is clamped at zero. For example, TimeLeft 3725 with 5
                // s elapsed gives 3720, shown as 1 h 2 min 0 s.
                int left = Math.Max(0, a.TimeLeft - (int)(DateTime.UtcNow - a.At).TotalSeconds);
                L2Gui.Label(new Rect(inner.x + 38, y + 16, inner.width - 40, 14),
                            "剩 " + left / 3600 + " 小时 " + (left % 3600) / 60 + " 分 " + left % 60 + " 秒", L2Gui.TextWhite);
            }
            // The offset is applied even without a current item, so the rows below keep a fixed
            // layout.
            y += 40;
            L2Gui.Label(new Rect(inner.x, y, inner.width, 14), "目前最高价：" + a.Bid.ToString("N0") + " 金币", L2Gui.TextWhite);
            y += 20;
            L2Gui.Label(new Rect(inner.x, y + 2, 50, 14), "出价", L2Gui.TextGray);
            _bid = TextBox.Draw(new Rect(inner.x + 40, y, 140, 18), "拍卖.出价", _bid, 15, numeric: true);
            // Only a positive value that parses as a long is sent; empty, non-numeric or
            // overflowing text is ignored silently.
            if (L2Gui.Button(new Rect(inner.x + 186, y - 2, 70, 22), "出价") && long.TryParse(_bid, out var bid) && bid > 0) OnBid?.Invoke(bid);
            y += 30;
            if (a.NextItem != null)
            {
                L2Gui.Label(new Rect(inner.x, y, inner.width, 14), "下一场：", L2Gui.TextGray); y += 16;
                L2Gui.ItemCell(new Rect(inner.x, y, 32, 32), UiTex.ItemIcon(a.NextItem.ItemId), a.NextItem.Count, a.NextItem.Enchant);
                L2Gui.Label(new Rect(inner.x + 38, y, inner.width - 40, 14), MiscUi.Name(ItemName, a.NextItem.ItemId), L2Gui.TextWhite);
                // NextStart is Unix seconds shown in local time as MM-dd HH:mm; zero or negative
                // leaves the time blank.
                L2Gui.Label(new Rect(inner.x + 38, y + 16, inner.width - 40, 14), "底价 " + a.NextBid.ToString("N0") + "　" +
                            (a.NextStart <= 0 ? "" : DateTimeOffset.FromUnixTimeSeconds(a.NextStart).ToLocalTime().ToString("MM-dd HH:mm")), L2Gui.TextGray);
            }
            if (L2Gui.Button(new Rect(inner.x, inner.yMax - 28, 80, 26), "刷新")) OnRefresh?.Invoke();
            if (L2Gui.Button(new Rect(inner.xMax - 90, inner.yMax - 28, 88, 26), "关闭")) { Common.TextBox.Release("拍卖."); OnClose?.Invoke(); }
        }
    }
    #endregion

    #region 庄园
    /// <summary>庄园交易；Mode 0 关闭／1 买种子／2 卖作物／3 种子资讯／4 作物资讯／其他＝文字行（庄园资讯／收购明细／收购清单）</summary>
    public sealed class ManorWnd
    {
        public Rect ScreenRect;
        public Action<int, long> OnBuySeeds;
        public Action<List<SellCrop>, List<long>> OnSellCrops;
        public Action OnClose;
        public Func<int, string> ItemName = _ => "";
        /// <summary>
        /// _row is the first visible row in modes 1 and 2 and is shared between them; _sel is an
        /// absolute index into SeedShop, with -1 meaning none.
        /// </summary>
        private int _row = 0, _sel = -1;
        private string _qty = "1";
        /// <summary>
        /// Indexed by Mode; slot 0 is unused because Mode 0 hides the window.
        /// </summary>
        static readonly string[] Titles = { "", "买种子", "卖作物", "种子资讯", "作物资讯", "庄园资讯", "作物收购明细", "作物收购清单" };

        public void Draw(ManorState m)
        {
            ScreenRect = Rect.zero;
            // Hiding also drops the seed selection.
            if (m == null || m.Mode == 0) { _sel = -1; return; }
            // Mode is clamped so values past the table reuse the last title, e.g. Mode 9 shows
            // slot 7. Only modes 1–4 get the manor name prefixed.
            string ttl = (m.Mode <= 4 ? m.ManorName(m.ManorId) + " " : "") + Titles[Mathf.Clamp(m.Mode, 0, Titles.Length - 1)];
            var r = MiscUi.Box("庄园", ttl, 400, 360, out var inner, out var closed, out ScreenRect);
            if (closed) { Common.TextBox.Release("庄园."); OnClose?.Invoke(); return; }
            float y = inner.y;
            // Rows of 18 that fit after reserving 60 units for the header and footer; an inner
            // height of 300 gives 13.
            int rows = (int)((inner.height - 60) / 18);
            if (m.Mode == 1 || m.Mode == 2)
            {
                // Paging only shifts _row by a page; each case clamps it against its own list
                // length.
                if (L2Gui.Button(new Rect(inner.xMax - 76, y - 1, 36, 16), "上页")) _row -= rows;
                if (L2Gui.Button(new Rect(inner.xMax - 38, y - 1, 36, 16), "下页")) _row += rows;
            }
            switch (m.Mode)
            {
                case 1: // 买种子表
                    L2Gui.Label(new Rect(inner.x, y, inner.width, 14), "种子　剩余　价格（点一下选，填数量后按「买」）", L2Gui.TextGray); y += 18;
                    // The clamp keeps the last page full. With 20 seeds and 13 rows, _row stays
                    // between 0 and 7.
                    _row = Mathf.Clamp(_row, 0, Mathf.Max(0, m.SeedShop.Count - rows));
                    for (int i = 0; i < rows && _row + i < m.SeedShop.Count; i++)
                    {
                        var (it, price) = m.SeedShop[_row + i];
                        // The absolute index keeps the highlight on the same entry across page
                        // changes.
                        int idx = _row + i;
                        var rc = new Rect(inner.x, y, inner.width, 18);
                        if (idx == _sel) L2Gui.Fill(rc, new Color(0.35f, 0.30f, 0.18f, 0.45f));
                        L2Gui.Label(new Rect(inner.x + 2, y + 2, 200, 14), MiscUi.Name(ItemName, it.ItemId), L2Gui.TextWhite);
                        L2Gui.Label(new Rect(inner.x + 205, y + 2, 80, 14), it.Count.ToString("N0"), L2Gui.TextGray);
                        L2Gui.Label(new Rect(inner.x + 290, y + 2, 100, 14), price.ToString("N0"), L2Gui.TextGold);
                        if (L2Gui.Hit(L2Gui.Scr(rc))) _sel = idx;
                        y += 18;
                    }
                    L2Gui.Label(new Rect(inner.x, inner.yMax - 26, 40, 14), "数量", L2Gui.TextGray);
                    _qty = TextBox.Draw(new Rect(inner.x + 36, inner.yMax - 28, 80, 18), "庄园.数量", _qty, 9, numeric: true);
                    L2Gui.Label(new Rect(inner.x + 124, inner.yMax - 26, 160, 14), "金币 " + m.Money.ToString("N0"), L2Gui.TextWhite);
                    // _sel is range-checked because SeedShop may have shrunk since it was chosen.
                    if (L2Gui.Button(new Rect(inner.xMax - 160, inner.yMax - 30, 70, 26), "买") && _sel >= 0 && _sel < m.SeedShop.Count
                        && long.TryParse(_qty, out var q) && q > 0)
                        OnBuySeeds?.Invoke(m.SeedShop[_sel].Item1.ItemId, q);
                    break;
                case 2: // 卖作物表
                    L2Gui.Label(new Rect(inner.x, y, inner.width, 14), "作物　我有　收购庄园　价格（点一下＝我有的全卖）", L2Gui.TextGray); y += 18;
                    _row = Mathf.Clamp(_row, 0, Mathf.Max(0, m.Sell.Count - rows));
                    for (int i = 0; i < rows && _row + i < m.Sell.Count; i++)
                    {
                        var c = m.Sell[_row + i];
                        var rc = new Rect(inner.x, y, inner.width, 18);
                        L2Gui.Label(new Rect(inner.x + 2, y + 2, 150, 14), MiscUi.Name(ItemName, c.CropId), L2Gui.TextWhite);
                        L2Gui.Label(new Rect(inner.x + 155, y + 2, 60, 14), c.Mine.ToString("N0"), L2Gui.TextGray);
                        L2Gui.Label(new Rect(inner.x + 218, y + 2, 90, 14), c.Manor > 0 ? m.ManorName(c.Manor) : "不收", L2Gui.TextGray);
                        L2Gui.Label(new Rect(inner.x + 310, y + 2, 80, 14), c.Price.ToString("N0"), L2Gui.TextGold);
                        // One click sells a single crop, only when some manor buys it and quota
                        // remains. The amount is the smaller of the owned count and the remaining
                        // quota, e.g. Mine 500 and Left 120 sell 120.
                        if (c.Manor > 0 && c.Left > 0 && L2Gui.Hit(L2Gui.Scr(rc))) OnSellCrops?.Invoke(new List<SellCrop> { c }, new List<long> { Math.Min(c.Mine, c.Left) });
                        y += 18;
                    }
                    break;
                case 3:
                    L2Gui.Label(new Rect(inner.x, y, inner.width, 14), "种子　Lv　剩余／总量　价格", L2Gui.TextGray); y += 18;
                    foreach (var s in m.Seeds)
                    { if (y > inner.yMax - 36) break;
                      L2Gui.Label(new Rect(inner.x, y, inner.width, 14), MiscUi.Name(ItemName, s.Id) + "　Lv" + s.Level + "　" + s.Left.ToString("N0") + "／" + s.Start.ToString("N0") + "　" + s.Price.ToString("N0"), L2Gui.TextWhite); y += 18; }
                    break;
                case 4:
                    L2Gui.Label(new Rect(inner.x, y, inner.width, 14), "作物　Lv　剩余收购／总量　价格", L2Gui.TextGray); y += 18;
                    foreach (var cr in m.Crops)
                    { if (y > inner.yMax - 36) break;
                      L2Gui.Label(new Rect(inner.x, y, inner.width, 14), MiscUi.Name(ItemName, cr.Id) + "　Lv" + cr.Level + "　" + cr.Left.ToString("N0") + "／" + cr.Start.ToString("N0") + "　" + cr.Price.ToString("N0"), L2Gui.TextWhite); y += 18; }
                    break;
                // Modes 5 and above show the state's preformatted Lines.
                default:
                    foreach (var ln in m.Lines)
                    { if (y > inner.yMax - 36) break; L2Gui.Label(new Rect(inner.x, y, inner.width, 14), ln, L2Gui.TextWhite); y += 18; }
                    break;
            }
            // Shared close button for every mode; it also releases the quantity box under the
            // "庄园." prefix.
            if (L2Gui.Button(new Rect(inner.xMax - 80, inner.yMax - 30, 78, 26), "关闭")) { Common.TextBox.Release("庄园."); OnClose?.Invoke(); }
        }
    }
    #endregion
}
