/*
 * Draws the system menu as a column of icon-and-label rows, by default near the bottom-right
 * corner, and reports a clicked row's code through OnPick. The window is shown while Open is true,
 * and its close button sets Open back to false. Extra is queried with each row's code every frame,
 * and any non-null text is appended to the label.
 */
using System;
using System.Linq;
using L2.UI.Common;
using UnityEngine;

namespace L2.UI.Windows
{
    /// <summary>
    /// 系统选单：好友名单／邮件箱／布告栏／求助／画质
    /// </summary>
    public sealed class SystemMenuWnd
    {
        public bool    Open;
        public Rect    ScreenRect;
        public Action<string> OnPick;
        /// <summary>各项附加的状态文字（null＝无）</summary>
        public Func<string,string> Extra = _ => null;

        /// <summary>
        /// Code is what OnPick and Extra receive, Tex is the icon sprite suffix (several rows share
        /// one), and Label is the displayed text.
        /// </summary>
        static readonly (string Code, string Tex, string Label)[] Items =
        {
            ("Friend",  "Post",      "好友名单"),
            ("Post",    "Post",      "邮件箱"),
            ("Board",   "Board",     "布告栏(Alt+B)"),
            ("Macro",   "Macro",     "按键宏(Alt+R)"),
            ("Help",    "Help",      "求助"),
            ("Petition","Petition",  "诉求"),
            ("Homepage","Homepage",  "网站"),
            ("More",    "Option",    "更多功能"),
            ("Option",  "Option",    "画质"),
            ("Debug",   "Option",    "调试字"),
            ("ReStart", "ReStart",   "重新开始"),
            ("Exit",    "Exit",      "游戏结束"),
        };

        public void Draw()
        {
            ScreenRect = Rect.zero;
            if (!Open) return;
            // The 36-unit header, 38 units per row and an 8-unit margin give 500 for the twelve
            // rows.
            var h = 36 + Items.Length * 38 + 8;
            var W = Screen.width / L2Gui.S;
            var H = Screen.height / L2Gui.S;
            // The default rect hugs the right edge with a 6-unit gap and sits 90 units above the
            // bottom; TopPos and Place may substitute another position.
            var r = L2Gui.Place("系统选单", L2Gui.TopPos("SystemMenuWnd", 170, h, new Rect(W - 170 - 6, H - 90 - h, 170, h)));
            var inner = L2Gui.Window(r, "系统选单", out var closed);
            if (closed) { Open = false; return; }
            // Set only after the close check, so a closing frame leaves it at zero.
            ScreenRect = L2Gui.Scr(r);
            for (var i = 0; i < Items.Length; i++)
            {
                var (code, tex, label) = Items[i];
                var cell = new Rect(inner.x, inner.y + i * 38, inner.width, 36);
                var gr = L2Gui.Scr(cell);
                // A row counts as pressed while the pointer is inside it and the left button is
                // held; that selects the _Down sprite and the denser fill.
                var down = Event.current != null && gr.Contains(Event.current.mousePosition)
                           && Input.GetMouseButton(0);
                L2Gui.Fill(cell, new Color(0.10f, 0.09f, 0.08f, down ? 0.90f : 0.55f));
                L2Gui.TexPart(new Rect(cell.x + 3, cell.y + 2, 32, 32), $"SystemMenuWnd.SystemMenuWnd_df_{tex}{(down ? "_Down" : "")}",
                              new Rect(0, 0, 32, 32));
                var extra = Extra(code);
                L2Gui.Label(new Rect(cell.x + 42, cell.y, cell.width - 46, cell.height),
                            extra == null ? label : $"{label}　{extra}", L2Gui.TextWhite);
                if (L2Gui.Hit(gr))
                {
                    OnPick?.Invoke(code);
                }
            }
        }
    }
}
