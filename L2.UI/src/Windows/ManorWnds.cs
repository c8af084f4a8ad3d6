/*
 * Two windows are drawn immediately each frame from state objects passed in by the caller. The
 * shop window filters products by category tab and pages through them. It shows the selected
 * product's details and reports a purchase only after two clicks on the buy button. The manor
 * window copies each row's next-period values into editable text whenever the state's serial
 * changes and flags rows that are out of range. On send, it passes the parsed arrays to a
 * callback. Both windows zero ScreenRect before drawing, set it only when visible, and release
 * their text-box keys by prefix when they close.
 */
using System;
using System.Collections.Generic;
using L2.State;
using L2.State.Mall;
using L2.State.Manor;
using L2.UI.Common;
using UnityEngine;

namespace L2.UI.Windows
{
    /// <summary>商城。上方分类标签、左侧商品表、右侧说明，下方数量与购买。</summary>
    public sealed class MallWnd
    {
        /// <summary>
        /// Gates drawing. It is set to false by the title-bar close box and by the close button.
        /// </summary>
        public bool Open;
        /// <summary>
        /// Zeroed at the start of every Draw and set to the window's screen rect only when drawn,
        /// so a zero rect means the window was not shown this frame.
        /// </summary>
        public Rect ScreenRect;
        /// <summary>
        /// Asks the owner for a product's details. It can be raised on every frame that a row
        /// without info is visible.
        /// </summary>
        public Action<Product> NeedInfo;
        /// <summary>
        /// Receives the product Id and a quantity already clamped to 1..99.
        /// </summary>
        public Action<int, int> OnBuy;
        /// <summary>
        /// Raised when the last tab, the recent-purchases tab, is clicked, so the owner can refresh
        /// m.Recent.
        /// </summary>
        public Action OnRecent;
        /// <summary>
        /// The default returns an empty string, which makes Title fall back to the item id.
        /// </summary>
        public Func<int, string> ItemName = id => "";
        public Func<int, string> ItemDesc = id => "";
        /// <summary>
        /// A tab's index is matched directly against Product.Category. Index 0 shows every product,
        /// and the last index lists m.Recent instead of m.List.
        /// </summary>
        private static readonly string[] Cats =
        {
            "全部商品", "武器", "装备", "头饰", "材料", "消耗品",
            "书籍", "强化", "水晶", "最近购买"
        };
        /// <summary>
        /// _row is the first visible list index, _sel the selected product Id (-1 for none), and
        /// _armed the product Id whose first buy click is waiting for confirmation.
        /// </summary>
        private int _cat, _row, _sel = -1, _armed = -1;
        /// <summary>
        /// Raw quantity text, parsed and clamped again on every frame.
        /// </summary>
        private string _qty = "1";

        public void Draw(MallState m)
        {
            ScreenRect = Rect.zero;
            if (!Open || m == null)
            {
                return;
            }
            // Width is divided by L2Gui.S so centring uses the same units as the rects passed to
            // L2Gui. Max(0, ...) keeps the 560-wide window from starting off the left edge.
            float screenW = Screen.width / L2Gui.S;
            var r = L2Gui.Place("商城", new Rect(Mathf.Max(0, screenW / 2 - 280), 40, 560, 440));
            // 底色
            L2Gui.Fill(new Rect(r.x + 3, r.y + 3, r.width - 6, r.height - 6), new Color(0.07f, 0.07f, 0.08f));
            var c = L2Gui.Window(r, "道具商城", out bool closing);
            ScreenRect = L2Gui.Scr(r);
            if (closing)
            {
                Open = false;
                // Releases every text box whose key starts with this prefix, including the
                // quantity box.
                TextBox.Release("商城.");
                return;
            }
            // 上方分类
            float cw = (c.width - 2) / Cats.Length;
            for (int i = 0; i < Cats.Length; i++)
            {
                if (L2Gui.Tab(new Rect(c.x + i * cw, c.y, cw - 2, 21), Cats[i], _cat == i))
                {
                    // Changing tab resets scrolling and selection, so a row chosen under another
                    // category stops being shown.
                    _cat = i; _row = 0; _sel = -1;
                    if (i == Cats.Length - 1)
                    {
                        OnRecent?.Invoke();
                    }
                }
            }
            // The visible list is rebuilt from state on every frame, so new products appear
            // without any extra call.
            var list = new List<Product>();
            if (_cat == Cats.Length - 1)
            {
                list.AddRange(m.Recent);
            }
            else
            {
                foreach (var p in m.List)
                {
                    if (_cat == 0 || p.Category == _cat)
                    {
                        list.Add(p);
                    }
                }
            }
            // 左：商品表
            var left = new Rect(c.x, c.y + 26, 300, 310);
            L2Gui.Nine(left, "GroupBox.GroupBox_DF");
            // Rows are 36 units tall: (310 - 4) / 36 gives 8 visible rows.
            int shown = (int)((left.height - 4) / 36);
            // For example, with 12 products and 8 shown, _row is kept within 0..4. This also pulls
            // back an overshoot left by the ▼ button on the next frame.
            _row = Mathf.Clamp(_row, 0, Mathf.Max(0, list.Count - shown));
            if (list.Count == 0)
            {
                L2Gui.Label(new Rect(left.x + 8, left.y + 8, left.width - 16, 14), "这一类没有商品", L2Gui.TextGray);
            }
            for (int i = 0; i < shown && _row + i < list.Count; i++)
            {
                var p = list[_row + i];
                // Only visible rows request info, so products are loaded page by page as the list
                // scrolls.
                if (!p.HasInfo)
                {
                    NeedInfo?.Invoke(p);
                }
                var row = new Rect(left.x + 3, left.y + 2 + i * 36, left.width - 22, 34);
                if (p.Id == _sel)
                {
                    L2Gui.Fill(row, new Color(0.35f, 0.30f, 0.18f, 0.45f));
                }
                // The stack count is drawn only for bundles larger than one, and no icon is drawn
                // until info arrives.
                L2Gui.ItemCell(new Rect(row.x + 2, row.y + 1, 32, 32), p.HasInfo ? UiTex.ItemIcon(p.ItemId) : null,
                    p.ItemCount > 1 ? p.ItemCount : 0);
                L2Gui.Label(new Rect(row.x + 40, row.y + 2, row.width - 42, 14), Title(p), L2Gui.TextWhite);
                L2Gui.Label(new Rect(row.x + 40, row.y + 17, row.width - 42, 14),
                    p.Price.ToString("N0") + " 龙鳞炫章", L2Gui.TextGold);
                // Clicking a row selects it and disarms any pending confirmation, so a confirmed
                // purchase always applies to the row last armed.
                if (L2Gui.Hit(L2Gui.Scr(row)))
                {
                    _sel = p.Id;
                    _armed = -1;
                    if (!p.InfoAsked)
                    {
                        NeedInfo?.Invoke(p);
                    }
                }
            }
            if (list.Count > shown)
            {
                if (L2Gui.Button(new Rect(left.xMax - 17, left.y + 2, 15, 15), "▲"))
                {
                    // ▲ moves back shown - 1 rows, keeping one row of overlap. ▼ can go past the
                    // end and is clamped at the next Draw.
                    _row = Mathf.Max(0, _row - shown + 1);
                }
                if (L2Gui.Button(new Rect(left.xMax - 17, left.yMax - 17, 15, 15), "▼"))
                {
                    _row = _row + shown - 1;
                }
            }
            // 右：说明
            var right = new Rect(left.xMax + 6, left.y, c.xMax - left.xMax - 6, left.height);
            L2Gui.Nine(right, "GroupBox.GroupBox_DF");
            // Details come from m.ById rather than the filtered list. A missing Id, including -1,
            // leaves sel null and shows the hint text.
            m.ById.TryGetValue(_sel, out var sel);
            if (sel != null)
            {
                L2Gui.ItemCell(new Rect(right.x + 8, right.y + 8, 32, 32), sel.HasInfo ? UiTex.ItemIcon(sel.ItemId) : null);
                L2Gui.Label(new Rect(right.x + 46, right.y + 8, right.width - 52, 14), Title(sel), L2Gui.TextGold);
                // A per-bundle count below 1 is displayed as 1.
                L2Gui.Label(new Rect(right.x + 46, right.y + 24, right.width - 52, 14),
                    "每份 " + Math.Max(1, sel.ItemCount) + " 个　" + sel.Price.ToString("N0") + " 龙鳞炫章",
                    L2Gui.TextWhite);
                float fy = right.y + 48;
                if (sel.HasInfo)
                {
                    L2Gui.Label(new Rect(right.x + 8, fy, right.width - 16, 14),
                        "重量 " + sel.Weight + "　" + (sel.Tradable ? "可以交易" : "不能交易、丢弃"), L2Gui.TextGray);
                    fy += 18;
                    string desc = ItemDesc(sel.ItemId);
                    if (!string.IsNullOrEmpty(desc))
                    {
                        // A GUI.Label drawn directly in screen space needs its font scaled by
                        // L2Gui.S by hand. wordWrap lets long descriptions fill the rest of the
                        // pane.
                        var st = new GUIStyle(GUI.skin.label)
                        {
                            fontSize = Mathf.RoundToInt(10.5f * L2Gui.S),
                            wordWrap = true,
                            alignment = TextAnchor.UpperLeft,
                            normal = { textColor = L2Gui.TextWhite },
                        };
                        GUI.Label(L2Gui.Scr(new Rect(right.x + 8, fy, right.width - 16, right.yMax - fy - 6)), desc, st);
                    }
                }
                else
                {
                    L2Gui.Label(new Rect(right.x + 8, fy, right.width - 16, 14), "（说明载入中…）", L2Gui.TextGray);
                }
            }
            else
            {
                L2Gui.Label(new Rect(right.x + 8, right.y + 8, right.width - 16, 14), "点左边的商品看说明", L2Gui.TextGray);
            }
            // 下：数量与购买
            float fyy = left.yMax + 8;
            L2Gui.Label(new Rect(c.x + 2, fyy + 2, 40, 14), "数量", L2Gui.TextGray);
            _qty = TextBox.Draw(new Rect(c.x + 40, fyy, 70, 18), "商城.数量", _qty, 4);
            // Text that does not parse gives 1, and parsed values are clamped: "250" becomes 99,
            // and "0" or "-3" becomes 1.
            int q = int.TryParse(_qty, out var qq) ? Mathf.Clamp(qq, 1, 99) : 1;
            // Multiplied as long so that price times 99 cannot overflow an int.
            long total = sel != null ? (long)sel.Price * q : 0;
            L2Gui.Label(new Rect(c.x + 120, fyy + 2, 200, 14), "总价 " + total.ToString("N0") + " 龙鳞炫章",
                total > m.Points ? new Color(1f, 0.45f, 0.40f) : L2Gui.TextWhite);
            L2Gui.Label(new Rect(c.x + 2, fyy + 26, 300, 14), "拥有龙鳞炫章 " + m.Points.ToString("N0"), L2Gui.TextGold);
            if (m.LastResult != "")
            {
                L2Gui.Label(new Rect(c.x + 2, fyy + 46, 300, 14), m.LastResult, L2Gui.TextGold);
            }
            // The first click sets _armed to _sel and relabels the button; a second click on the
            // same selection invokes OnBuy. With nothing selected, clicks do nothing.
            if (L2Gui.Button(new Rect(c.xMax - 190, fyy + 18, 90, 27),
                _armed == _sel && sel != null ? "确定购买？" : "购买") && sel != null)
            {
                if (_armed == _sel)
                {
                    OnBuy?.Invoke(sel.Id, q);
                    _armed = -1;
                    // Clears the previous result message so it is not mistaken for the outcome of
                    // this purchase.
                    m.LastResult = "";
                }
                else
                {
                    _armed = _sel;
                }
            }
            if (L2Gui.Button(new Rect(c.xMax - 94, fyy + 18, 90, 27), "关闭"))
            {
                Open = false;
                TextBox.Release("商城.");
            }
        }

        /// <summary>
        /// Without info, the product Id is shown. Otherwise the item name is used, falling back to
        /// the item id, with "+N " prefixed when Enchant is positive: Enchant 3 gives "+3 name".
        /// </summary>
        private string Title(Product p)
        {
            if (!p.HasInfo)
            {
                return "商品 " + p.Id;
            }
            string n = ItemName(p.ItemId);
            if (n == "")
            {
                n = "物品 " + p.ItemId;
            }
            return p.Enchant > 0 ? "+" + p.Enchant + " " + n : n;
        }
    }

    /// <summary>庄园的作物／种子设定。Mode 2 为作物，其余为种子；
    /// 超出上限或价格范围的行会标出来。</summary>
    public sealed class ManorSettingWnd
    {
        /// <summary>
        /// Follows the same zero-when-hidden rule as the shop window.
        /// </summary>
        public Rect ScreenRect;
        /// <summary>
        /// Amounts, prices and reward choices, each indexed by row in m.Rows order.
        /// </summary>
        public Action<long[], long[], int[]> OnSend;
        public Action OnClose;
        public Func<int, string> ItemName = id => "";
        public Func<int, string> ManorName = id => "城 " + id;
        /// <summary>
        /// Compared with m.Serial on every frame; a different value reloads the edit buffers.
        /// Starting at -1 forces a load on the first visible frame unless Serial is -1.
        /// </summary>
        private int _serial = -1;
        private int _row;
        /// <summary>
        /// Prefix for every text-box key in this window, so that Release(P) clears them all at
        /// once.
        /// </summary>
        private const string P = "庄园设定.";
        /// <summary>
        /// Buffers parallel to m.Rows, sized by Load.
        /// </summary>
        private string[] _amt = new string[0], _prc = new string[0];
        private int[] _rew = new int[0];

        public void Draw(ManorSettingState m)
        {
            ScreenRect = Rect.zero;
            // Visibility is driven entirely by state: Mode 0 hides the window.
            if (m == null || m.Mode == 0)
            {
                return;
            }
            // Buffers are rebuilt only when Serial changes, so typed edits survive from frame to
            // frame.
            if (_serial != m.Serial)
            {
                Load(m);
            }
            bool crop = m.Mode == 2;
            // Crop mode is 40 units wider to make room for the reward column.
            float w = crop ? 560 : 520, h = 400;
            float sw = Screen.width / L2Gui.S, sh = Screen.height / L2Gui.S;
            var r = L2Gui.Place("庄园设定", new Rect((sw - w) / 2, Mathf.Max(10, (sh - h) / 2), w, h));
            L2Gui.Fill(new Rect(r.x + 3, r.y + 3, r.width - 6, r.height - 6), new Color(0.07f, 0.07f, 0.08f));
            var c = L2Gui.Window(r, ManorName(m.ManorId) + (crop ? " 作物设定" : " 种子设定"), out bool closing);
            ScreenRect = L2Gui.Scr(r);
            if (closing)
            {
                Close();
                return;
            }
            float y = c.y;
            L2Gui.Label(new Rect(c.x, y, 150, 14), crop ? "作物" : "种子", L2Gui.TextGray);
            L2Gui.Label(new Rect(c.x + 150, y, 120, 14), "本期 数量／价格", L2Gui.TextGray);
            L2Gui.Label(new Rect(c.x + 275, y, 90, 14), "下期 数量", L2Gui.TextGray);
            L2Gui.Label(new Rect(c.x + 370, y, 90, 14), "下期 价格", L2Gui.TextGray);
            if (crop)
            {
                L2Gui.Label(new Rect(c.x + 465, y, 60, 14), "奖励", L2Gui.TextGray);
            }
            y += 18;
            // At least one row is always laid out, even when the window is very short.
            int shown = Mathf.Max(1, (int)((c.yMax - 40 - y) / 34));
            _row = Mathf.Clamp(_row, 0, Mathf.Max(0, m.Rows.Count - shown));
            for (int i = 0; i < shown && _row + i < m.Rows.Count; i++)
            {
                int k = _row + i;
                var it = m.Rows[k];
                // Odd rows get a faint stripe to make wide rows easier to read.
                if (i % 2 == 1)
                {
                    L2Gui.Fill(new Rect(c.x, y, c.width, 32), new Color(1, 1, 1, 0.04f));
                }
                L2Gui.Label(new Rect(c.x + 2, y + 2, 146, 14), MiscUi.Name(ItemName, it.Id), L2Gui.TextWhite);
                L2Gui.Label(new Rect(c.x + 2, y + 17, 146, 12), "Lv" + it.Level + "　上限 " + it.Limit.ToString("N0"),
                    L2Gui.TextGray);
                L2Gui.Label(new Rect(c.x + 150, y + 2, 120, 14), it.CurAmount.ToString("N0") + "／" + it.CurPrice.ToString("N0"),
                    L2Gui.TextWhite);
                L2Gui.Label(new Rect(c.x + 150, y + 17, 210, 12), "价 " + it.MinPrice.ToString("N0") + "～" + it.MaxPrice.ToString("N0"),
                    L2Gui.TextGray);
                // The row index in the key gives each row its own box state. Length limits are 9
                // digits for amounts and 12 for prices.
                _amt[k] = TextBox.Draw(new Rect(c.x + 275, y + 4, 88, 18), P + "数量" + k, _amt[k], 9);
                _prc[k] = TextBox.Draw(new Rect(c.x + 370, y + 4, 90, 18), P + "价格" + k, _prc[k], 12);
                long a = Num(_amt[k]), p = Num(_prc[k]);
                // Zero amounts are never flagged. Otherwise a row is marked when its amount
                // exceeds Limit or its price falls outside MinPrice..MaxPrice.
                if (a > 0 && (a > it.Limit || p < it.MinPrice || p > it.MaxPrice))
                {
                    L2Gui.Label(new Rect(c.x + 275, y + 22, 190, 12), "超出上限或价格范围（这行不会生效）",
                        new Color(1f, 0.4f, 0.35f));
                }
                if (crop)
                {
                    // The reward choice toggles between 1 and 2, and any value other than 2 is
                    // shown as reward 1.
                    string rw = _rew[k] == 2 ? "奖励2" : "奖励1";
                    if (L2Gui.Button(new Rect(c.x + 465, y + 3, 62, 22), rw))
                    {
                        _rew[k] = _rew[k] == 2 ? 1 : 2;
                    }
                    // The tooltip names the reward item for the currently chosen option.
                    L2Gui.TipSource(new Rect(c.x + 465, y + 3, 62, 22),
                        MiscUi.Name(ItemName, _rew[k] == 2 ? it.Reward2 : it.Reward1));
                }
                y += 34;
            }
            if (m.Rows.Count == 0)
            {
                L2Gui.Label(new Rect(c.x, y + 10, c.width, 14), "这个庄园没有可以设定的" + (crop ? "作物" : "种子"), L2Gui.TextGray);
            }
            if (m.Rows.Count > shown)
            {
                if (L2Gui.Button(new Rect(c.xMax - 30, c.y + 18, 28, 22), "▲"))
                {
                    // Buttons page by a full screen. ▼ is capped at Count - shown, so it never
                    // leaves a partial last page.
                    _row = Mathf.Max(0, _row - shown);
                }
                if (L2Gui.Button(new Rect(c.xMax - 30, c.yMax - 66, 28, 22), "▼"))
                {
                    _row = Mathf.Min(m.Rows.Count - shown, _row + shown);
                }
            }
            float bottom = c.yMax - 30;
            // Copies current-period values into every row, not just the visible ones, then
            // releases the boxes as Load does after refilling.
            if (L2Gui.Button(new Rect(c.x, bottom, 80, 26), "照本期"))
            {
                for (int i = 0; i < m.Rows.Count; i++)
                {
                    _amt[i] = m.Rows[i].CurAmount.ToString();
                    _prc[i] = m.Rows[i].CurPrice.ToString();
                    // A current reward below 1 is stored as 1, keeping choices within 1..2.
                    _rew[i] = Mathf.Max(1, m.Rows[i].CurReward);
                }
                TextBox.Release(P);
            }
            // Resets amounts and prices only; reward choices stay as they were.
            if (L2Gui.Button(new Rect(c.x + 86, bottom, 70, 26), "清空"))
            {
                for (int i = 0; i < m.Rows.Count; i++)
                {
                    _amt[i] = "0";
                    _prc[i] = "0";
                }
                TextBox.Release(P);
            }
            // Every row is sent, including flagged ones. Unparseable text is sent as 0.
            if (L2Gui.Button(new Rect(c.xMax - 170, bottom, 80, 26), "送出"))
            {
                int n = m.Rows.Count;
                var a = new long[n];
                var pr = new long[n];
                for (int i = 0; i < n; i++)
                {
                    a[i] = Num(_amt[i]);
                    pr[i] = Num(_prc[i]);
                }
                // The rewards array is cloned so later toggles cannot change the array handed to
                // OnSend.
                OnSend?.Invoke(a, pr, (int[])_rew.Clone());
                Close();
            }
            if (L2Gui.Button(new Rect(c.xMax - 84, bottom, 80, 26), "关闭"))
            {
                Close();
            }
        }

        /// <summary>
        /// Fills buffers from the Next* values, resets scrolling and forces a minimum reward of 1.
        /// </summary>
        private void Load(ManorSettingState m)
        {
            _serial = m.Serial;
            _row = 0;
            int n = m.Rows.Count;
            _amt = new string[n];
            _prc = new string[n];
            _rew = new int[n];
            for (int i = 0; i < n; i++)
            {
                var it = m.Rows[i];
                _amt[i] = it.NextAmount.ToString();
                _prc[i] = it.NextPrice.ToString();
                _rew[i] = Mathf.Max(1, it.NextReward);
            }
            TextBox.Release(P);
        }

        /// <summary>
        /// Mode is not changed here, so the window keeps drawing until the owner sets Mode to 0 or
        /// passes null.
        /// </summary>
        private void Close()
        {
            TextBox.Release(P);
            OnClose?.Invoke();
        }

        /// <summary>
        /// long.TryParse with default styles rejects separators and overflow. For example, "1,000",
        /// "" or a 20-digit number all become 0.
        /// </summary>
        private static long Num(string s)
        {
            return long.TryParse(s, out var v) ? v : 0;
        }
    }
}
