/*
 * Draws a petition window with nine category tabs whose 1-based index is stored in _type,
 * defaulting to 9, the last entry, and a text area capped at 255 characters. Sending passes the
 * trimmed text and the category to OnSend, then clears the text and closes. The close, send and
 * cancel paths all release the text boxes under the "诉求." prefix.
 */
using System;
using L2.UI.Common;
using UnityEngine;

namespace L2.UI.Windows
{
    /// <summary>청원 창. 유형 1~9(기본 9·기타)·내용 ≤255.</summary>
    public sealed class PetitionWnd
    {
        public bool Open;
        public Rect ScreenRect;
        public Action<string, int> OnSend;

        private static readonly string[] Types = { "无法移动", "复原相关", "错误回报", "任务相关", "不良玩家", "建议", "游戏提示", "营运相关", "其他" };
        private int _type = 9;
        private string _text = "";

        public void Draw()
        {
            ScreenRect = Rect.zero;
            if (!Open)
            {
                return;
            }
            float w = Screen.width / L2Gui.S;
            var outer = L2Gui.Place("诉求", new Rect(Mathf.Max(0, w / 2 - 140), 70, 280, 300));
            L2Gui.Fill(new Rect(outer.x + 3, outer.y + 3, outer.width - 6, outer.height - 6), new Color(0.07f, 0.07f, 0.08f, 1));
            var r = L2Gui.Window(outer, "诉求", out bool x);
            // Unlike the pet window, the rect is set before the close check, so it is still
            // reported on the frame the window closes.
            ScreenRect = L2Gui.Scr(outer);
            if (x)
            {
                Open = false;
                TextBox.Release("诉求.");
                return;
            }

            L2Gui.Label(new Rect(r.x + 2, r.y, r.width, 14), "类别", L2Gui.TextGray);
            for (int i = 0; i < Types.Length; i++)
            {
                // Tabs sit on a 3×3 grid with an 86 × 24 step; i = 4 lands in column 1 of row 1,
                // and the stored type is i + 1 = 5.
                if (L2Gui.Tab(new Rect(r.x + (i % 3) * 86, r.y + 16 + (i / 3) * 24, 82, 21), Types[i], _type == i + 1))
                {
                    _type = i + 1;
                }
            }
            // The 72 is the height of the three tab rows, each 24 units.
            float yy = r.y + 16 + 72 + 6;
            L2Gui.Label(new Rect(r.x + 2, yy, r.width, 14), $"内容（{_text.Length}/255）", L2Gui.TextGray);
            yy += 16;
            _text = TextBox.DrawArea(new Rect(r.x, yy, r.width, 90), "诉求.内容", _text, 255);
            yy += 96;
            // Empty or whitespace-only text is ignored; the chosen category survives a send.
            if (L2Gui.Button(new Rect(r.x, yy, 80, 24), "送出") && _text.Trim() != "")
            {
                OnSend?.Invoke(_text.Trim(), _type);
                _text = "";
                Open = false;
                TextBox.Release("诉求.");
            }
            if (L2Gui.Button(new Rect(r.x + 86, yy, 80, 24), "取消"))
            {
                Open = false;
                TextBox.Release("诉求.");
            }
        }
    }
}
