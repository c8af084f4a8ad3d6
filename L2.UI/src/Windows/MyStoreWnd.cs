/*
 * Draws the setup window for the player's own shop, in either selling or buying mode. The top grid
 * shows inventory items not yet in the pending list. Clicking an item opens a count and price
 * prompt that adds a line to the list in the bottom grid, where lines can be edited or removed. A
 * change of MyStoreState.Serial rebuilds the list from the previous listing, matched against
 * current inventory. Starting validates the list, releases the sign box's text focus and hands a
 * new list to OnStart. While the prompt is busy, clicks and buttons are ignored, and the prompt is
 * drawn last.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using L2.State.Trade;
using L2.UI.Common;

namespace L2.UI.Windows
{
    /// <summary>
    /// 设自己的摊。原窗 PrivateShopWnd：挑东西、填价、挑「要不要成批出售」、
    /// 写招牌字、收摊、开摊。
    /// </summary>
    public sealed class MyStoreWnd
    {
        public bool Open;
        public Rect ScreenRect;
        /// <summary>
        /// Sign text. It is kept across serial resets and edited through TextBox with a
        /// 29-character limit.
        /// </summary>
        public string Msg = "";
        /// <summary>开摊。收购时按清单付钱，得知道够不够。</summary>
        public Action<bool /*selling*/, bool /*package*/, string /*msg*/, List<MyStoreLine>> OnStart;
        /// <summary>
        /// Invoked by the 收摊 button, which closes the window without calling OnClose.
        /// </summary>
        public Action<bool /*selling*/> OnQuit;
        /// <summary>
        /// Called by the title-bar close and by the 关闭 button, but not by 开始 or 收摊.
        /// </summary>
        public Action<MyStoreState> OnClose;
        public Func<int, string> ItemName = _ => "";

        /// <summary>副本 PrivateShopWnd 的面板名（硬编码）。</summary>
        const string WN = "PrivateShopWnd";
        /// <summary>
        /// Pending listing. It is rebuilt when the serial changes and otherwise changed only
        /// through prompt callbacks.
        /// </summary>
        readonly List<MyStoreLine> _list = new();
        int _serial = -1;
        /// <summary>
        /// Highlighted line. The info row checks that it is still in _list before showing it.
        /// </summary>
        MyStoreLine _sel;
        /// <summary>
        /// Initialised from m.Package on each serial change; it can be toggled only in selling
        /// mode.
        /// </summary>
        bool _package;
        int _topRow, _botRow;
        /// <summary>
        /// Modal count and price prompt; while Busy, grid clicks and buttons are skipped.
        /// </summary>
        readonly QtyPrompt _qty = new();
        string _note = "";

        public void Draw(MyStoreState m)
        {
            ScreenRect = Rect.zero;
            if (!Open || m is null) return;
            if (_serial != m.Serial)
            {
                // Any open prompt is cancelled so its callback cannot act on the rebuilt list.
                _serial = m.Serial; _list.Clear(); _sel = null; _note = ""; _qty.Cancel();
                _package = m.Package; _topRow = _botRow = 0;
                // 把上次挂出的清单对回背包里的现货（出售按那一件，收购按物品种类），
                // 沿用原来的单价和数量。
                foreach (var old in m.Listed)
                {
                    // Selling matches the exact object and buying matches the item kind. If
                    // nothing matches, the old item is kept.
                    MyStoreLine cur = null;
                    foreach (var h in m.Have)
                        if (m.Selling ? h.Item.ObjectId == old.Item.ObjectId : h.Item.ItemId == old.Item.ItemId)
                        { cur = h; break; }
                    // New line objects, so editing Count or Price here leaves m.Listed's lines
                    // untouched.
                    _list.Add(new MyStoreLine
                    {
                        Item = cur?.Item ?? old.Item,
                        Price = old.Price, RefPrice = old.RefPrice, Count = old.Count,
                    });
                }
            }

            var ts = L2Gui.TopSize(WN, new Vector2(263, 395));
            float gw = Screen.width / L2Gui.S;
            // Placed left of centre, with 22 px of extra height for the checkbox row.
            var r = L2Gui.Place("我的摊位", new Rect(Mathf.Max(0f, gw / 2f - ts.x - 20), 80f, ts.x, ts.y + 22));
            L2Gui.Fill(new Rect(r.x + 3, r.y + 3, r.width - 6, r.height - 6), new Color(0.07f, 0.07f, 0.08f, 1f));
            L2Gui.Window(r, m.Selling ? "个人商店（出售）设定" : "个人商店（收购）设定", out bool closed);
            if (closed)
            { Open = false; _qty.Cancel(); TextBox.Release("我的摊位."); OnClose?.Invoke(m); return; }
            ScreenRect = L2Gui.Scr(r);
            Rect L(string n, float x, float y, float w, float h)
            { var t = L2Gui.L(WN, n, r); return t.width > 0 ? t : new Rect(r.x + x, r.y + y, w, h); }

            // 上：背包里的东西 12 35 ／ 6 51 245×117 ／ 10 56 238×108
            L2Gui.Label(L("TopText", 12, 35, 120, 13), "物品", L2Gui.TextGray);
            L2Gui.Nine(L("TopListBg", 6, 51, 245, 117), "GroupBox.GroupBox_DF", 3);
            var items = new List<MyStoreLine>();
            // In buying mode a kind disappears once any line for it exists; for example, two
            // stacks of the same item are both hidden.
            foreach (var h in m.Have)
                if (m.Selling ? !Listed(h.Item.ObjectId) : !ListedKind(h.Item.ItemId)) items.Add(h);
            NpcShopWnd.Grid(L("TopList", 10, 56, 238, 108), items, ref _topRow,
                (h, cell) =>
                {
                    // A count is shown only when selling, where it is the stack size.
                    L2Gui.ItemCell(cell, UiTex.ItemIcon(h.Item.ItemId), m.Selling ? h.Item.Count : 0, h.Item.Enchant, false, false);
                    L2Gui.TipSource(cell, Title(h), $"参考价 {h.RefPrice:N0}");
                    if (!_qty.Busy && L2Gui.Hit(L2Gui.Scr(cell)))
                    {
                        var src = h;
                        // Selling caps the count at the stack size (at least 1); buying allows up
                        // to 999,999,999.
                        long max = m.Selling ? Math.Max(1, h.Item.Count) : 999_999_999;
                        // The prompt defaults to the whole stack when selling or 1 when buying,
                        // with the reference price (at least 1) as the price.
                        _qty.AskWithPrice(Title(h), max, m.Selling ? h.Item.Count : 1,
                                          Math.Max(1, h.RefPrice), h.RefPrice, (n, pr) =>
                        {
                            // The new line is also selected so the info row shows it at once.
                            var line = new MyStoreLine { Item = src.Item, RefPrice = src.RefPrice, Price = pr, Count = n };
                            _list.Add(line); _sel = line;
                        });
                    }
                });

            // 下：要放的清单 12 176 ／ 6 192 245×117 ／ 10 198 238×108
            L2Gui.Label(L("BottomText", 12, 176, 120, 12), m.Selling ? "出售清单" : "收购清单", L2Gui.TextGray);
            L2Gui.Nine(L("BottomListBg", 6, 192, 245, 117), "GroupBox.GroupBox_DF", 3);
            NpcShopWnd.Grid(L("BottomList", 10, 198, 238, 108), _list, ref _botRow,
                (l, cell) =>
                {
                    L2Gui.ItemCell(cell, UiTex.ItemIcon(l.Item.ItemId), l.Count, l.Item.Enchant, false, l == _sel);
                    L2Gui.TipSource(cell, Title(l), $"数量 {l.Count:N0}", $"单价 {l.Price:N0}");
                    if (!_qty.Busy && L2Gui.Hit(L2Gui.Scr(cell)))
                    {
                        var src = l;
                        _sel = l;
                        long max = m.Selling ? Math.Max(1, l.Item.Count) : 999_999_999;
                        // Edits the existing line in place; the remove callback drops it and
                        // clears the selection.
                        _qty.AskWithPrice(Title(l), max, l.Count, l.Price, l.RefPrice,
                            (n, pr) => { src.Count = n; src.Price = pr; },
                            remove: () => { _list.Remove(src); _sel = null; });
                    }
                });

            // 物品信息 + 成批出售（6 315 245×45）
            var info = L("bottominformationBg", 6, 315, 245, 45);
            // The box is drawn 22 px taller than the layout rect to hold the sign and checkbox.
            L2Gui.Nine(new Rect(info.x, info.y, info.width, info.height + 22), "GroupBox.GroupBox_DF", 3);
            if (_sel != null && _list.Contains(_sel))
                L2Gui.Label(new Rect(info.x + 6, info.y + 5, info.width - 12, 14), $"{Title(_sel)}　{_sel.Count:N0} 个 × {_sel.Price:N0}", L2Gui.TextWhite);
            else
                L2Gui.Label(new Rect(info.x + 6, info.y + 5, info.width - 12, 14), "点上面的物品放进清单（点下面的改数量、单价）", L2Gui.TextGray);
            // 招牌：能打字的输入框（名「我的摊位.招牌」，上限 29）。
            L2Gui.Label(new Rect(info.x + 6, info.y + 25, 30, 14), "招牌", L2Gui.TextGray);
            // Returns the edited text each frame; the name shares the prefix used by
            // TextBox.Release.
            Msg = TextBox.Draw(new Rect(info.x + 34, info.y + 22, 204, 18), "我的摊位.招牌", Msg, 29);
            // In buying mode _package keeps the value from m.Package and is still passed to
            // OnStart.
            if (m.Selling)
            {
                var cb = new Rect(info.x + 6, info.y + 46, 13, 13);
                L2Gui.Tex(cb, _package ? "CheckBox_checked" : "CheckBox");
                L2Gui.Label(new Rect(cb.xMax + 4, cb.y - 2, 80, 16), "整批出售", L2Gui.TextGray);
                // The hit area is wider than the box so clicking the label also toggles it.
                if (!_qty.Busy && L2Gui.Hit(L2Gui.Scr(new Rect(cb.x - 3, cb.y - 5, 90, 22)))) _package = !_package;
            }

            // 合计 + 按钮（4、88、172，各 83×27）
            long total = 0;
            // Lines of 10×100 and 5×20 total 1,100.
            foreach (var l in _list) total += l.Price * l.Count;
            var fee = new Rect(info.xMax - 120, info.y + 45, 114, 16);
            // Turns red only when buying and the total exceeds m.Adena.
            L2Gui.Value(fee, $"合计 {total:N0}", (!m.Selling && total > m.Adena) ? new Color(1f, 0.4f, 0.35f) : null);
            if (_note != "") L2Gui.Label(new Rect(r.x + 10, r.yMax - 8 - 27 - 16, 240, 14), _note, L2Gui.TextGold);

            float by = r.yMax - 8 - 27;
            if (!_qty.Busy && L2Gui.Button(new Rect(r.x + 4, by, 83, 27), "收摊"))
            { OnQuit?.Invoke(m.Selling); Open = false; }
            if (!_qty.Busy && L2Gui.Button(new Rect(r.x + 88, by, 83, 27), "关闭"))
            { Open = false; TextBox.Release("我的摊位."); OnClose?.Invoke(m); }
            if (!_qty.Busy && L2Gui.Button(new Rect(r.x + 172, by, 83, 27), "开始"))
            {
                // An empty list is checked first, then funds, and funds only in buying mode.
                if (_list.Count == 0) _note = "清单是空的";
                else if (!m.Selling && total > m.Adena) _note = "金币不够付收购的钱";
                else { TextBox.Release("我的摊位."); OnStart?.Invoke(m.Selling, _package, Msg, new List<MyStoreLine>(_list)); Open = false; }
            }

            // Drawn after everything else so the prompt sits on top and claims input while busy.
            _qty.Draw(r);
        }

        bool Listed(int objId) { foreach (var l in _list) if (l.Item.ObjectId == objId) return true; return false; }
        bool ListedKind(int itemId) { foreach (var l in _list) if (l.Item.ItemId == itemId) return true; return false; }
        /// <summary>
        /// Falls back to a placeholder with the item id and adds a "+N " prefix for enchanted
        /// items.
        /// </summary>
        string Title(MyStoreLine l)
        {
            string n = ItemName(l.Item.ItemId);
            if (n == "") n = $"物品 {l.Item.ItemId}";
            return (l.Item.Enchant > 0 ? $"+{l.Item.Enchant} " : "") + n;
        }
    }
}
