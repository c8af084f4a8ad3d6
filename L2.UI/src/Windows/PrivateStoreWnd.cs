/*
 * Draws a private store window for both kinds of store, one that sells and one that buys up, and a
 * small number-entry box it uses for quantities. The window is redrawn on every call to Draw: the
 * top grid lists store lines still open to picking, and a click adds them to `_pick`, through
 * QtyPrompt when more than one unit is left. The bottom grid lists the picks, and a click there
 * takes them back. OK totals the picks and hands them to OnBuy or OnSell. QtyPrompt is armed by
 * Ask, AskWithPrice or AskPrice and rendered by its own Draw, which fires the stored callback on
 * confirm. While it is Busy, the window ignores its other clicks. A change in the state's Serial
 * drops all picks.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using L2.State.Trade;
using L2.UI.Common;

namespace L2.UI.Windows
{
    /// <summary>
    /// 个人商店（铸台 PrivateShopWnd）——出售摊和收购摊共用。
    /// <para>上栏 = 摊里卖的东西（出售摊）或摊主要收的东西（收购摊），下栏 =
    /// 选中的清单。点上栏的格子加入清单，点下栏的格子减掉。</para>
    /// </summary>
    public sealed class PrivateStoreWnd
    {
        /// <summary>
        /// Layout name passed to L2Gui.TopSize and L2Gui.L; when L returns a zero-width rect, the
        /// local X helper uses the hard-coded offsets instead.
        /// </summary>
        private const string WN = "PrivateShopWnd";
        /// <summary>
        /// Cell side in pixels; Grid steps columns by 37, so cells have a 1px horizontal gap but
        /// rows touch.
        /// </summary>
        private const float Cell = 36f;

        ///  铸台捕获：TopText (12,35) TopListBg (6,51,245,117) TopList (10,56,238,108)
        ///  行距 37；BottomText (12,176) BottomListBg (6,192) BottomList (10,198,238,108)；
        ///  bottominformationBg (6,315,245,45)；PriceConstText (108,322) PriceText (151,322,93)
        ///  AdenaConstText (108,341) AdenaText (151,340)；StopButton (4,363,83,27) OKButton (171,363)。
        public bool Open;
        /// <summary>摊名。</summary>
        public string StoreName = "";
        /// <summary>
        /// With these defaults, Title falls back to "物品 &lt;id&gt;" and a buy-up store treats every
        /// line as unavailable, since HaveCount is 0.
        /// </summary>
        public Func<int, string> ItemName = _ => "";
        public Func<int, long> HaveCount = _ => 0;

        /// <summary>买家侧：买(摊上物品ObjectId 要买几个 单价)。</summary>
        public Action<List<(int objectId, long count, long price)>> OnBuy;
        /// <summary>摊主收购时卖给他：卖(本物品ObjectId 物品Id 要卖几个 单价)。</summary>
        public Action<List<(int myObjectId, int itemId, long count, long price)>> OnSell;

        /// <summary>
        /// Chosen count per store line; a missing key means zero (see Picked), and keys are removed
        /// rather than stored as zero.
        /// </summary>
        private readonly Dictionary<StoreLine, long> _pick = new Dictionary<StoreLine, long>();
        private readonly QtyPrompt _qty = new QtyPrompt();
        /// <summary>
        /// First visible row of each grid; Grid clamps it to the current list length.
        /// </summary>
        private int _topRow, _botRow;
        /// <summary>
        /// Serial of the last state drawn; when it changes, picks, scroll rows and the note are
        /// reset so nothing carries over.
        /// </summary>
        private int _serial = -1;
        /// <summary>
        /// Message set by a failed OK; empty hides it.
        /// </summary>
        private string _note = "";

        /// <summary>
        /// Screen-space rect of the window, left at Rect.zero whenever nothing is drawn.
        /// </summary>
        public Rect ScreenRect;

        public void Draw(PrivateStoreState st)
        {
            // Cleared before the early returns, so a closed or absent store reports an empty rect.
            ScreenRect = Rect.zero;
            if (!Open || st == null || st.StoreId == 0) return;
            if (_serial != st.Serial)
            {
                _serial = st.Serial;
                _pick.Clear();
                _topRow = _botRow = 0;
                _note = "";
            }

            // Default size 263×395 unless the layout supplies one; the default position sits 20
            // units left of screen centre, clamped to x ≥ 0.
            var size = L2Gui.TopSize(WN, new Vector2(263, 395));
            float sw = Screen.width / L2Gui.S;
            var r = L2Gui.Place("摊位",
                new Rect(Mathf.Max(0, sw / 2f - size.x - 20), 80, size.x, size.y));
            L2Gui.Fill(new Rect(r.x + 3, r.y + 3, r.width - 6, r.height - 6), new Color(0.07f, 0.07f, 0.08f, 1f));
            bool cx;
            L2Gui.Window(r, (st.Selling ? "个人商店（出售）" : "个人商店（收购）") + (StoreName != "" ? " - " + StoreName : ""), out cx);
            // Closing also cancels a pending quantity prompt, so its callback can no longer add
            // picks.
            if (cx) { Open = false; _qty.Cancel(); return; }
            ScreenRect = L2Gui.Scr(r);
            Rect X(string n, float x, float y, float w, float h)
            {
                var v = L2Gui.L(WN, n, r);
                return v.width > 0 ? v : new Rect(r.x + x, r.y + y, w, h);
            }
            long LeftOf(StoreLine l)
            {
                if (!st.Selling) return Math.Min(l.Want, HaveCount(l.Item.ItemId)) - Picked(l);
                return l.Item.Count - Picked(l);
            }
            bool Unavail(StoreLine l)
            {
                return !st.Selling && !(HaveCount(l.Item.ItemId) > 0);
            }

            L2Gui.Label(X("TopText", 12, 35, 120, 13),
                st.Selling ? (st.Package ? "摊位物品（整批出售）" : "摊位物品") : "收购物品",
                L2Gui.TextGray);
            L2Gui.Nine(X("TopListBg", 6, 51, 245, 117), "GroupBox.GroupBox_DF");
            var topRect = X("TopList", 10, 56, 238, 108);
            var topList = new List<StoreLine>();
            // Lines drop out of the top grid once fully picked, unless shown as unavailable.
            foreach (var l in st.Lines)
                if (LeftOf(l) > 0 || Unavail(l)) topList.Add(l);
            Grid(topRect, topList, ref _topRow, (l, cell) =>
            {
                long left = LeftOf(l);
                bool unavail = Unavail(l);
                // Buy-up cells show wanted minus picked, not capped by my holdings; the cap only
                // applies to picking.
                L2Gui.ItemCell(cell, UiTex.ItemIcon(l.Item.ItemId),
                    st.Selling ? left : l.Want - Picked(l), l.Item.Enchant, false);
                if (unavail) L2Gui.Fill(cell, new Color(0, 0, 0, 0.62f));
                L2Gui.TipSource(cell, Title(l), "单价 " + l.Price.ToString("N0"),
                    st.Selling ? "剩 " + left.ToString("N0")
                               : "还要 " + l.Want.ToString("N0") + "　我有 "
                                 + HaveCount(l.Item.ItemId).ToString("N0")
                                 + (unavail ? "（没有，卖不了）" : ""));
                if (!unavail && !_qty.Busy && L2Gui.Hit(L2Gui.Scr(cell)))
                {
                    // A package click replaces every pick with each line's full count; single
                    // lines cannot be picked.
                    if (st.Package) // 整批套餐只能一口全买
                        foreach (var x in st.Lines) _pick[x] = x.Item.Count;
                    else if (left <= 1) _pick[l] = Picked(l) + 1;
                    else
                    {
                        var line = l;
                        // The prompt's max is the amount left at the moment of asking; its
                        // callback runs later from _qty.Draw and adds n to the count picked then.
                        _qty.Ask(Title(l), left, 1, n => _pick[line] = Picked(line) + n);
                    }
                }
            });

            L2Gui.Label(X("BottomText", 12, 176, 120, 12), st.Selling ? "购买清单" : "出售清单", L2Gui.TextGray);
            // The ▲ button clears the whole list.
            if (!_qty.Busy && L2Gui.Button(X("UpButton", 148, 176, 15, 15), "▲")) _pick.Clear();
            L2Gui.Nine(X("BottomListBg", 6, 192, 245, 117), "GroupBox.GroupBox_DF");
            var botRect = X("BottomList", 10, 198, 238, 108);
            var botList = new List<StoreLine>();
            foreach (var l in st.Lines)
                if (Picked(l) > 0) botList.Add(l);
            Grid(botRect, botList, ref _botRow, (l, cell) =>
            {
                L2Gui.ItemCell(cell, UiTex.ItemIcon(l.Item.ItemId), Picked(l), l.Item.Enchant, false);
                L2Gui.TipSource(cell, Title(l), "单价 " + l.Price.ToString("N0"),
                    "数量 " + Picked(l).ToString("N0"));
                if (!_qty.Busy && L2Gui.Hit(L2Gui.Scr(cell)))
                {
                    // Any click on a package pick clears all picks, keeping the package
                    // all-or-nothing.
                    if (st.Package) { _pick.Clear(); return; }
                    // Each click removes one unit; at zero the key is removed, so the line leaves
                    // this grid and reappears above.
                    long left = Picked(l) - 1;
                    if (left <= 0) _pick.Remove(l); else _pick[l] = left;
                }
            });

            L2Gui.Nine(X("bottominformationBg", 6, 315, 245, 45), "GroupBox.GroupBox_DF");
            long price = 0;
            // Total of price × picked count, e.g. 2 at 1,500 plus 1 at 300 gives 3,300.
            foreach (var l in botList) price += l.Price * Picked(l);
            L2Gui.Label(X("PriceConstText", 108, 322, Cell, 12), "价格", L2Gui.TextGray);
            var priceRect = X("PriceText", 151, 322, 93, 17);
            string ps = price.ToString("N0");
            L2Gui.Value(priceRect, ps, st.Selling && price > st.MyMoney ? new Color(1, 0.4f, 0.35f) : (Color?)null);
            L2Gui.Label(X("AdenaConstText", 108, 341, Cell, 13), "金币", L2Gui.TextGray);
            L2Gui.Value(X("AdenaText", 151, 340, 93, 17), st.MyMoney.ToString("N0"), null);
            if (_note != "")
                L2Gui.Label(new Rect(r.x + 12, X("bottominformationBg", 6, 315, 245, 45).y + 6, 95, 32), _note, L2Gui.TextGold);

            // Drawn after the grids so it sits over them, centred in the window; the buttons below
            // are hidden while it is busy.
            _qty.Draw(r);
            if (!_qty.Busy && L2Gui.Button(X("StopButton", 4, 363, 83, 27), "取消")) Open = false;
            if (!_qty.Busy && L2Gui.Button(X("OKButton", 171, 363, 83, 27), st.Selling ? "购买" : "出售"))
            {
                // Failed checks keep the window open and show the note instead.
                if (botList.Count == 0) { _note = "先点上面的物品"; return; }
                if (st.Selling && price > st.MyMoney) { _note = "钱不够"; return; }
                if (st.Selling)
                {
                    // Tuples follow st.Lines order: store object id, count, unit price.
                    var list = new List<(int, long, long)>();
                    foreach (var l in botList) list.Add((l.Item.ObjectId, Picked(l), l.Price));
                    OnBuy?.Invoke(list);
                }
                else
                {
                    var list = new List<(int, int, long, long)>();
                    // Selling to a buy-up store sends my own object id plus the item id, count and
                    // the store's unit price.
                    foreach (var l in botList) list.Add((l.MyObjectId, l.Item.ItemId, Picked(l), l.Price));
                    OnSell?.Invoke(list);
                }
                // The window closes right after the callback is invoked.
                Open = false;
            }
        }

        /// <summary>
        /// Returns 0 for lines never picked.
        /// </summary>
        private long Picked(StoreLine l) { _pick.TryGetValue(l, out var v); return v; }

        /// <summary>
        /// Display name, e.g. enchant 7 gives "+7 name"; falls back to the item id when ItemName
        /// returns empty.
        /// </summary>
        private string Title(StoreLine l)
        {
            string n = ItemName(l.Item.ItemId);
            if (n == "") n = "物品 " + l.Item.ItemId;
            return (l.Item.Enchant > 0 ? "+" + l.Item.Enchant + " " : "") + n;
        }

        /// <summary>6 列 × 3 行格子。</summary>
        private static void Grid(Rect area, List<StoreLine> list, ref int row, Action<StoreLine, Rect> cellFn)
        {
            // Rows needed, rounded up and at least 1: 20 items give 4 rows, so row is clamped to
            // 0..1.
            int totalRows = Mathf.Max(1, (list.Count + 5) / 6);
            row = Mathf.Clamp(row, 0, Mathf.Max(0, totalRows - 3));
            var slot = UiTex.Get("ItemWindow.ItemWindow_DF_SlotBox");
            for (int rr = 0; rr < 3; rr++)
            for (int c = 0; c < 6; c++)
            {
                var cell = new Rect(area.x + c * 37, area.y + rr * Cell, Cell, Cell);
                L2Gui.TexPart(cell, slot, new Rect(0, 0, Cell, Cell));
                // Index into the list for this slot, e.g. row 1, rr 2, c 4 gives 22.
                int idx = (row + rr) * 6 + c;
                if (idx < list.Count)
                    cellFn(list[idx], new Rect(cell.x + 1, cell.y + 1, Cell - 2, Cell - 2));
            }
            // Scroll arrows appear only when the list needs more than the three visible rows.
            if (totalRows > 3)
            {
                if (L2Gui.Button(new Rect(area.xMax - 14, area.y, 14, 14), "▲")) row = Mathf.Max(0, row - 1);
                if (L2Gui.Button(new Rect(area.xMax - 14, area.yMax - 14, 14, 14), "▼"))
                    row = Mathf.Min(totalRows - 3, row + 1);
            }
        }
    }

    /// <summary>
    /// 数量输入小框（铸台 QuantityInputWnd 的简化版）。
    /// 也能顺手定价——卖方自己开摊用。
    /// </summary>
    public sealed class QtyPrompt
    {
        private string _title = "";
        /// <summary>数量框的文本。</summary>
        private string _text = "1";
        /// <summary>单价框的文本。</summary>
        private string _price = "";
        /// <summary>
        /// Kept at least 1 so the clamps below never produce an empty range.
        /// </summary>
        private long _max = 1;
        /// <summary>
        /// Only displayed next to the running total; never used in results.
        /// </summary>
        private long _refPrice;
        /// <summary>
        /// Which callback is set picks the mode: `_ok` for quantity only, `_ok2` for quantity with
        /// price; either makes Busy true.
        /// </summary>
        private Action<long> _ok;
        private Action<long, long> _ok2;
        /// <summary>
        /// When set, a third button "拿回" is drawn and this runs instead of a confirm.
        /// </summary>
        private Action _remove;
        /// <summary>1=数量框 2=单价框 0=都没选中。</summary>
        private int _active = 0;
        /// <summary>
        /// While true, the next digit or Backspace replaces the whole field rather than editing it.
        /// </summary>
        private bool _fresh; // 刚选中时第一笔输入覆盖原值
        private TouchScreenKeyboard _kb; // 移动端用软键盘
        /// <summary>
        /// Hides the quantity rows; set only by AskPrice.
        /// </summary>
        private bool _priceOnly;

        public bool Busy => _ok != null || _ok2 != null;

        public void Ask(string title, long max, long initial, Action<long> ok)
        {
            // Clearing first drops any earlier callbacks and keyboard, so a new ask replaces an
            // open one.
            Cancel();
            _title = title ?? "";
            _max = Math.Max(1, max);
            _ok = ok;
            _active = 1;
            _fresh = true;
            // Initial value clamped to 1..max, e.g. initial 50 with max 7 shows "7".
            _text = Math.Max(1, Math.Min(initial, _max)).ToString();
        }

        /// <summary>同时改数量和单价。</summary>
        public void AskWithPrice(string title, long max, long initial, long price,
            long refPrice, Action<long, long> ok, Action remove = null)
        {
            Cancel();
            _title = title ?? "";
            _max = Math.Max(1, max);
            _ok2 = ok;
            _remove = remove;
            _refPrice = refPrice;
            _active = 1;
            _fresh = true;
            _text = Math.Max(1, Math.Min(initial, _max)).ToString();
            // Negative prices start the field at 0.
            _price = Math.Max(0, price).ToString();
        }

        /// <summary>只定单价，点确定就把新单价回调出去。</summary>
        public void AskPrice(string title, long price, Action<long> ok, Action remove = null)
        {
            // Quantity is fixed at 1 and only the price reaches `ok`; the flags are set after the
            // call because AskWithPrice's Cancel clears them.
            AskWithPrice(title, 1, 1, price, 0, (n, pr) => ok(pr), remove);
            _priceOnly = true;
            _active = 2;
        }

        /// <summary>
        /// Leaves the field texts and title as they are; every Ask overwrites them.
        /// </summary>
        public void Cancel()
        {
            _priceOnly = false;
            _ok = null;
            _ok2 = null;
            _remove = null;
            _active = 0;
            if (_kb != null) { _kb.active = false; _kb = null; }
        }

        private static long Num(string s)
        {
            // Commas are stripped; unparsable or overflowing text yields 0.
            long.TryParse((s ?? "").Replace(",", "").Trim(), out long v);
            return v;
        }

        /// <summary>自绘数字框——点一下选中，从键盘读数字、退格和 Tab；
        /// 移动端走软键盘。</summary>
        private string NumField(Rect r, string text, int idx, int maxLen)
        {
            // Returns the edited text; the caller must store it back for input to stick.
            bool on = _active == idx;
            L2Gui.Fill(r, new Color(0.02f, 0.02f, 0.02f, 0.9f));
            L2Gui.Fill(new Rect(r.x, r.y, r.width, 1), on ? new Color(0.95f, 0.75f, 0.35f) : new Color(0.4f, 0.38f, 0.33f));
            L2Gui.Fill(new Rect(r.x, r.yMax - 1, r.width, 1), on ? new Color(0.95f, 0.75f, 0.35f) : new Color(0.4f, 0.38f, 0.33f));
            // Caret blinks in half-second phases of real time.
            string shown = text + (on && Time.realtimeSinceStartup % 1f < 0.5f ? "|" : " ");
            // Highlight width assumes about 7px per character, right-aligned.
            if (on && _fresh && text != "") // 全选高亮——新点开直接打完整数字，不用先退格
                L2Gui.Fill(new Rect(r.xMax - 6 - text.Length * 7, r.y + 3, text.Length * 7 + 2, r.height - 6),
                    new Color(0.75f, 0.45f, 0.15f, 0.8f));
            L2Gui.Value(new Rect(r.x + 4, r.y + 2, r.width - 8, r.height - 4), shown, L2Gui.TextWhite);
            // Clicking focuses this field, closes any open soft keyboard, and opens a number pad
            // seeded with the current text where supported.
            if (L2Gui.Hit(L2Gui.Scr(r)))
            {
                _active = idx;
                _fresh = true;
                if (_kb != null) { _kb.active = false; _kb = null; }
                if (TouchScreenKeyboard.isSupported)
                    _kb = TouchScreenKeyboard.Open(text, TouchScreenKeyboardType.NumberPad, false, false, false);
            }
            // Unfocused fields read no input.
            if (!on) return text;
            // 软键盘（安卓/iOS）——文本跟着它走，只留数字。
            if (_kb != null)
            {
                // Soft keyboard text is filtered to digits and cut to maxLen; once the keyboard is
                // done, cancelled or loses focus, the field loses focus too.
                string typed = "";
                string tv = _kb.text ?? "";
                for (int ci = 0; ci < tv.Length; ci++)
                    if (char.IsDigit(tv[ci])) typed += tv[ci];
                if (typed.Length > maxLen) typed = typed.Substring(0, maxLen);
                text = typed;
                _fresh = false;
                if (_kb.status == TouchScreenKeyboard.Status.Done ||
                    _kb.status == TouchScreenKeyboard.Status.Canceled ||
                    _kb.status == TouchScreenKeyboard.Status.LostFocus)
                { _kb = null; _active = 0; }
            }
            // 电脑键盘
            var e = Event.current;
            if (e != null && e.type == EventType.KeyDown)
            {
                // Digits append up to maxLen (13 for quantity, 15 for price); a fresh field is
                // emptied first.
                if (char.IsDigit(e.character))
                {
                    if (_fresh) text = "";
                    _fresh = false;
                    if (text.Length < maxLen) text += e.character;
                    e.Use();
                }
                else if (e.keyCode == KeyCode.Backspace)
                {
                    if (_fresh) text = "";
                    else if (text.Length > 0) text = text.Substring(0, text.Length - 1);
                    _fresh = false;
                    e.Use();
                }
                else if (e.keyCode == KeyCode.Tab)
                {
                    // Tab toggles between the two fields only in price mode; otherwise focus stays
                    // put.
                    _active = _ok2 != null ? (idx == 1 ? 2 : 1) : idx;
                    _fresh = true;
                    e.Use(); // Tab 把焦点转到另一格
                }
            }
            return text;
        }

        public void Draw(Rect owner)
        {
            if (!Busy) return;
            // 手机上整体放大 1.34 倍
            float k = Application.isMobilePlatform ? 1.34f : 1f;
            if (k == 1f) { DrawAt(owner); return; }
            float s = L2Gui.S;
            L2Gui.BeginFrame(s * k);
            try { DrawAt(new Rect(owner.x / k, owner.y / k, owner.width / k, owner.height / k)); }
            finally { L2Gui.BeginFrame(s); }
        }

        private void DrawAt(Rect owner)
        {
            bool pricedOnly = _ok2 != null;
            // Heights: 104 for price only, 160 for quantity plus price, 118 for quantity only.
            float w = 230, h = pricedOnly ? (_priceOnly ? 104 : 160) : 118;
            var r = new Rect(owner.x + (owner.width - w) / 2, owner.y + (owner.height - h) / 2, w, h);
            L2Gui.Box(r);
            L2Gui.Center(new Rect(r.x, r.y + 10, r.width, 16), _title, L2Gui.TextGold);
            float y = r.y + 32;
            if (!_priceOnly)
            {
                L2Gui.Label(new Rect(r.x + 14, y + 2, 40, 14), "数量", L2Gui.TextGray);
                _text = NumField(new Rect(r.x + 50, y, 120, 20), _text, 1, 13);
                if (L2Gui.Button(new Rect(r.x + 174, y, 42, 20), "最多")) { _text = _max.ToString(); _fresh = true; }
                y += 24;
                float bx = r.x + 14;
                // Step buttons clamp to 1..max, e.g. "3" with max 5 and +10 gives "5".
                foreach (var (label, d) in new[] { ("-10", -10L), ("-1", -1L), ("+1", 1L), ("+10", 10L) })
                {
                    if (L2Gui.Button(new Rect(bx, y, 46, 18), label))
                    { _text = Math.Max(1, Math.Min(Num(_text) + d, _max)).ToString(); _fresh = true; }
                    bx += 51;
                }
                y += 24;
            }
            if (pricedOnly)
            {
                L2Gui.Label(new Rect(r.x + 14, y + 2, 40, 14), "单价", L2Gui.TextGray);
                _price = NumField(new Rect(r.x + 50, y, 120, 20), _price, 2, 15);
                y += 22;
                if (!_priceOnly)
                {
                    L2Gui.Label(new Rect(r.x + 14, y, r.width - 28, 14),
                        "参考价 " + _refPrice.ToString("N0") + "　合计 "
                        + (Num(_price) * Math.Max(0, Math.Min(Num(_text), _max))).ToString("N0"), L2Gui.TextGray);
                    y += 18;
                }
            }

            y += 4;
            int cols = _remove != null ? 3 : 2;
            float bw = (r.width - 28 - (cols - 1) * 6) / cols;
            float bx2 = r.x + 14;
            if (L2Gui.Button(new Rect(bx2, y, bw, 24), "确定"))
            {
                // Callbacks are copied before Cancel nulls them; an empty or zero quantity closes
                // the box without calling back, and in price-only mode the quantity text stays
                // "1".
                long n = Math.Max(0, Math.Min(Num(_text), _max));
                var ok = _ok;
                var ok2 = _ok2;
                long pr = Math.Max(0, Num(_price));
                Cancel();
                if (n > 0)
                {
                    if (ok2 != null) ok2(n, pr);
                    else if (ok != null) ok(n);
                }
                return;
            }
            bx2 += bw + 6;
            if (_remove != null)
            {
                // The remove callback is copied and the box cancelled before invoking it, so the
                // callback may open a new prompt.
                if (L2Gui.Button(new Rect(bx2, y, bw, 24), "拿回"))
                { var f = _remove; Cancel(); f(); return; }
                bx2 += bw + 6;
            }
            // Closes without any callback.
            if (L2Gui.Button(new Rect(bx2, y, bw, 24), "取消")) Cancel();
        }
    }
}
