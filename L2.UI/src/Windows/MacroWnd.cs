/*
 * Shows the macro list from MacroState and an editor for one macro, switching between them on
 * _edit. The list view handles selection, scrolling, a marker and progress line for the running
 * macro, and buttons that report actions through OnRun, OnStop, OnPin and OnDelete without
 * changing the state itself. BeginEdit copies a macro, or blanks for a new one, into the _e*
 * buffers. DrawEdit edits those buffers and hands them to OnSave; a null result closes the editor,
 * while a non-null result is shown as an error.
 */
using System;
using L2.State.Macros;
using L2.UI.Common;
using UnityEngine;

namespace L2.UI.Windows
{
    /// <summary>
    /// 按键宏（/macro）：最多 48 格 · 7 种图示 · 4 缩写 · 16 名字 · 32 说明 · 400 字指令。
    /// </summary>
    public sealed class MacroWnd
    {
        public bool Open;
        public Rect ScreenRect;

        public Func<int, string> SkillName = _ => "";
        /// <summary>
        /// OnSave receives id (0 for a new macro), name, acronym, description, icon and command
        /// text, and returns an error message or null on success.
        /// </summary>
        public Func<int, string, string, string, int, string, string> OnSave;
        public Action<int> OnDelete, OnRun, OnPin;
        public Action OnStop;

        const string IconTex = "SystemMenuWnd.SystemMenuWnd_df_Macro"; // 无图示时的底图

        /// <summary>
        /// _sel is the selected macro id (0 means none), _row is the first visible list row, and
        /// _delArm is the id armed for deletion.
        /// </summary>
        int _sel, _row, _delArm;
        bool _edit;
        int _eId, _eIcon;
        string _eName = "", _eAcr = "", _eDesc = "", _eText = "";
        string _err;

        /// <summary>
        /// Icons 1 to 7 map to their own textures; any other value falls back to the default
        /// background.
        /// </summary>
        public static string IconName(int i)
        { return i >= 1 && i <= 7 ? "MacroWnd.Macro_Icon" + i : IconTex; }

        public void Draw(MacroState st)
        {
            ScreenRect = Rect.zero;
            if (!Open || st == null) return;
            float sw = Screen.width / L2Gui.S;
            var r = L2Gui.Place("按键宏", new Rect(Mathf.Max(0, sw / 2 - 130), 50, 260, 360));
            L2Gui.Fill(new Rect(r.x + 3, r.y + 3, r.width - 6, r.height - 6),
                       new Color(0.07f, 0.07f, 0.08f, 1f));
            bool cx;
            var c = L2Gui.Window(r, _edit ? "编辑按键宏" : "按键宏", out cx);
            ScreenRect = L2Gui.Scr(r);
            // Closing the window also leaves edit mode and releases the macro text boxes, so their
            // focus does not outlive the window.
            if (cx) { Open = false; _edit = false; TextBox.Release("按键宏."); return; }
            if (_edit) { DrawEdit(c); return; }
            DrawList(c, st);
        }

        void DrawList(Rect c, MacroState st)
        {
            // A selection whose macro no longer exists, for example after a delete, is cleared.
            if (st.Find(_sel) == null) _sel = 0;
            L2Gui.Label(new Rect(c.x + 4, c.y, c.width, 14), string.Format("按键宏 {0}/{1}",
                st.List.Count, 48), L2Gui.TextGray);
            // Rows are 34 units tall, so (224 - 4) / 34 = 6.47 truncates to 6 visible rows.
            float lh = 34; int viz = (int)((224 - 4) / lh);
            var box = new Rect(c.x, c.y + 18, c.width, 224);
            L2Gui.Nine(box, "GroupBox.GroupBox_DF", 3);
            // Clamping keeps the scroll in range. With 10 macros, _row stays within 0 to 4, and
            // arrow clicks past either end are pulled back on the next pass.
            _row = Mathf.Clamp(_row, 0, Mathf.Max(0, st.List.Count - viz));
            var run = st.Runner.Running;
            for (int k = 0; k < viz && _row + k < st.List.Count; k++)
            {
                var m = st.List[_row + k];
                var ry = new Rect(box.x + 3, box.y + 2 + k * lh, box.width - 22, lh - 2);
                if (m.Id == _sel) L2Gui.Fill(ry, new Color(0.35f, 0.3f, 0.18f, 0.45f));
                if (run != null && run.Id == m.Id)
                    L2Gui.Fill(new Rect(ry.x, ry.y, 3, ry.height), new Color(0.4f, 0.85f, 0.45f));
                DrawIcon(new Rect(ry.x + 3, ry.y + 1, 30, 30), m.Acronym, m.Icon);
                L2Gui.Label(new Rect(ry.x + 38, ry.y + 2, ry.width - 40, 14), m.Name, L2Gui.TextWhite);
                L2Gui.Label(new Rect(ry.x + 38, ry.y + 16, ry.width - 40, 14), m.Desc, L2Gui.TextGray);
                // Clicking a row selects it and disarms any pending delete.
                if (L2Gui.Hit(L2Gui.Scr(ry)))
                { _sel = m.Id; _delArm = 0; }
            }
            if (st.List.Count > viz)
            {
                if (L2Gui.Button(new Rect(box.xMax - 17, box.y + 2, 15, 15), "▲")) _row--;
                if (L2Gui.Button(new Rect(box.xMax - 17, box.yMax - 17, 15, 15), "▼")) _row++;
            }
            float ty = box.yMax + 6;
            if (run != null)
            {
                L2Gui.Label(new Rect(c.x + 2, ty, c.width - 70, 14),
                    string.Format("执行中：{0}（{1}/{2}）", run.Name, Mathf.Min(st.Runner.Step, run.Cmds.Count),
                    run.Cmds.Count), L2Gui.TextGold);
                if (L2Gui.Button(new Rect(c.xMax - 62, ty - 4, 60, 22), "停止")) OnStop?.Invoke();
                ty += 20;
            }
            float bw = (c.width - 8) / 3;
            if (L2Gui.Button(new Rect(c.x, ty, bw, 24), "新增")) BeginEdit(null);
            // Edit, delete, run and pin all ignore clicks when nothing is selected.
            if (L2Gui.Button(new Rect(c.x + bw + 4, ty, bw, 24), "编辑") && _sel != 0)
                BeginEdit(st.Find(_sel));
            // Deleting takes two clicks. The first arms the selected id and relabels the button as
            // a confirm; a second click on the same macro deletes it. Selecting another row
            // disarms.
            if (L2Gui.Button(new Rect(c.x + (bw + 4) * 2, ty, bw, 24), _delArm == _sel && _sel != 0 ? "确定删除" : "删除") && _sel != 0)
            {
                if (_delArm == _sel) { OnDelete?.Invoke(_sel); _sel = 0; _delArm = 0; }
                else _delArm = _sel;
            }
            ty += 28;
            if (L2Gui.Button(new Rect(c.x, ty, bw * 1.5f + 2, 24), "执行") && _sel != 0) OnRun?.Invoke(_sel);
            if (L2Gui.Button(new Rect(c.x + bw * 1.5f + 6, ty, bw * 1.5f + 2, 24), "放快捷栏") && _sel != 0) OnPin?.Invoke(_sel);
        }

        void BeginEdit(Macro m)
        {
            _edit = true; _err = null;
            _eId = m != null ? m.Id : 0;
            // A missing or out-of-range icon starts the editor at icon 1.
            _eIcon = m != null && m.Icon >= 1 && m.Icon <= 7 ? m.Icon : 1;
            _eName = m != null ? m.Name : "";
            _eAcr = m != null ? m.Acronym : "";
            _eDesc = m != null ? m.Desc : "";
            // The stored commands are turned back into editable text by MacroText.JoinAll, with
            // SkillName supplying skill names.
            _eText = m != null ? MacroText.JoinAll(m, SkillName) : "";
        }

        void DrawEdit(Rect c)
        {
            float y = c.y;
            L2Gui.Label(new Rect(c.x + 2, y, 40, 14), "名字", L2Gui.TextGray);
            _eName = TextBox.Draw(new Rect(c.x + 40, y - 2, c.width - 40, 18), "按键宏.名字", _eName, 16);
            y += 22;
            L2Gui.Label(new Rect(c.x + 2, y, 40, 14), "缩写", L2Gui.TextGray);
            _eAcr = TextBox.Draw(new Rect(c.x + 40, y - 2, 60, 18), "按键宏.缩写", _eAcr, 4);
            DrawIcon(new Rect(c.x + 108, y - 6, 28, 28), _eAcr, _eIcon);
            y += 26;
            L2Gui.Label(new Rect(c.x + 2, y + 4, 40, 14), "图示", L2Gui.TextGray);
            for (int i = 1; i <= 7; i++)
            {
                var ir = new Rect(c.x + 40 + (i - 1) * 26, y, 24, 24);
                L2Gui.Tex(ir, IconName(i));
                if (i == _eIcon) { var hl = new Color(1f, 0.85f, 0.4f); L2Gui.Fill(new Rect(ir.x, ir.y, ir.width, 1), hl); L2Gui.Fill(new Rect(ir.x, ir.yMax - 1, ir.width, 1), hl); L2Gui.Fill(new Rect(ir.x, ir.y, 1, ir.height), hl); L2Gui.Fill(new Rect(ir.xMax - 1, ir.y, 1, ir.height), hl); }
                if (L2Gui.Hit(L2Gui.Scr(ir))) _eIcon = i;
            }
            y += 28;
            L2Gui.Label(new Rect(c.x + 2, y, 40, 14), "说明", L2Gui.TextGray);
            _eDesc = TextBox.Draw(new Rect(c.x + 40, y - 2, c.width - 40, 18), "按键宏.说明", _eDesc, 32);
            y += 22;
            L2Gui.Label(new Rect(c.x + 2, y, c.width, 14), "指令（一行一条，最多 12 行）", L2Gui.TextGray);
            y += 16;
            // The command area accepts at most 400 characters.
            _eText = TextBox.DrawArea(new Rect(c.x, y, c.width, 122), "按键宏.指令", _eText, 400);
            y += 126;
            L2Gui.Label(new Rect(c.x + 2, y, c.width, 14), "/useskill 技能名\u3000/delay 秒\u3000/attack\u3000/target 名字", L2Gui.TextGray);
            y += 16;
            if (_err != null) L2Gui.Label(new Rect(c.x + 2, y, c.width, 14), _err, new Color(1f, 0.45f, 0.4f));
            y += 18;
            if (L2Gui.Button(new Rect(c.x, y, 80, 24), "储存"))
            {
                // Name, acronym and description are trimmed, but the command text is passed
                // exactly as typed.
                _err = OnSave?.Invoke(_eId, _eName.Trim(), _eAcr.Trim(), _eDesc.Trim(), _eIcon, _eText);
                if (_err == null) _edit = false;
            }
            if (L2Gui.Button(new Rect(c.x + 86, y, 80, 24), "取消")) { _edit = false; _err = null; }
        }

        static void DrawIcon(Rect r, string acr, int icon)
        {
            // When the icon's texture cannot be found, the default background is drawn instead,
            // and any acronym is centred over the icon.
            L2Gui.Tex(r, UiTex.Get(IconName(icon)) != null ? IconName(icon) : IconTex);
            if (!string.IsNullOrEmpty(acr))
                L2Gui.Center(new Rect(r.x, r.y + r.height / 2 - 8, r.width, 16), acr, L2Gui.TextWhite);
        }
    }
}
