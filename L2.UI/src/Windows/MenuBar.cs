/*
 * Draws a draggable menu panel near the bottom-right corner. It holds eight icon buttons in two
 * lines of four, plus two extra buttons stacked in the left column. Each icon's texture suffix is
 * _Down while the mouse is held over it, _Over when the caller's IsOn says the item is active, and
 * empty otherwise. A click reports the item's texture key through OnPick. ScreenRect is refreshed
 * each pass to cover the panel and its grip.
 */
using System;
using UnityEngine;
using L2.UI.Common;
namespace L2.UI.Windows
{
    /// 右下角的选单条：八个选单钮（两行）加上两个别件钮。
    public sealed class MenuBar
    {
        const float IconW = 37, IconH = 36, Gap = 2;
        public Rect ScreenRect;

        /// <summary>
        /// Asked with each texture key on every pass to decide the _Over look.
        /// </summary>
        public Func<string, bool> IsOn = _ => false;
        public Action<string> OnPick;

        static readonly (string tex, string label)[] Items =
        {
            ("Character", "状态"), ("Inventory", "道具"), ("Action", "动作"), ("Skill", "技能"),
            ("Quest", "任务"), ("Clan", "血盟"), ("Map", "地图"), ("SystemMenu", "系统"),
        };

        static readonly (string nameRes, string texFile)[] Extra =
        {
            ("Board", "Board"), ("Shop", "ProductInventory"),
        };

        public void Draw()
        {
            // Default placement is 6 pixels in from the bottom-right corner, in L2Gui's scaled
            // units.
            float w = 201, h = 82;
            var area = new Rect(UnityEngine.Screen.width / L2Gui.S - w - 6, UnityEngine.Screen.height / L2Gui.S - h - 6, w, h);
            var wr = L2Gui.Grip("右下选单", L2Gui.TopPos("MenuWnd", w, h, area));
            L2Gui.Nine(wr, "Windows.Windows_DF_Large_Bg", 10);
            ScreenRect = L2Gui.Scr(L2Gui.WithGrip(wr));
            for (int i = 0; i < Items.Length; i++)
            {
                // i / 4 picks the line and i % 4 the slot, with slot + 1 leaving the first column
                // free for the extras. For example, i = 5 lands at x 82 and y 42 from the panel
                // corner.
                int col = i / 4, row = i % 4;
                var rc = new Rect(wr.x + 4 + (row + 1) * 39, wr.y + 4 + col * 38, IconW, IconH);
                var (tex, label) = Items[i];
                bool active = IsOn(tex);
                var sc = L2Gui.Scr(rc);
                // Reads the live mouse button, so the pressed look holds for as long as the button
                // is down over the icon.
                bool down = Event.current != null && sc.Contains(Event.current.mousePosition) && Input.GetMouseButton(0);
                L2Gui.TexPart(rc, "Icon.Icon_DF_MenuWnd_" + tex + (down ? "_Down" : active ? "_Over" : ""),
                              new Rect(0, 0, IconW, IconH));
                // An invisible button over the icon catches the click.
                if (GUI.Button(sc, GUIContent.none, GUIStyle.none)) OnPick?.Invoke(tex);
            }
            for (int i = 0; i < Extra.Length; i++)
            {
                var rc = new Rect(wr.x + 4, wr.y + 4 + i * 38, IconW, IconH);
                var (tex, off) = Extra[i];
                var sc = L2Gui.Scr(rc);
                bool down = Event.current != null && sc.Contains(Event.current.mousePosition) && Input.GetMouseButton(0);
                L2Gui.TexPart(new Rect(rc.x + 2, rc.y + 2, 32, 32), "SystemMenuWnd.SystemMenuWnd_df_" + off + (down ? "_Down" : IsOn(tex) ? "_Over" : ""),
                              new Rect(0, 0, 32, 32));
                // Board gets its shortcut hint; the other extra button gets the shop text.
                L2Gui.TipSource(rc, tex == "Board" ? "布告栏（Alt+B）" : "道具商城");
                if (GUI.Button(sc, GUIContent.none, GUIStyle.none)) OnPick?.Invoke(tex);
            }
        }
    }
}
