/*
 * Shows a small drawer of destroy, drop and crystallize buttons under the inventory for the
 * selected item, then a centred confirmation dialog with a quantity box. Draw or AskFor records
 * the pending item and an action kind (0 destroy, 1 drop, 2 crystallize) through Ask. DrawAsk then
 * redraws the prompt on each GUI pass until confirm or cancel clears it. On confirm it passes the
 * kind, object id and clamped count to OnDo. ScreenRect and AskRect are reset to zero at the start
 * of each call and set only when something is drawn.
 */
using System;
using L2.State.Items;
using L2.UI.Common;
using UnityEngine;

namespace L2.UI.Windows
{
    /// <summary>侧拉抽屉「摧毁 / 丢下 / 结晶化」。</summary>
    public sealed class ItemOpsWnd
    {
        /// <summary>
        /// Screen-space rectangle of the drawer, or zero when no drawer was drawn this pass.
        /// </summary>
        public Rect ScreenRect;
        public Rect AskRect;

        public Func<int, string> ItemName = _ => "";
        public Func<bool> CanCrystallize = () => false;
        public Action<int, int, long> OnDo;

        /// <summary>
        /// A non-null _ask means the dialog is open; _kind picks the action and _cnt holds the raw
        /// text of the quantity box.
        /// </summary>
        InventoryItem _ask;
        int _kind;
        string _cnt = "";

        public void Draw(Rect invScreen, InventoryItem sel)
        {
            ScreenRect = Rect.zero;
            if (sel == null || invScreen.width <= 0) return;
            // S 缩放换算成 GUI 单位
            var iv = new Rect(invScreen.x / L2Gui.S, invScreen.y / L2Gui.S,
                              invScreen.width / L2Gui.S, invScreen.height / L2Gui.S);
            // Crystallize is offered only when CanCrystallize agrees, Type2 is 0, 1 or 2, and the
            // item is not equipped.
            bool cryst = CanCrystallize() && (sel.Type2 == 0
                       || sel.Type2 == 1
                       || sel.Type2 == 2) && !sel.Equipped;
            if (sel.Equipped) return; // 装备中不给摧毁入口
            // The drawer widens from 140 to 208 to fit the third button. It is right-aligned 10
            // units inside the inventory's right edge and hangs just below its bottom edge.
            float w = cryst ? 208 : 140;
            var drawer = new Rect(iv.xMax - w - 10, iv.yMax - 2, w, 32);
            L2Gui.Nine(drawer, "Windows.Windows_DF_Drawer_Bg", 6);
            ScreenRect = L2Gui.Scr(drawer);
            float bx = drawer.x + 6;
            if (L2Gui.Button(new Rect(bx, drawer.y + 4, 60, 24), "摧毁")) Ask(sel, 0);
            bx += 64;
            if (L2Gui.Button(new Rect(bx, drawer.y + 4, 60, 24), "丢下")) Ask(sel, 1);
            bx += 64;
            if (cryst && L2Gui.Button(new Rect(bx, drawer.y + 4, 60, 24), "结晶化")) Ask(sel, 2);
        }

        void Ask(InventoryItem it, int kind)
        {
            // The quantity defaults to the whole stack, and the quantity box takes focus so the
            // number can be typed at once.
            _ask = it; _kind = kind; _cnt = it.Count.ToString();
            TextBox.Focus("背包操作.数量");
        }

        /// <summary>供键盘快捷键调用。</summary>
        public void AskFor(InventoryItem it, int kind)
        {
            if (it == null || it.Equipped) return;
            Ask(it, kind);
        }

        public bool Asking { get { return _ask != null; } }

        public void DrawAsk()
        {
            AskRect = Rect.zero;
            if (_ask == null) return;
            float sw = Screen.width / L2Gui.S, sh = Screen.height / L2Gui.S;
            // The dialog is 319 by 143 GUI units, centred horizontally and placed 32% of the way
            // down the screen.
            var box = new Rect((sw - 319) / 2, sh * 0.32f, 319, 143);
            L2Gui.Box(box, 20);
            AskRect = L2Gui.Scr(box);
            L2Gui.Nine(new Rect(box.x + 10, box.y + 10, 299, 92), "GroupBox.GroupBox_DF", 3);
            L2Gui.Tex(new Rect(box.x + 17, box.y + 17, 32, 32), "Icon.Icon_DF_Exclamation");
            string name = ItemName(_ask.ItemId);
            if (name == "") name = "物品 " + _ask.ItemId;
            if (_ask.Enchant > 0) name = "+" + _ask.Enchant + " " + name;
            string act = _kind == 0 ? "摧毁" : (_kind == 1 ? "丢在地上" : "结晶化");
            var st = new GUIStyle(GUI.skin.label)
            { fontSize = Mathf.RoundToInt(11 * L2Gui.S), wordWrap = true,
              alignment = TextAnchor.MiddleLeft, normal = { textColor = L2Gui.TextWhite } };
            // The prompt label is taller (70) when there is no quantity row beneath it.
            GUI.Label(L2Gui.Scr(new Rect(box.x + 55, box.y + 14, 248, _ask.Count > 1 ? 44 : 70)),
                      "确定要" + act + "「" + name + "」吗？" + (_kind == 0 ? "\n摧毁后不能恢复。" : ""), st);
            if (_ask.Count > 1)
            {
                L2Gui.Label(new Rect(box.x + 70, box.y + 74, 40, 14), "数量", L2Gui.TextGray);
                _cnt = TextBox.Draw(new Rect(box.x + 106, box.y + 72, 120, 17), "背包操作.数量", _cnt, 12, true);
                if (L2Gui.Button(new Rect(box.x + 230, box.y + 70, 40, 20), "全部"))
                    _cnt = _ask.Count.ToString();
            }
            if (L2Gui.Button(new Rect(box.x + 75, box.y + 106, 82, 27), "确定"))
            {
                // A single item shows no quantity box, so n stays at Count. For a stack,
                // unparsable or non-positive text makes the click do nothing and the dialog stays
                // open. Larger values are clamped: with Count 10 and text "25", n becomes 10.
                long n = _ask.Count;
                if (_ask.Count > 1 && (!long.TryParse(_cnt, out n) || n <= 0)) { return; }
                n = Math.Min(n, _ask.Count);
                OnDo?.Invoke(_kind, _ask.ObjectId, n);
                // Clearing _ask closes the dialog. Releasing every text box under the dialog's key
                // prefix drops the quantity box's focus.
                _ask = null; TextBox.Release("背包操作.");
            }
            if (L2Gui.Button(new Rect(box.x + 161, box.y + 106, 82, 27), "取消"))
            {
                _ask = null; TextBox.Release("背包操作.");
            }
        }
    }
}
