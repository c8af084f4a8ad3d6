/*
 * Shows pending premium items in three parts, each drawn by its own method: a pulsing button above
 * the chat box while the state reports a gift, a notice dialog that the button opens, and a list
 * window shown while PremiumState.ListOpen is set. In the list, the selection is an index into
 * p.Items and the quantity is kept as typed text; withdrawing passes the selected item and the
 * parsed count to OnWithdraw. Closing the list only calls OnClose, so hiding it depends on
 * ListOpen being cleared elsewhere.
 */
using System;
using L2.State.Premium;
using L2.UI.Common;
using UnityEngine;

namespace L2.UI.Windows
{
    /// <summary>수령 대기 아이템. 상점에서 보낸 선물.
    /// 채팅창 위 버튼(선물 있으면 황금 펄스) → 안내, 목록(아이템·송신자·수량 입력)에서 수령.</summary>
    public sealed class PremiumWnd
    {
        public Rect ScreenRect, AlarmRect, BtnRect;
        public Func<int, string> ItemName = _ => "";
        public Action<PremiumItem, long> OnWithdraw;
        public Action OnClose;
        public bool AlarmOpen;
        int _sel = -1;
        int _row;
        string _qty = "";

        /// <summary>채팅창 바로 위 좌하단 버튼(HasGift일 때만 노출). 표식은 대체 리소스(gift 상자).</summary>
        public void DrawButton(PremiumState p, Rect chatScreen)
        {
            BtnRect = Rect.zero;
            if (p == null || !p.HasGift || chatScreen.width <= 0f)
            {
                return;
            }
            // The chat rect is in screen pixels, so it is divided by L2Gui.S; the button sits 5
            // units in from the chat's left edge and 38 units above its top.
            var r = new Rect(chatScreen.x / L2Gui.S + 5, chatScreen.y / L2Gui.S - 38, 32, 32);
            // sin stays between -1 and 1, so pulse moves between 0.2 and 1.0 at 4 radians per
            // second, and the glow alpha moves between 0.07 and 0.35.
            float pulse = 0.6f + 0.4f * Mathf.Sin(Time.realtimeSinceStartup * 4f);
            L2Gui.Fill(new Rect(r.x - 2, r.y - 2, r.width + 4, r.height + 4), new Color(1f, 0.8f, 0.3f, 0.35f * pulse));
            // The first texture found is used; if none of the three exists, a filled square with a
            // text label is drawn instead.
            Texture2D t = UiTex.Get("PremiumItemBtnWnd.PremiumItem_Btn") ?? UiTex.Get("Icon.etc_gift_box_i00") ?? UiTex.Get("BranchSys.br_present_icon");
            if (t != null)
            {
                GUI.DrawTexture(L2Gui.Scr(r), t, ScaleMode.StretchToFill, true);
            }
            else
            {
                L2Gui.Fill(r, new Color(0.5f, 0.15f, 0.1f, 0.9f));
                L2Gui.LabelCenter(r, "礼", L2Gui.TextGold);
            }
            BtnRect = L2Gui.Scr(r);
            L2Gui.TipSource(r, "领取道具", "有可领取的道具");
            if (L2Gui.Hit(BtnRect))
            {
                // A click only opens the notice; it does not open the item list.
                AlarmOpen = true;
            }
        }

        /// <summary>버튼을 누르면 뜨는 안내.</summary>
        public void DrawAlarm()
        {
            AlarmRect = Rect.zero;
            if (!AlarmOpen)
            {
                return;
            }
            float w = Screen.width / L2Gui.S, h = Screen.height / L2Gui.S;
            var r = L2Gui.Place("领奖提示", new Rect((w - 319) / 2, (h - 143) / 2, 319, 143));
            L2Gui.Fill(new Rect(r.x + 3, r.y + 3, r.width - 6, r.height - 6), new Color(0.07f, 0.07f, 0.08f, 1));
            L2Gui.Nine(new Rect(r.x + 10, r.y + 10, 299, 92), "GroupBox.GroupBox_DF", 3);
            AlarmRect = L2Gui.Scr(r);
            L2Gui.ItemCell(new Rect(r.x + 17, r.y + 17, 32, 32), UiTex.Get("Icon.etc_gift_box_i00"), 0, 0, false, false);
            var style = new GUIStyle(GUI.skin.label) { fontSize = Mathf.RoundToInt(11 * L2Gui.S), wordWrap = true, normal = { textColor = L2Gui.TextWhite } };
            GUI.Label(L2Gui.Scr(new Rect(r.x + 55, r.y + 16, 248, 70)), "有可领取的道具。\n请到次元商人那里领取。", style);
            if (L2Gui.Button(new Rect(r.x + 118, r.y + 106, 82, 27), "确定"))
            {
                AlarmOpen = false;
            }
        }

        public void Draw(PremiumState p)
        {
            ScreenRect = Rect.zero;
            if (p == null || !p.ListOpen)
            {
                // Hiding the list drops the selection, so reopening starts with nothing selected.
                _sel = -1;
                return;
            }
            float w = Screen.width / L2Gui.S, h = Screen.height / L2Gui.S;
            var r = L2Gui.Place("领取道具", L2Gui.TopPos("PremiumItemGetWnd", 358, 356, new Rect((w - 358) / 2, (h - 356) / 2, 358, 356)));
            L2Gui.Fill(new Rect(r.x + 3, r.y + 3, r.width - 6, r.height - 6), new Color(0.07f, 0.07f, 0.08f, 1));
            L2Gui.Window(r, "领取道具", out bool x);
            ScreenRect = L2Gui.Scr(r);
            if (x)
            {
                OnClose?.Invoke();
                return;
            }

            L2Gui.Label(new Rect(r.x + 11, r.y + 35, 245, 12), "可领取的道具", L2Gui.TextGray);
            var grid = new Rect(r.x + 6, r.y + 51, 345, 270);
            L2Gui.Nine(grid, "GroupBox.GroupBox_DF", 3);
            // With a grid height of 270 and 38-unit rows, vis = (266 / 38) = 7 visible rows.
            int vis = (int)((grid.height - 4) / 38f);
            // Clamped every frame; for example, 10 items with vis 7 keeps _row between 0 and 3,
            // and with 7 or fewer items it is always 0.
            _row = Mathf.Clamp(_row, 0, Mathf.Max(0, p.Items.Count - vis));
            if (p.Items.Count == 0)
            {
                L2Gui.Label(new Rect(grid.x + 8, grid.y + 8, 300, 14), "没有可领取的道具", L2Gui.TextGray);
            }
            // Drops a selection index that the list has shrunk past.
            if (_sel >= p.Items.Count)
            {
                _sel = -1;
            }
            for (int k = 0; k < vis && _row + k < p.Items.Count; k++)
            {
                PremiumItem it = p.Items[_row + k];
                int idx = _row + k;
                var row = new Rect(grid.x + 3, grid.y + 2 + k * 38, grid.width - 22, 36);
                if (idx == _sel)
                {
                    L2Gui.Fill(row, new Color(0.35f, 0.3f, 0.18f, 0.45f));
                }
                L2Gui.ItemCell(new Rect(row.x + 2, row.y + 2, 32, 32), UiTex.ItemIcon(it.ItemId), it.Count, 0, false, false);
                string nm = ItemName(it.ItemId);
                if (nm == "")
                {
                    nm = "物品 " + it.ItemId;
                }
                L2Gui.Label(new Rect(row.x + 40, row.y + 3, row.width - 42, 14), nm + "  ×" + it.Count.ToString("N0"), L2Gui.TextWhite);
                if (!string.IsNullOrEmpty(it.Sender))
                {
                    L2Gui.Label(new Rect(row.x + 40, row.y + 19, row.width - 42, 14), "送礼人：" + it.Sender, L2Gui.TextGray);
                }
                if (L2Gui.Hit(L2Gui.Scr(row)))
                {
                    _sel = idx;
                    // Selecting a row resets the quantity to that item's full count.
                    _qty = it.Count.ToString();
                }
            }
            if (p.Items.Count > vis)
            {
                if (L2Gui.Button(new Rect(grid.xMax - 17, grid.y + 2, 15, 15), "▲"))
                {
                    // Paging moves by vis - 1 rows, so one row overlaps between pages; the down
                    // step is not limited here, and the clamp at the top of the next frame pulls
                    // it back into range.
                    _row = Mathf.Max(0, _row - vis + 1);
                }
                if (L2Gui.Button(new Rect(grid.xMax - 17, grid.yMax - 17, 15, 15), "▼"))
                {
                    _row = _row + vis - 1;
                }
            }

            L2Gui.Label(new Rect(r.x + 15, r.y + 331, 30, 12), "数量", L2Gui.TextGray);
            _qty = TextBox.Draw(new Rect(r.x + 46, r.y + 329, 80, 16), "领奖.数量", _qty, 12);
            if (L2Gui.Button(new Rect(r.x + 180, r.y + 323, 84, 27), "领取") && _sel >= 0 && _sel < p.Items.Count)
            {
                // Text that does not parse as a long falls back to the full stack count; a parsed
                // value is passed on without range checks.
                long n = long.TryParse(_qty, out long q) ? q : p.Items[_sel].Count;
                OnWithdraw?.Invoke(p.Items[_sel], n);
            }
            if (L2Gui.Button(new Rect(r.x + 266, r.y + 323, 84, 27), "取消"))
            {
                // Only Cancel releases the "领奖." text boxes; the window's close button just calls
                // OnClose.
                TextBox.Release("领奖.");
                OnClose?.Invoke();
            }
        }
    }
}
