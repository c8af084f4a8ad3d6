/*
 * Draws an exchange window each time Draw is called, from an NpcShopState whose entries (Ms) each
 * list products and ingredients. When MsSerial changes, the selection, scroll position, amount and
 * note are reset. Clicking a row on the left selects an entry, and the right side shows that
 * entry's products and its ingredients checked against Have. A quantity stepper sets the number of
 * sets. The exchange button passes the list id, entry id and amount to OnChoose only when every
 * listed ingredient is covered.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using L2.State.Trade;
using L2.UI.Common;

namespace L2.UI.Windows
{
    /// <summary>
    /// 兑换。原窗「兑换」：左边能兑换的物品，右边是要兑换的东西和要付出的代价，
    /// 左下填几份。
    /// </summary>
    public sealed class MultiSellWnd
    {
        public bool Open;
        /// <summary>
        /// Reset to Rect.zero at the start of each Draw and filled only once the window is drawn
        /// and not closed, so it is zero on every frame the window is hidden.
        /// </summary>
        public Rect ScreenRect;
        public Action<int /*listId*/, int /*entryId*/, long /*份数*/> OnChoose;
        /// <summary>
        /// An empty result is treated as unknown by Name, which then shows a placeholder containing
        /// the item id.
        /// </summary>
        public Func<int, string> ItemName = _ => "";
        /// <summary>背包里有多少个（决定够不够）。</summary>
        public Func<int, long> Have = _ => 0;

        /// <summary>
        /// Panel name used to look up layout rects and size. Every control falls back to fixed
        /// coordinates when the lookup returns zero width.
        /// </summary>
        const string WN = "MultiSellWnd";
        /// <summary>
        /// Starts at -1, so the first Draw with any other serial resets the per-list state.
        /// </summary>
        int _serial = -1;
        int _sel;
        int _top;
        /// <summary>
        /// Number of sets. The minus buttons keep it at 1 or more, and the plus buttons cap it.
        /// </summary>
        long _amount = 1;
        string _note = "";

        public void Draw(NpcShopState sh)
        {
            ScreenRect = Rect.zero;
            if (!Open || sh is null) return;
            // A new list invalidates the old index and scroll position, so they are reset before
            // any indexing into sh.Ms.
            if (_serial != sh.MsSerial) { _serial = sh.MsSerial; _sel = 0; _top = 0; _amount = 1; _note = ""; }

            var ts = L2Gui.TopSize(WN, new Vector2(503, 420));
            // Screen width in GUI units, used to centre the window; the left edge is clamped at 0.
            float gw = Screen.width / L2Gui.S;
            var r = L2Gui.Place("兑换", new Rect(Mathf.Max(0, (gw - ts.x) / 2f), 60f, ts.x, ts.y));
            // Uses the layout rect for the named control when one exists, otherwise the given
            // offset from the window origin.
            Rect P(string n, float x, float y, float w, float h)
            { var t = L2Gui.L(WN, n, r); return t.width > 0 ? t : new Rect(r.x + x, r.y + y, w, h); }

            L2Gui.Fill(new Rect(r.x + 3, r.y + 3, r.width - 6, r.height - 6), new Color(0.07f, 0.07f, 0.08f, 1f));
            L2Gui.Window(r, "兑换", out bool closed);
            if (closed) { Open = false; return; }
            ScreenRect = L2Gui.Scr(r);

            // 左：能换什么（原 11 35 ／ 6 51 240×333 ／ 11 56 232×325）
            L2Gui.Label(P("Text1", 11, 35, 60, 12), "物品", L2Gui.TextGray);
            L2Gui.Nine(P("ItemlistBg", 6, 51, 240, 333), "GroupBox.GroupBox_DF", 3);
            var list = P("ItemList", 11, 56, 232, 325);
            // Visible rows at 38 px each; the fallback height 325 gives 8 rows.
            int per = Mathf.FloorToInt(list.height / 38f);
            _sel = Mathf.Clamp(_sel, 0, Mathf.Max(0, sh.Ms.Count - 1));
            // With 12 entries and 8 rows, _top stays within 0..4; an empty list pins both indices
            // to 0.
            _top = Mathf.Clamp(_top, 0, Mathf.Max(0, sh.Ms.Count - per));
            for (int k = 0; k < per; k++)
            {
                int j = _top + k; if (j >= sh.Ms.Count) break;
                var e = sh.Ms[j];
                // 16 px is left free on the right for the scroll buttons.
                var row = new Rect(list.x, list.y + k * 38f, list.width - 16, 36);
                if (j == _sel) L2Gui.Fill(row, new Color(0.35f, 0.30f, 0.15f, 0.6f));
                // 一份里头通常就一种东西，显示它代表整格
                if (e.Products.Count == 0) continue;
                var p0 = e.Products[0];
                var icon = new Rect(row.x + 1, row.y + 1, 34, 34);
                L2Gui.ItemCell(icon, UiTex.ItemIcon(p0.ItemId), p0.Count > 1 ? p0.Count : 0, p0.Enchant);
                L2Gui.Label(new Rect(icon.xMax + 4, row.y + 10, row.width - 40, 16),
                            Name(p0) + (e.Products.Count > 1 ? " 等" : ""), L2Gui.TextWhite);
                // Selecting a row resets the amount to 1 and clears the note, so the previous
                // entry's quantity does not carry over.
                if (L2Gui.Hit(L2Gui.Scr(row)))
                { _sel = j; _amount = 1; _note = ""; }
            }
            if (sh.Ms.Count > per)
            {
                // Scrolls by per-1 rows so one row stays visible; with 8 rows each click moves 7.
                if (L2Gui.Button(new Rect(list.xMax - 14, list.y, 14, 14), "▲")) _top = Mathf.Max(0, _top - (per - 1));
                if (L2Gui.Button(new Rect(list.xMax - 14, list.yMax - 14, 14, 14), "▼")) _top = Mathf.Min(sh.Ms.Count - per, _top + (per - 1));
            }

            // Null only when the list is empty; otherwise _sel was clamped above, so the index is
            // valid.
            var cur = sh.Ms.Count > 0 ? sh.Ms[_sel] : null;

            // 右上：东西（原 259 35 ／ 253 51 243×152 ／ 259 59 219×137）
            L2Gui.Label(P("Text2", 259, 35, 120, 13), "物品资讯", L2Gui.TextGray);
            var infoBox = P("ItemInfoBg", 253, 51, 243, 152);
            L2Gui.Nine(infoBox, "GroupBox.GroupBox_DF", 3);
            if (cur != null) Parts(infoBox, cur.Products, false);

            // 右下：要付的（原 259 213 ／ 253 229 243×155）
            L2Gui.Label(P("Text3", 259, 213, 120, 13), "所需物品", L2Gui.TextGray);
            var needBox = P("NeededItemBg", 253, 228, 243, 156);
            L2Gui.Nine(needBox, "GroupBox.GroupBox_DF", 3);
            bool enough = true;
            // With no selection this stays true; the exchange handler rejects a null cur first.
            if (cur != null) enough = Parts(needBox, cur.Ingredients, true);

            // 份数
            float qy = r.yMax - 8 - 27;
            L2Gui.Label(new Rect(r.x + 11, qy + 6, 40, 14), "份数", L2Gui.TextGray);
            float bx = r.x + 46;
            foreach (var (txt, d) in new[] { ("-10", -10L), ("-1", -1L) })
            {
                // Floors at 1, so an amount of 5 followed by -10 gives 1.
                if (L2Gui.Button(new Rect(bx, qy + 4, 30, 19), txt)) _amount = Math.Max(1, _amount + d);
                bx += 32;
            }
            L2Gui.Value(new Rect(bx, qy + 5, 60, 17), _amount.ToString("N0"));
            bx += 64;
            foreach (var (txt, d) in new[] { ("+1", 1L), ("+10", 10L) })
            {
                // Capped at 5000 for stackable entries, and at 1 for non-stackable entries or when
                // nothing is selected.
                if (L2Gui.Button(new Rect(bx, qy + 4, 30, 19), txt)) _amount = Math.Min(cur != null && cur.Stackable ? 5000 : 1, _amount + d);
                bx += 32;
            }
            if (_note != "") L2Gui.Label(new Rect(r.x + 11, qy - 16, 280, 14), _note, L2Gui.TextGold);

            // enough reflects this frame's check at the current _amount.
            if (L2Gui.Button(P("OKButton", 295, 386, 85, 27), "交换"))
            {
                if (cur is null) _note = "先选左边的物品";
                else if (!enough) _note = "材料不够";
                else { OnChoose?.Invoke(sh.MsListId, cur.EntryId, _amount); _note = ""; }
            }
            if (L2Gui.Button(P("CancelButton", 381, 386, 85, 27), "取消")) Open = false;
        }

        /// <summary>
        /// An enchant level of 3 yields "+3 " before the name.
        /// </summary>
        string Name(MultiSellPart p)
        {
            string n = ItemName(p.ItemId); if (n == "") n = $"物品 {p.ItemId}";
            return (p.Enchant > 0 ? $"+{p.Enchant} " : "") + n;
        }

        /// <summary>
        /// 列出一侧的几样东西；返回够不够。needCheck=要付出时要对照背包。
        /// 最多放四格，多的写「……还有 N 样」。
        /// </summary>
        bool Parts(Rect box, List<MultiSellPart> parts, bool needCheck)
        {
            // Only the first four parts are drawn and compared with Have.
            bool enough = true;
            int shown = Mathf.Min(parts.Count, 4);
            for (int k = 0; k < shown; k++)
            {
                var p = parts[k];
                // Rows are stacked 37 px apart, starting 6 px inside the box.
                var icon = new Rect(box.x + 6, box.y + 6 + k * 37, 34, 34);
                L2Gui.ItemCell(icon, UiTex.ItemIcon(p.ItemId), 0, p.Enchant);
                L2Gui.Label(new Rect(icon.xMax + 6, icon.y + 2, box.width - 50, 15), Name(p), L2Gui.TextWhite);
                // Both sides scale by the number of sets; 3 per set × 4 sets gives 12.
                long need = p.Count * (needCheck ? _amount : _amount);
                if (needCheck)
                {
                    long have = Have(p.ItemId);
                    // A single shortfall makes the whole result false and turns that line red.
                    bool ok = have >= need;
                    if (!ok) enough = false;
                    L2Gui.Label(new Rect(icon.xMax + 6, icon.y + 17, box.width - 50, 15),
                                $"需要 {need:N0}　拥有 {have:N0}", ok ? L2Gui.TextGray : new Color(1f, 0.4f, 0.35f));
                }
                else
                    L2Gui.Label(new Rect(icon.xMax + 6, icon.y + 17, box.width - 50, 15), $"数量 {need:N0}", L2Gui.TextGray);
                L2Gui.TipSource(icon, Name(p));
            }
            // With 6 parts, 4 are drawn and the label reads 还有 2 样.
            if (parts.Count > shown)
                L2Gui.Label(new Rect(box.x + 6, box.yMax - 16, box.width - 12, 14), $"……还有 {parts.Count - shown} 样", L2Gui.TextGray);
            return enough;
        }
    }
}
