/*
 * Two immediate-mode windows are redrawn on every GUI event from state objects passed into Draw,
 * and they report user actions through public delegates. QuestWnd filters the active quests by the
 * Tab delegate and draws them as a list. A row can be selected and expanded, and the list scrolls
 * with the wheel or a drag. The detail panel needs a second press to abort a quest. The two
 * checkbox values are saved in PlayerPrefs. RecipeShopWnd either edits a local copy of the maker's
 * recipe list through a QtyPrompt before starting the shop, or shows a buyer the offers, one
 * recipe's cost and its materials.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using L2.UI.Common;
using L2.State.Recipe;
using L2.State.Quests;
using L2.Data;

namespace L2.UI.Windows
{
    // 任务窗（QuestTreeWnd）
    // 上面是当前页签的任务列表（点一下选中，再点展开进度），下面是两个复选框和「详细信息」，
    // 详细信息里显示选中任务的编号、进度，可以放弃任务。
    public sealed class QuestWnd
    {
        /// <summary>
        /// When false, Draw returns at once and leaves ScreenRect at Rect.zero.
        /// </summary>
        public bool Open;
        public Rect ScreenRect;
        public System.Action<int> OnAbort;   // 放弃
        /// <summary>
        /// An empty result makes the list and detail panel fall back to "任务 " plus the id.
        /// </summary>
        public System.Func<int, string> Name = id => "";   // 任务名
        /// <summary>
        /// The result is compared with an index into Tabs, so the default puts every quest on the
        /// first tab.
        /// </summary>
        public System.Func<int, int> Tab = id => 0;    // 任务所在页签

        const string WN = "QuestTreeWnd";
        const float RowH = 20f;
        static readonly string[] Tabs = { "一次性", "重复性", "史诗", "转职", "特殊" };
        int _tab;
        /// <summary>
        /// Holds the selected quest id; 0 means no selection, and it is reset to 0 whenever that id
        /// is not among the active quests.
        /// </summary>
        int _sel;
        bool _detail;                    // btnDetailInfo 翻这个
        /// <summary>
        /// Holds the realtimeSinceStartup of the first abort press; -10 keeps "armed" false because
        /// the elapsed time is then at least 10 seconds, more than the 4-second window.
        /// </summary>
        float _abortArm = -10f;          // 「放弃任务」二次按下
        /// <summary>
        /// Each id in this set adds one progress row under its quest and one RowH to the content
        /// height.
        /// </summary>
        readonly HashSet<int> _open = new HashSet<int>();   // 展开的任务
        float _scroll;
        /// <summary>
        /// A value of -1 means no press started inside the list; otherwise it holds the pointer y
        /// of the last drag step.
        /// </summary>
        float _dragY = -1f;
        bool _dragged;                   // 按下后这一段拖过了
        bool _noNotify;                  // 取消自动登录提示（PlayerPrefs 键名是中文的）
        bool _posMark = true;            // 位置标记

        /// <summary>
        /// Makes the two PlayerPrefs keys load once, on the first Draw that gets past the Open
        /// check.
        /// </summary>
        bool _prefsRead;

        public void Draw(QuestState st)
        {
            ScreenRect = Rect.zero;
            if (!Open || st == null) return;
            // Missing keys give _noNotify false and _posMark true.
            if (!_prefsRead) { _prefsRead = true; _noNotify = PlayerPrefs.GetInt("任务-取消自动登录提示", 0) == 1; _posMark = PlayerPrefs.GetInt("任务-位置标记", 1) == 1; }

            Vector2 sz = L2Gui.TopSize(WN, new Vector2(272f, 444f));
            Rect r = L2Gui.Place("任务", L2Gui.TopPos(WN, sz.x, sz.y, new Rect(50f, 55f, sz.x, sz.y)));
            // Takes a layout rect from L2Gui.L when its width is positive, else offsets def by the
            // window origin; with the window at (50,55), the default (1,31) becomes (51,86).
            Rect P(string name, Rect def) { var b = L2Gui.L(WN, name, r); return b.width > 0 ? b : new Rect(r.x + def.x, r.y + def.y, def.width, def.height); }
            bool close; L2Gui.Window(r, "任务", out close);
            if (close) { Open = false; return; }
            ScreenRect = L2Gui.Scr(r);
            L2Gui.Nine(P("TexTabBg", new Rect(1f, 31f, 270f, 347f)), "tab.Tab_DF_bg", 8f);
            Rect tabs = P("QuestTreeTab", new Rect(9f, 31f, 255f, 23f));
            // Splits the tab strip evenly, so the default 255 wide strip gives 51 per tab.
            float tw = tabs.width / Tabs.Length;
            // Switching tabs resets the scroll and closes the detail panel but keeps _sel, which
            // may be a quest on another tab.
            for (int i = 0; i < Tabs.Length; i++) if (L2Gui.Tab(new Rect(tabs.x + i * tw, tabs.y, tw, tabs.height), Tabs[i], _tab == i)) { _tab = i; _scroll = 0f; _detail = false; }

            var rows = new List<QuestEntry>();    // 这一页的
            foreach (var q in st.Active) if (Tab(q.Id) == _tab) rows.Add(q);

            L2Gui.Label(P("txtQuestTreeTitle", new Rect(11f, 60f, 90f, 14f)), "进行中的任务", L2Gui.TextGold);
            L2Gui.Value(P("txtQuestNum", new Rect(212f, 60f, 50f, 14f)), $"({st.Active.Count}/{40})");

            // 任务列表，垂直滚动
            Rect tree = P("MainTreeBg", new Rect(7f, 76f, 257f, 295f));
            L2Gui.Nine(tree, "GroupBox.GroupBox_DF", 3f);
            Rect inner = P("MainTree", new Rect(10f, 79f, 253f, 290f));
            float content = 0f;
            // Example: five rows with two expanded give 5·20 + 2·20 = 140, which fits in the
            // default 290 inner height, so maxScroll is 0.
            foreach (var q in rows) content += RowH + (_open.Contains(q.Id) ? RowH : 0f);
            float maxScroll = Mathf.Max(0f, content - inner.height);
            // Runs before drawing, on the screen rect, so this frame's rows already use the
            // clamped offset.
            Scroll(L2Gui.Scr(inner), maxScroll);
            // Inside the clip, row rects are relative to inner, and _scroll shifts them up.
            GUI.BeginClip(L2Gui.Scr(inner));
            float y = -_scroll;
            if (rows.Count == 0)
                L2Gui.LabelCenter(new Rect(0f, RowH, inner.width, 16f), st.Active.Count == 0 ? "没有进行中的任务" : "这一页没有任务", L2Gui.TextGray);
            foreach (var q in rows)
            {
                Rect row = new Rect(0f, y, inner.width - 6f, RowH);
                bool sel = _sel == q.Id, opened = _open.Contains(q.Id);
                if (sel) L2Gui.Fill(row, new Color(0.55f, 0.45f, 0.25f, 0.35f));
                var tex = UiTex.Get(opened ? "QuestWnd.QuestWndMinusBtn" : "QuestWnd.QuestWndPlusBtn");
                Rect b = new Rect(row.x + 2f, row.y + 2f, 16f, 16f);
                if (tex != null) GUI.DrawTexture(L2Gui.Scr(b), tex); else L2Gui.Center(b, opened ? "−" : "+", L2Gui.TextWhite);
                string nm = Name(q.Id);
                if (nm == "") nm = "任务 " + q.Id;
                L2Gui.Label(new Rect(row.x + 22f, row.y, row.width - 24f, RowH), nm, sel ? L2Gui.TextWhite : L2Gui.TextGray);
                // The first click on a row selects it, and a click on the row already selected
                // toggles its expansion; any click disarms a pending abort.
                if (L2Gui.Hit(L2Gui.Scr(row)))
                {
                    if (sel) { if (opened) _open.Remove(q.Id); else _open.Add(q.Id); }
                    _sel = q.Id;
                    _abortArm = -10f;
                }
                y += RowH;
                // The expanded progress line takes its own RowH, matching the content height
                // counted above.
                if (opened) { L2Gui.Label(new Rect(row.x + 34f, y, row.width - 36f, RowH), Progress(q), L2Gui.TextGray); y += RowH; }
            }
            GUI.EndClip();
            if (maxScroll > 0f)
            {
                var bar = new Rect(inner.xMax - 5f, inner.y + 2f, 4f, inner.height - 4f);
                L2Gui.Fill(bar, new Color(0f, 0f, 0f, 0.35f));
                // The thumb is proportional to the visible share, with RowH as its minimum; a 286
                // bar with inner 290 and content 580 gives 143.
                float th = Mathf.Max(RowH, bar.height * inner.height / content);
                // This branch runs only when maxScroll > 0, so _scroll / maxScroll cannot divide
                // by zero; it maps the offset to 0..1 of the free track.
                L2Gui.Fill(new Rect(bar.x, bar.y + (bar.height - th) * (_scroll / maxScroll), 4f, th), new Color(0.75f, 0.68f, 0.48f, 0.8f));
            }

            // 两个复选框 + 详细信息
            L2Gui.Nine(P("CheckBoxBg", new Rect(4f, 382f, 261f, 27f)), "GroupBox.GroupBox_DF", 3f);
            // Check returns true only on the click that toggles, so the pref is written only when
            // the value changes.
            if (Check(P("chkAssignNotifier", new Rect(12f, 389f, 130f, 17f)), "取消自动登录提示", ref _noNotify)) PlayerPrefs.SetInt("任务-取消自动登录提示", _noNotify ? 1 : 0);
            if (Check(P("chkNpcPosBox", new Rect(163f, 389f, 109f, 14f)), "位置标记", ref _posMark)) PlayerPrefs.SetInt("任务-位置标记", _posMark ? 1 : 0);
            // The detail panel toggles only while a quest is selected.
            if (L2Gui.Button(P("btnDetailInfo", new Rect((r.width - 79f) / 2f, r.height - 33f, 79f, 27f)), "详细信息") && _sel != 0) _detail = !_detail;

            // 详细信息：选中的任务的进度 + 放弃
            QuestEntry cur = null;
            // Looks up the selected id among all active quests, not just this tab's rows.
            foreach (var q in st.Active) if (q.Id == _sel) cur = q;
            if (cur == null) { _detail = false; _sel = 0; }
            if (_detail && cur != null)
            {
                var info = new Rect(tree.x + 6f, tree.yMax - 92f, tree.width - 12f, 86f);
                L2Gui.Nine(info, "Windows.Windows_DF_Large_Bg", 10f);
                string nm = Name(cur.Id);
                if (nm == "") nm = "任务 " + cur.Id;
                L2Gui.Label(new Rect(info.x + 10f, info.y + 8f, info.width - 20f, 16f), nm, L2Gui.TextGold);
                L2Gui.Label(new Rect(info.x + 10f, info.y + 26f, info.width - 20f, 16f), $"编号 {cur.Id}　{Progress(cur)}", L2Gui.TextGray);
                // The panel is armed for 4 real-time seconds after the first press.
                bool armed = Time.realtimeSinceStartup - _abortArm < 4f;
                if (L2Gui.Button(new Rect(info.x + 10f, info.yMax - 34f, 100f, 26f), armed ? "确定放弃？" : "放弃任务"))
                {
                    // A press while armed calls OnAbort with the id and closes the panel;
                    // otherwise the press only starts the 4-second window.
                    if (armed) { OnAbort?.Invoke(cur.Id); _abortArm = -10f; _detail = false; }
                    else _abortArm = Time.realtimeSinceStartup;
                }
                if (L2Gui.Button(new Rect(info.xMax - 80f, info.yMax - 34f, 70f, 26f), "关闭")) _detail = false;
            }
        }

        // 条件在 1~65535 之间显示成第几步，其余只说「进行中」
        static string Progress(QuestEntry q)
        {
            // Cond 3 gives "进度：第 3 步"; Cond 0, negatives and 65536 and above all give "进行中".
            if (q.Cond <= 0 || q.Cond >= 65536) return "进度：进行中";
            return "进度：第 " + q.Cond + " 步";
        }

        /// <summary>
        /// Draws a 12×12 box centred vertically in r and flips on when the whole rect is hit,
        /// returning true only on that click.
        /// </summary>
        static bool Check(Rect r, string text, ref bool on)
        {
            Rect box = new Rect(r.x, r.y + (r.height - 12f) / 2f, 12f, 12f);
            L2Gui.Inset(box);
            if (on) L2Gui.Center(new Rect(box.x - 1f, box.y - 2f, 14f, 14f), "✓", L2Gui.TextGold);
            L2Gui.Label(new Rect(r.x + 16f, r.y, r.width - 16f, r.height), text);
            if (L2Gui.Hit(L2Gui.Scr(r))) { on = !on; return true; }
            return false;
        }

        /// <summary>
        /// The wheel scrolls 12 units per delta step. A press inside the list records a drag start,
        /// and a drag only scrolls after moving more than 4·L2Gui.S screen pixels; after that it
        /// follows every move. rawType catches a MouseUp even when another control used the event,
        /// so the drag always ends. The clamp runs on every event.
        /// </summary>
        void Scroll(Rect sv, float maxScroll)
        {
            var e = Event.current;
            if (e.type == EventType.ScrollWheel && sv.Contains(e.mousePosition))
            { _scroll += e.delta.y * 12f; e.Use(); }
            else if (e.type == EventType.MouseDown && sv.Contains(e.mousePosition)) { _dragY = e.mousePosition.y; _dragged = false; }
            else if (e.type == EventType.MouseDrag && _dragY >= 0 && !L2Gui.DragBusy)
            { float dy = e.mousePosition.y - _dragY; if (Mathf.Abs(dy) > 4f * L2Gui.S || _dragged) { _dragged = true; _scroll -= dy / L2Gui.S; _dragY = e.mousePosition.y; e.Use(); } }
            else if (e.rawType == EventType.MouseUp) _dragY = -1f;
            _scroll = Mathf.Clamp(_scroll, 0f, maxScroll);
        }
    }

    // 工坊窗（私人制作工坊）
    // 管理模式：从配方书里挑配方、填制作费，写招牌后开张。
    // 买家模式：看工匠的配方清单，点一张看制作费和材料，请他做。
    public sealed class RecipeShopWnd
    {
        public bool Open;
        /// <summary>
        /// Picks the management layout or the buyer layout in Draw, and also picks the window
        /// title.
        /// </summary>
        public bool Manage;
        public UnityEngine.Rect ScreenRect;
        /// <summary>
        /// The sign text, edited by the "工坊.招牌" text box and passed to OnStart.
        /// </summary>
        public string Msg = "";
        public string MakerName = "";

        /// <summary>
        /// Receives the sign and a fresh copy of the edited list, so later edits to _list do not
        /// change what was sent.
        /// </summary>
        public System.Action<string, List<ShopRecipe>> OnStart;
        public System.Action OnQuit;
        public System.Action OnBack;
        public System.Action<int> OnLook;
        public System.Action<int, long> OnMake;

        public System.Func<int, string> ItemName = id => "";
        /// <summary>
        /// Returns how many of a material item the player has; it is compared with the recipe's
        /// required count.
        /// </summary>
        public System.Func<int, long> Have = id => 0;

        /// <summary>
        /// While the prompt is Busy, the grid clicks and the manage-mode buttons ignore input.
        /// </summary>
        readonly QtyPrompt _qty = new QtyPrompt();
        readonly List<ShopRecipe> _list = new List<ShopRecipe>();
        /// <summary>
        /// The starting value of -1 makes the first DrawManage load st.Listed unless ManageSerial
        /// is itself -1.
        /// </summary>
        int _serial = -1;
        string _note = "";
        /// <summary>
        /// _topRow and _botRow are the scroll rows of the two grids; _row is the first offer shown
        /// on the buyer page.
        /// </summary>
        int _topRow, _botRow, _row;
        const float Cell = 36f;

        /// <summary>
        /// Cancels any open prompt and releases every text box whose key starts with "工坊.".
        /// </summary>
        public void Close() { Open = false; _qty.Cancel(); TextBox.Release("工坊."); }

        public void Draw(RecipeShopState st)
        {
            ScreenRect = Rect.zero;
            if (!Open || st == null) return;
            float sw = Screen.width / L2Gui.S;
            // sw is the screen width in layout units; with sw 1280 the window's x is 360, and Max
            // keeps it from going off the left edge.
            var r = L2Gui.Place("私人工坊", new Rect(Mathf.Max(0f, sw / 2 - 280f), 60f, 263f, 420f));
            // 深灰底色
            L2Gui.Fill(new Rect(r.x + 3f, r.y + 3f, r.width - 6f, r.height - 6f), new Color(0.07f, 0.07f, 0.08f, 1f));
            bool close; L2Gui.Window(r, Manage ? (st.Common ? "一般制作工坊设定" : "矮人制作工坊设定") : "私人工坊" + (MakerName != "" ? " - " + MakerName : ""), out close);
            ScreenRect = L2Gui.Scr(r);
            // ScreenRect is set before the close check, so it stays valid for the frame in which
            // the window closes.
            if (close) { Close(); return; }
            if (Manage) DrawManage(r, st);
            else DrawShop(r, st);
            // The prompt is drawn after either page, so it appears above both.
            _qty.Draw(r);
        }

        /// <summary>
        /// Names a recipe after its product item, falling back to "配方 id" when no recipe row
        /// exists, or "物品 id" when the item has no name.
        /// </summary>
        string RecipeName(int id)
        {
            var row = L2text.Recipes.Get(id);
            if (row == null) return "配方 " + id;
            var n = ItemName(row.Product);
            return n != "" ? n : "物品 " + row.Product;
        }
        UnityEngine.Texture2D Icon(int id) { var row = L2text.Recipes.Get(id); return row == null ? null : UiTex.ItemIcon(row.Product); }

        void DrawManage(Rect r, RecipeShopState st)
        {
            // A new ManageSerial replaces the local list with st.Listed and drops any unsaved
            // edits, the note and the grid scroll.
            if (_serial != st.ManageSerial)
            {
                _serial = st.ManageSerial; _list.Clear(); _note = "";
                _topRow = _botRow = 0; _qty.Cancel();
                foreach (var x in st.Listed) _list.Add(new ShopRecipe { RecipeId = x.RecipeId, Cost = x.Cost });
            }
            // 上：配方书（点一张填制作费）
            L2Gui.Label(new Rect(r.x + 12f, r.y + 34f, 200f, 13f), "配方书（点一张填制作费）", L2Gui.TextGray);
            var book = new Rect(r.x + 6f, r.y + 50f, 251f, 117f);
            L2Gui.Nine(book, "GroupBox.GroupBox_DF", 3f);
            var avail = new List<int>();
            // Hides recipes that are already in the list, so a recipe can be listed only once.
            foreach (var id in st.Book) { bool dup = false; foreach (var x in _list) if (x.RecipeId == id) dup = true; if (!dup) avail.Add(id); }
            NpcShopWnd.Grid(new Rect(book.x + 4, book.y + 5, 238, 108), avail, ref _topRow, (id, cell) =>
            {
                L2Gui.ItemCell(cell, Icon(id), 0, 0, false, false);
                L2Gui.TipSource(cell, RecipeName(id), "配方 " + id);
                // rid is a local copy for the callback, which adds the recipe only once the prompt
                // returns a price.
                if (!_qty.Busy && L2Gui.Hit(L2Gui.Scr(cell), false)) { int rid = id; _qty.AskPrice(RecipeName(id), 1, cost => _list.Add(new ShopRecipe { RecipeId = rid, Cost = cost })); }
            });
            // 下：制作清单（点一张改制作费）
            L2Gui.Label(new Rect(r.x + 12f, r.y + 172f, 200f, 13f), "制作清单（点一张改制作费）", L2Gui.TextGray);
            var mat = new Rect(r.x + 6f, r.y + 188f, 251f, 117f);
            L2Gui.Nine(mat, "GroupBox.GroupBox_DF", 3f);
            NpcShopWnd.Grid(new Rect(mat.x + 4, mat.y + 5, 238, 108), _list, ref _botRow, (x, cell) =>
            {
                L2Gui.ItemCell(cell, Icon(x.RecipeId), 0, 0, false, false);
                L2Gui.TipSource(cell, RecipeName(x.RecipeId), "制作费 " + x.Cost.ToString("N0"));
                // The first delegate changes the entry's Cost in place; the second one removes
                // that entry from _list when the prompt calls it.
                if (!_qty.Busy && L2Gui.Hit(L2Gui.Scr(cell), false)) { var xx = x; _qty.AskPrice(RecipeName(x.RecipeId), x.Cost, cost => xx.Cost = cost, () => _list.Remove(xx)); }
            });
            float y = mat.yMax + 6f;
            L2Gui.Label(new Rect(r.x + 10f, y + 2f, 30f, 14f), "招牌", L2Gui.TextGray);
            Msg = TextBox.Draw(new Rect(r.x + 40f, y, 214f, 18f), "工坊.招牌", Msg, 29, false, false);
            y += 22f;
            // The note, once set, takes the place of the adena line until the next serial reload
            // clears it.
            L2Gui.Label(new Rect(r.x + 10f, y, 240f, 14f), _note != "" ? _note : $"金币 {st.MyAdena:N0}", _note != "" ? L2Gui.TextGold : L2Gui.TextGray);
            float bh = r.yMax - 8f - 27f;
            if (!_qty.Busy && L2Gui.Button(new Rect(r.x + 4f, bh, 83f, 27f), "收摊")) { OnQuit?.Invoke(); Close(); }
            if (!_qty.Busy && L2Gui.Button(new Rect(r.x + 88f, bh, 83f, 27f), "关闭")) Close();
            if (!_qty.Busy && L2Gui.Button(new Rect(r.x + 172f, bh, 83f, 27f), "开始"))
            {
                // An empty list sets the note and returns, so OnStart is not called.
                if (_list.Count == 0) { _note = "制作清单是空的"; return; }
                TextBox.Release("工坊.");
                OnStart?.Invoke(Msg, new List<ShopRecipe>(_list));
                // Closes by clearing Open rather than calling Close; the text boxes were already
                // released above.
                Open = false;
            }
        }

        void DrawShop(Rect r, RecipeShopState st)
        {
            float y = r.y + 34f;
            L2Gui.Label(new Rect(r.x + 10f, y, 240f, 14f), $"工匠 MP {st.MakerMp}/{st.MakerMaxMp}　我的金币 {st.BuyerAdena:N0}", L2Gui.TextGray);
            y += 18f;
            // InfoRecipe 0 shows the offer list; any other value shows that recipe's info page.
            if (st.InfoRecipe == 0)
            {
                var box = new Rect(r.x + 6f, y, 251f, r.yMax - 8f - y - 34f);
                L2Gui.Nine(box, "GroupBox.GroupBox_DF", 3f);
                const float rh = 38f;
                // Example: the box height is 420 − 94 = 326, so (326 − 4) / 38 gives 8 rows.
                int rows = (int)((box.height - 4f) / rh);
                // The arrows change _row freely, and this clamp on the next frame keeps it in
                // range; for example, 10 offers in 8 rows allow 0..2.
                _row = Mathf.Clamp(_row, 0, Mathf.Max(0, st.Offers.Count - rows));
                for (int i = 0; i < rows && _row + i < st.Offers.Count; i++)
                {
                    var x = st.Offers[_row + i];
                    var cell = new Rect(box.x + 3f, box.y + 2f + i * rh, box.width - 22f, Cell);
                    L2Gui.ItemCell(new Rect(cell.x + 1f, cell.y + 1f, 34f, 34f), Icon(x.RecipeId), 0, 0, false, false);
                    L2Gui.Label(new Rect(cell.x + 40f, cell.y + 3f, cell.width - 44f, 14f), RecipeName(x.RecipeId), L2Gui.TextWhite);
                    L2Gui.Label(new Rect(cell.x + 40f, cell.y + 19f, cell.width - 44f, 14f), "制作费 " + x.Cost.ToString("N0"), L2Gui.TextGold);
                    if (L2Gui.Hit(L2Gui.Scr(cell), false)) OnLook?.Invoke(x.RecipeId);
                }
                if (st.Offers.Count == 0) L2Gui.Center(new Rect(box.x, box.y + 40f, box.width, 16f), "没有可以做的东西", L2Gui.TextGray);
                if (st.Offers.Count > rows)
                {
                    if (L2Gui.Button(new Rect(box.xMax - 17f, box.y + 2f, 15f, 15f), "▲")) _row--;
                    if (L2Gui.Button(new Rect(box.xMax - 17f, box.yMax - 17f, 15f, 15f), "▼")) _row++;
                }
                if (L2Gui.Button(new Rect(r.x + 172f, r.yMax - 8f - 27f, 83f, 27f), "关闭")) Close();
                return;
            }
            // 信息页：制作费 + 材料清单
            int rid = st.InfoRecipe; var rec = L2text.Recipes.Get(rid);
            // Takes the cost from the offer with this id, or 0 if no offer matches.
            long cost = 0; foreach (var x in st.Offers) if (x.RecipeId == rid) cost = x.Cost;
            L2Gui.ItemCell(new Rect(r.x + 10f, y, 34f, 34f), Icon(rid), rec != null ? rec.Count : 0, 0, false, false);
            L2Gui.Label(new Rect(r.x + 50f, y + 2f, 200f, 14f), RecipeName(rid), L2Gui.TextWhite);
            L2Gui.Label(new Rect(r.x + 50f, y + 18f, 200f, 14f), rec != null ? $"耗 MP {rec.MpCost}　成功率 {rec.Rate}%" : "", L2Gui.TextGray);
            y += 40f;
            // The cost turns red when it is more than the buyer's adena.
            L2Gui.Label(new Rect(r.x + 10f, y, 240f, 14f), $"制作费 {cost:N0}", cost > st.BuyerAdena ? new Color(1f, 0.4f, 0.35f) : L2Gui.TextGold);
            y += 18f;
            L2Gui.Label(new Rect(r.x + 10f, y, 240f, 14f), "材料（要我自己带）", L2Gui.TextGray);
            y += 16f;
            if (rec != null) foreach (var m in rec.Mats)
            {
                long have = Have(m.Item);
                L2Gui.ItemCell(new Rect(r.x + 10f, y, 30f, 30f), UiTex.ItemIcon(m.Item), 0, 0, false, false);
                L2Gui.Label(new Rect(r.x + 46f, y + 2f, 150f, 14f), ItemName(m.Item), L2Gui.TextWhite);
                // The count turns red when the player has fewer than the recipe needs.
                L2Gui.Label(new Rect(r.x + 46f, y + 16f, 150f, 14f), $"{have:N0} / {m.Count:N0}", have >= m.Count ? L2Gui.TextGray : new Color(1f, 0.4f, 0.35f));
                y += 32f;
                // Stops listing materials before they reach the result line and the buttons.
                if (y > r.yMax - 80f) break;
            }
            // 1 shows success, any other non-negative value shows failure, and a negative value
            // hides the line.
            if (st.LastResult >= 0) L2Gui.Label(new Rect(r.x + 10f, r.yMax - 8f - 27f - 18f, 240f, 14f), st.LastResult == 1 ? "制作成功" : "制作失败", st.LastResult == 1 ? new Color(0.5f, 0.95f, 0.5f) : new Color(1f, 0.45f, 0.4f));
            float by = r.yMax - 8f - 27f;
            if (L2Gui.Button(new Rect(r.x + 4f, by, 83f, 27f), "上一步")) OnBack?.Invoke();
            // Sends the recipe id with the cost shown on screen, which is 0 when no offer matched.
            if (L2Gui.Button(new Rect(r.x + 88f, by, 83f, 27f), "请他做")) OnMake?.Invoke(rid, cost);
            if (L2Gui.Button(new Rect(r.x + 172f, by, 83f, 27f), "关闭")) Close();
        }
    }
}
