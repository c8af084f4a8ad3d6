/*
 * Draws a paged shortcut bar of one to four rows, twelve cells each, with immediate-mode GUI every
 * frame, reading cell contents from a ShortcutState and reporting clicks, drops, placements and
 * notices through callbacks the owner assigns. Draw sets the shared L2Gui.S scale and, on mobile,
 * a GUI matrix. DrawInner then positions the bar, runs the drag handle and calls DrawRow per
 * visible row, which places every element from the UiLayout entries of the current window name and
 * sends two fixed cells to MallCell and ForceCell. Lock, orientation, drag offset and drag flags
 * live in static fields, so every instance shares them. A long press spans events: MouseDown in
 * DrawRow records the slot, a later Repaint in DrawInner marks it done, and the release click
 * checks that flag.
 */
using System;
using L2.UI.Common;
using L2.State.Shortcuts;
using UnityEngine;

namespace L2.UI.Windows
{
    // 快捷栏：窗位由 ShortcutWndHorizontal / ShortcutWndVertical 摆（一行 506×46，另有左把手 34 宽）。
    // 一行 12 格，共 10 页：快 1..120。
    public sealed class ShortcutBar
    {
        /// <summary>
        /// Multiplies L2Gui.S inside Draw; the product may still be shrunk so one row fits the
        /// screen edge.
        /// </summary>
        public float Scale = 1.35f;

        /// 每行当前是哪一页（0..9）
        public readonly int[] RowPage = new int[] { 0, 1, 2, 3 };

        /// 显示几行（1..4），默认 2 行
        public int Rows = 2;

        /// <summary>
        /// Read lazily from PlayerPrefs on first access; the setter writes and saves at once, so
        /// the lock survives restarts.
        /// </summary>
        public bool Locked
        {
            get
            {
                if (!_locked.HasValue) _locked = UnityEngine.PlayerPrefs.GetInt("快捷栏上锁", 0) == 1;
                return _locked.Value;
            }
            set { _locked = value; UnityEngine.PlayerPrefs.SetInt("快捷栏上锁", value ? 1 : 0); UnityEngine.PlayerPrefs.Save(); }
        }
        static bool? _locked;

        // RotateBtn 切换横竖排；记档下次还用上次的。
        public bool Vertical
        {
            get
            {
                // On mobile the stored value is ignored, so Wnd, BW and BH always follow the
                // vertical layout there.
                if (Application.isMobilePlatform) return true; // 手机固定竖排
                if (!_vert.HasValue) _vert = UnityEngine.PlayerPrefs.GetInt("快捷栏竖排", 0) == 1;
                return _vert.Value;
            }
            set { _vert = value; UnityEngine.PlayerPrefs.SetInt("快捷栏竖排", value ? 1 : 0); UnityEngine.PlayerPrefs.Save(); }
        }
        static bool? _vert;
        /// <summary>
        /// Selects which UiLayout entry set P and T read, so flipping Vertical moves every element
        /// of the row.
        /// </summary>
        string Wnd { get { return Vertical ? "ShortcutWndVertical" : "ShortcutWndHorizontal"; } }
        // 一行有多长 / 多厚：横排 506×46，竖排反过来
        float BW { get { return Vertical ? RowH : RowW; } }   // 一行长
        /// <summary>
        /// Horizontal gives BW=506, BH=46; vertical swaps them to BW=46, BH=506.
        /// </summary>
        float BH { get { return Vertical ? RowW : RowH; } }   // 一行厚
        const float RowW = 506f, RowH = 46f;
        /// <summary>
        /// Thickness of the drag handle, taken along the row's length: the left 34 units
        /// horizontally, the top 34 units vertically.
        /// </summary>
        const float LeftStrip = 34f;

        // 长按：记下按下的格子和时间，按住超过 0.5 秒算长按（松手后不再当成一次点按）
        int _holdSlot = -1;
        /// <summary>
        /// Time the press began, from Time.realtimeSinceStartup.
        /// </summary>
        float _holdAt;
        /// <summary>
        /// Set once the press passes 0.5 s, so the release that follows is not taken as a click.
        /// </summary>
        bool _holdDone;
        /// <summary>
        /// Screen rect of the pressed cell; sliding out of it stops the hold from completing.
        /// </summary>
        Rect _holdScr;

        /// 这个快捷现在是不是开着自动释放
        public Func<Shortcut, bool> IsAuto;

        /// <summary>
        /// Reset to zero at the start of Draw and stays zero when no state is given.
        /// </summary>
        public Rect ScreenRect;                 // 本帧实际位置（屏幕 px）

        public Action<Shortcut> OnUse;                               // 点格子使用
        public Action<int, L2Gui.DragItem> OnDrop;                   // 拖东西放到格子上（格号, 拖的东西）
        public Action<int> OnPlace;                                  // 预放模式下点格子（格号）
        public Action<string> OnNote;                                // 提示文字
        /// <summary>
        /// While this is non-empty, a cell click calls OnPlace instead of OnUse.
        /// </summary>
        public string Pending;                                       // 待放上的名字；非空即预放模式

        public bool MallOn;                                          // 本帧「随身商店」窗开着没有
        public Action OnMall;                                        // 点随身按钮「随身商店」
        public int MallIconItem = 5588;                              // 随身商店格的图标所用道具 ID

        public Action OnForceAttack;                                 // 点强制格子「强制攻击」
        public bool ForceOn; public string ForceIcon = "action003";  // 强制攻击状态 & 格图

        /// 竖排时可用的高度上限（屏幕 px）。0 = 不限
        public float BottomLimit;

        /// <summary>
        /// Offset in screen pixels, divided by L2Gui.S when applied; reset on rotate and always
        /// zero on mobile.
        /// </summary>
        static Vector2 _off;
        /// <summary>
        /// _dragArmed is set by a press on the handle, _drag only once the pointer moves past the
        /// threshold; buttons read _drag to ignore the release that ends a drag.
        /// </summary>
        static bool _drag, _dragArmed;
        static Vector2 _dragLast, _dragStart;

        /// <summary>
        /// These defaults return null or zero, so unassigned callbacks just draw empty cells
        /// without cooldown or count.
        /// </summary>
        public Func<Shortcut, Texture2D> Icon = _ => null;
        /// 剩余冷却时间和总冷却时间（秒）：两个都 > 0 时画转圈并在中间写剩几秒。
        public Func<Shortcut, float> CooldownLeft = _ => 0f;
        public Func<Shortcut, float> CooldownTotal = _ => 0f;
        public Func<Shortcut, long> Count = _ => 0; // 道具数量；技能返回 0（不带数字）
        public Func<Shortcut, string> Caption = _ => null; // 格子上写的名字

        /// 格子的说明文字（第一行是标题，其余是正文）
        public Func<Shortcut, string[]> TipText = _ => null;

        /// <summary>
        /// Offsets the layout entry by the row origin; a missing entry gives Rect.zero, which
        /// callers detect by width &lt;= 0 and skip.
        /// </summary>
        Rect P(string name, float ox, float oy)
        {
            var p = UiLayout.Place(Wnd, name, BW, BH);
            if (p == null) return Rect.zero;
            return new Rect(ox + p.Value.x, oy + p.Value.y, p.Value.width, p.Value.height);
        }
        string T(string name, int i = 0)
        {
            var e = UiLayout.Get(Wnd, name);
            // Null when the entry or the requested texture index is missing, letting callers fall
            // back with ??.
            return e == null || e.Tex == null || e.Tex.Length <= i ? null : e.Tex[i];
        }

        /// <summary>
        /// A null state leaves ScreenRect zero and draws nothing.
        /// </summary>
        public void Draw(ShortcutState st)
        {
            ScreenRect = Rect.zero;
            if (st == null) return;
            // Kept so the finally block can restore the global scale that other windows also use.
            float raw = L2Gui.S;
            L2Gui.S = raw * Scale * (Application.isMobilePlatform ? WidenX : 1f);
            // 放大后别铺满整边：一行最长占可用边长的 90%（手机 98%）
            float bottomLimit = Vertical
                ? (BottomLimit > 0f ? Mathf.Min(BottomLimit, Screen.height) : Screen.height)
                : Screen.width;
            float cap = Application.isMobilePlatform ? 0.98f : 0.9f;
            // Example: raw 1 with Scale 1.35 gives S 1.35 and a 683-unit row; on a 700 px wide
            // screen the limit is 630, so S becomes 630/506 ≈ 1.245.
            if (RowW * L2Gui.S > bottomLimit * cap) L2Gui.S = bottomLimit * cap / RowW;
            // 手机：横向放大 1.3333×（贴右边：以右缘为中心缩放）
            bool mobileWiden = Application.isMobilePlatform && Vertical;
            var oldM = GUI.matrix;
            // Translate, scale, translate back keeps x = Screen.width fixed, so the bar stretches
            // leftward from the right edge.
            if (mobileWiden)
                GUI.matrix = Matrix4x4.Translate(new Vector3(Screen.width, 0, 0)) *
                             Matrix4x4.Scale(new Vector3(WidenX, 1f, 1f)) *
                             Matrix4x4.Translate(new Vector3(-Screen.width, 0, 0)) * oldM;
            // The finally restores S and the matrix even if drawing throws, since both are global.
            try
            {
                DrawInner(st);
                // Applies the same stretch to the reported rect: with width 1000, x 900 and width
                // 60, the rect becomes x ≈ 866.7, width 80.
                if (mobileWiden && ScreenRect.width > 0)
                    ScreenRect = new Rect(Screen.width - (Screen.width - ScreenRect.x) * WidenX, ScreenRect.y, ScreenRect.width * WidenX, ScreenRect.height);
            }
            finally { L2Gui.S = raw; GUI.matrix = oldM; }
        }
        const float WidenX = 1.3333334f;
        void DrawInner(ShortcutState st)
        {
            // Screen size in scaled units, the space all layout rects use.
            float sw = Screen.width / L2Gui.S, sh = Screen.height / L2Gui.S;
            // Rows is public and changed by buttons, so it is clamped before it sizes the bar.
            Rows = Mathf.Clamp(Rows, 1, 4);
            Rect r;
            if (!Vertical)
            {
                // Centred horizontally and 2 units above the bottom edge, then shifted by the drag
                // offset converted to units.
                float rh = RowH * Rows; r = new Rect((sw - RowW) / 2f + _off.x / L2Gui.S, sh - rh - 2f + _off.y / L2Gui.S, RowW, rh);
            }
            else
            {
                // cw is the bar thickness; ch is the usable height, capped by BottomLimit when
                // that is set.
                float cw = RowH * Rows, ch = BottomLimit > 0 ? Mathf.Min(BottomLimit / L2Gui.S, sh) : sh;
                r = new Rect(sw - cw - 2f + _off.x / L2Gui.S, (ch - RowW) / 2f + _off.y / L2Gui.S, cw, RowW); // 竖排：右侧竖条
            }
            // Keeps the bar on screen; Max(0, …) avoids an inverted range when the bar is larger
            // than the screen.
            r.x = Mathf.Clamp(r.x, 0, Mathf.Max(0, sw - r.width));
            r.y = Mathf.Clamp(r.y, 0, Mathf.Max(0, sh - r.height));
            ScreenRect = L2Gui.Scr(r);
            // Runs before the rows so a handle drag can Use the event before any cell sees it.
            DragStrip(r);
            for (int row = 0; row < Rows; row++)
            {
                // Horizontally row 0 sits at the bottom and later rows stack upward; vertically
                // row 0 is rightmost.
                if (!Vertical) DrawRow(st, row, r.x, r.yMax - RowH * (row + 1));         // 横排：新行往上摞，第 1 行靠底
                else DrawRow(st, row, r.xMax - RowH * (row + 1), r.y);                   // 竖排：行往左摞
            }
            if (!string.IsNullOrEmpty(Pending))
            {
                // Hint strip 18 units above the bar, always RowW wide.
                var h = new Rect(r.x, r.y - 18, RowW, 16);
                L2Gui.Fill(h, new Color(0, 0, 0, 0.6f));
                L2Gui.Center(h, Locked ? "快捷栏锁住了，先按右边的锁打开" : "点一格放上「" + Pending + "」", L2Gui.TextGold);
            }
            // 长按：在 Repaint 时判定
            var ev = Event.current;
            // Clears a hold once mouse and touch are both up, covering releases another window
            // consumed.
            if (ev != null && ev.type == EventType.Repaint && _holdSlot >= 0 && !Input.GetMouseButton(0) && Input.touchCount == 0) _holdSlot = -1; // 鼠标松了/手指抬起（被别的窗口吃了就收不到 MouseUp）
            // A hold completes only on Repaint, with no item being dragged, the button still down,
            // the pointer inside the pressed cell and more than 0.5 s elapsed.
            if (ev != null && ev.type == EventType.Repaint && _holdSlot >= 0 && !_holdDone
                && L2Gui.Dragging == null && Input.GetMouseButton(0)
                && _holdScr.Contains(ev.mousePosition)                  // 手指滑出这一格别算长按
                && Time.realtimeSinceStartup - _holdAt > 0.5f)
            {
                // Set once, so the locked notice fires once per hold.
                _holdDone = true;
                // 锁住时长按有快捷的格子只给提示
                if (Locked && st.Slots.ContainsKey(_holdSlot)) OnNote?.Invoke("快捷栏锁住了，要换格子先按锁打开");
            }
            // rawType still reports a MouseUp that was already Used, so the hold and a bar drag
            // always end on release (after the buttons have seen it).
            if (ev != null && ev.rawType == EventType.MouseUp) { _holdSlot = -1; _drag = false; }
        }

        void DragStrip(Rect r)
        {
            // Mobile has no handle dragging, so all drag state is cleared each call.
            if (Application.isMobilePlatform) { _off = Vector2.zero; _drag = false; _dragArmed = false; return; }
            var ev = Event.current; if (ev == null) return;
            Rect strip = L2Gui.Scr(Vertical ? new Rect(r.x, r.y, r.width, LeftStrip) : new Rect(r.x, r.y, LeftStrip, r.height));
            // A press on the handle arms dragging and records the start point.
            if (ev.type == EventType.MouseDown && strip.Contains(ev.mousePosition)) { _dragArmed = true; _drag = false; _dragStart = _dragLast = ev.mousePosition; }
            else if (ev.type == EventType.MouseDrag && _dragArmed)
            {
                // 手抖 ≤6px 的不算拖（免得点一下动一下）；由这条带自己消化这次拖，不传给下面的格子
                if (!_drag && (ev.mousePosition - _dragStart).sqrMagnitude > 36f * L2Gui.S * L2Gui.S) _drag = true;
                // Adds the movement since the last event, so the offset follows the pointer; Use
                // stops cells below from reacting.
                if (_drag) { _off += ev.mousePosition - _dragLast; _dragLast = ev.mousePosition; ev.Use(); }
            }
            else if (ev.rawType == EventType.MouseUp) _dragArmed = false;
        }

        bool Btn(Rect r, string name)
        {
            // Missing layout entries come back zero-width, so the button is neither drawn nor
            // clickable.
            if (r.width <= 0) return false;
            // 按下效果：鼠标按着、落点正好在我身上时用第 2 张图（没有就用第 1 张）
            bool down = Event.current != null && Event.current.type == EventType.Repaint
                     && L2Gui.Scr(r).Contains(Event.current.mousePosition) && Input.GetMouseButton(0);
            // Pressed state uses the second texture, falling back to the first when none exists.
            string tex = (down ? T(name, 1) : null) ?? T(name, 0);
            if (down) L2Gui.Tex(new Rect(r.x + 1, r.y + 1, r.width, r.height), tex);   // 按下时偏移 1px
            else L2Gui.TexShadow(r, tex);
            // Hit area grows 3 px per side on desktop and 7 px on mobile.
            bool hit = L2Gui.Hit(L2Gui.Scr(new Rect(r.x - (Application.isMobilePlatform ? 7 : 3), r.y - (Application.isMobilePlatform ? 7 : 3),
                r.width + (Application.isMobilePlatform ? 14 : 6), r.height + (Application.isMobilePlatform ? 14 : 6))), false);
            // Releasing over a button after a bar drag does not count as a click.
            if (hit && _drag) { _drag = false; return false; }
            return hit;
        }

        // 手机专用的大锁按钮：一块半透明槽 + 锁图（锁开/关两张）；点一下翻转
        void BigLock(float ox, float oy)
        {
            // BigLock merges the rects of whichever of the three desktop buttons exist into one
            // area for a single large button.
            Rect r = Rect.zero; bool any = false;
            foreach (var nm in new[] { "TooltipMaxBtn", "RotateBtn", "LockBtn" })
            {
                var q = P(nm, ox, oy); if (q.width <= 0) continue;
                r = any ? Rect.MinMaxRect(Mathf.Min(r.xMin, q.xMin), Mathf.Min(r.yMin, q.yMin), Mathf.Max(r.xMax, q.xMax), Mathf.Max(r.yMax, q.yMax)) : q; any = true;
            }
            // No layout entries means no lock button.
            if (!any) return;
            // Square side is the union's longer edge capped at 42: a 40×20 union gives 40, a 60×20
            // union gives 42.
            float d = Mathf.Min(Mathf.Max(r.width, r.height), 42f);           // 正方形，最大 42
            var btn = new Rect(r.center.x - d / 2f, r.center.y - d / 2f, d, d);
            L2Gui.Fill(btn, Locked ? new Color(0.55f, 0.42f, 0.15f, 0.55f) : new Color(0, 0, 0, 0.35f));   // 已锁：暖金底更亮
            L2Gui.Bevel(btn, 1f);
            string tex = Locked ? "LockBtn" : "UnlockBtn";
            float s = d * 0.8f;
            L2Gui.TexShadow(new Rect(btn.center.x - s / 2f, btn.center.y - s / 2f, s, s), T(tex));
            // Ignored while a bar drag is in progress.
            if (L2Gui.Hit(L2Gui.Scr(new Rect(btn.x - 6, btn.y - 6, btn.width + 12, btn.height + 12)), false) && !_drag)
            {
                // The setter persists the new state.
                Locked = !Locked;
                OnNote?.Invoke(Locked ? "快捷栏：锁住" : "快捷栏：解锁");
            }
        }

        // 和锁对称：手机专用的一块半透明槽 + 行数图标（不满 4 行是 +，满 4 行变 -）
        void BigExpand(float ox, float oy)
        {
            // Same union approach as BigLock, over the page and expand controls.
            Rect r = Rect.zero; bool any = false;
            foreach (var nm in new[] { "NumberBG", "ExpandButton", "NextBtn", "PrevBtn", "PageNumTextBox" })
            {
                var q = P(nm, ox, oy); if (q.width <= 0) continue;
                r = any ? Rect.MinMaxRect(Mathf.Min(r.xMin, q.xMin), Mathf.Min(r.yMin, q.yMin), Mathf.Max(r.xMax, q.xMax), Mathf.Max(r.yMax, q.yMax)) : q; any = true;
            }
            if (!any) return;
            // Full union width, fixed 42 high, starting 2 units below the row top.
            var btn = new Rect(r.x, oy + 2f, r.width, 42f);
            L2Gui.Fill(btn, new Color(0, 0, 0, 0.35f));
            L2Gui.Bevel(btn, 1f);
            string tex = Rows < 4 ? "ExpandButton" : "ReduceButton";
            float s = Mathf.Min(btn.width, btn.height) * 0.8f;
            L2Gui.TexShadow(new Rect(btn.center.x - s / 2f, btn.center.y - s / 2f, s, s), T(tex));
            if (L2Gui.Hit(L2Gui.Scr(new Rect(btn.x - 6, btn.y - 6, btn.width + 12, btn.height + 12)), false) && !_drag)
            {
                // Steps through 1, 2, 3, 4 and then back to 1.
                if (Rows < 4) { Rows++; }
                else { Rows = 1; }   // 4 行 → 缩回 1 行
            }
        }

        // 一行：底图 → 页码槽 → 翻页按钮 → bakdrop 底 → 第 1 行的功能按钮 → 12 个格子
        void DrawRow(ShortcutState st, int row, float ox, float oy)
        {
            // Uses the nine-slice background when that texture exists, otherwise a flat fill.
            if (UiTex.Get("Windows_DF_Small_Vertical_Bg") != null)
                L2Gui.Nine(new Rect(ox, oy, BW, BH), "Windows_DF_Small_Vertical_Bg", 5f, 3f, 3f, 3f);
            else L2Gui.Flat(new Rect(ox, oy, BW, BH), 0.72f);                                         // 整行一块
            L2Gui.Bevel(new Rect(ox, oy, BW, BH), 1f);
            if (!Vertical) L2Gui.Strip(new Rect(ox + 1f, oy + 1f, 12f, 44f));                        // 横排左边那条 12×44 把手
            var pageR = P("NumberBG", ox, oy);
            L2Gui.Tex(pageR, T("NumberBG"));
            // 页码槽：压暗 + 拱形高光
            if (pageR.width > 0) { L2Gui.Fill(pageR, new Color(0, 0, 0, 0.35f)); L2Gui.Dome(pageR, 0.9f); }
            if (pageR.width > 0)
            {
                // 槽边：亮线在左和上、暗线错开 1px
                var edgeOut = new Color(0.78f, 0.75f, 0.68f, 0.95f); var edgeIn = new Color(0, 0, 0, 0.7f);
                // Draws a bracket on the left of the page slot: light lines at left, top and
                // bottom, dark lines offset 1 px down-right.
                float x = pageR.x, ty = oy + 2, by = oy + RowH - 3; float bw = 5;
                L2Gui.Fill(new Rect(x + 1, ty + 1, 1, by - ty), edgeIn);
                L2Gui.Fill(new Rect(x + 1, ty + 1, bw, 1), edgeIn); L2Gui.Fill(new Rect(x + 1, by + 1, bw, 1), edgeIn);
                L2Gui.Fill(new Rect(x, ty, 1, by - ty + 1), edgeOut);
                L2Gui.Fill(new Rect(x, ty, bw, 1), edgeOut); L2Gui.Fill(new Rect(x, by, bw, 1), edgeOut);
            }
            // Each row shows its own page; its slot numbers are page*12 through page*12+11.
            int page = RowPage[row];
            bool mobile = Application.isMobilePlatform;
            // 手机第 1 行不写页码
            if (!mobile || row != 0) L2Gui.Center(P("PageNumTextBox", ox, oy), (page + 1).ToString(), L2Gui.TextWhite);
            if (!mobile)
            {
                // Next moves one page back with wrap (0 → 9); Prev moves one forward (9 → 0).
                if (Btn(P("NextBtn", ox, oy), "NextBtn")) RowPage[row] = (page + 9) % 10;
                if (Btn(P("PrevBtn", ox, oy), "PrevBtn")) RowPage[row] = (page + 1) % 10;
            }
            L2Gui.Tex(P("bakdrop13", ox, oy), T("bakdrop13"));
            for (int i = 1; i <= 12; i++)                                                          // bakdrop_1..12：每格的底
            {
                // Each cell's backdrop is drawn and inset before the cell contents go on top.
                var b = P("bakdrop" + i, ox, oy); L2Gui.Tex(b, T("bakdrop" + i));
                L2Gui.Inset(b);
            }
            if (row == 0)
            {
                // Row 0 alone carries the expand, lock and rotate controls.
                if (mobile) BigExpand(ox, oy);
                else if (Rows < 4) { if (Btn(P("ExpandButton", ox, oy), "ExpandButton")) Rows++; }
                else if (Btn(P("ReduceButton", ox, oy), "ReduceButton")) Rows = 1;                  // 4 行 → 缩回 1 行
                if (mobile) BigLock(ox, oy);
                else
                {
                    if (Btn(P("TooltipMaxBtn", ox, oy), "TooltipMaxBtn")) OnNote?.Invoke("（快捷键说明下一批做）");
                    if (Btn(P("RotateBtn", ox, oy), "RotateBtn"))
                    {
                        // The setter saves the orientation; the offset is cleared because it was
                        // measured from the other orientation's anchor.
                        Vertical = !Vertical;
                        _off = Vector2.zero;
                        OnNote?.Invoke(Vertical ? "快捷栏：竖排" : "快捷栏：横排");
                    }
                    if (Locked)
                    {
                        if (Btn(P("LockBtn", ox, oy), "LockBtn")) { Locked = false; OnNote?.Invoke("快捷栏：解锁"); }
                    }
                    else if (Btn(P("UnlockBtn", ox, oy), "UnlockBtn")) { Locked = true; OnNote?.Invoke("快捷栏：锁住"); }
                }
            }
            var ev = Event.current;
            // Gold outline marking cells that hold a shortcut.
            var edgeOnCell = new Color(0.8f, 0.68f, 0.4f, 0.8f);                    // 放上东西的格子那圈金色边

            for (int i = 0; i < 12; i++)
            {
                // Example: page 2, cell index 3 gives slot 27.
                int slot = page * 12 + i;
                var cell = P("Shortcut" + (i + 1), ox, oy);
                if (cell.width <= 0) continue;
                // These checks run before the slot lookup, so a shortcut stored in these slots of
                // the row-0 page is not shown; on mobile the force cell is index 1 and the shop
                // stays at index 10.
                if (row == 0 && i == (mobile ? 1 : 11) && OnForceAttack != null) { ForceCell(cell); continue; }  // 第 1 行「强制攻击」状态键：电脑第 12 格，手机第 2 格
                if (row == 0 && i == 10 && OnMall != null) { MallCell(cell); continue; }            // 第 1 行第 11 格 = 随身商店（F11）
                // s stays null for an empty slot; only the number label, placement frame, drop and
                // click handling apply then.
                st.Slots.TryGetValue(slot, out var s);
                if (s != null)
                {
                    L2Gui.ItemCell(cell, Icon(s), Count(s), 0, false, false);
                    string cap = Caption(s);
                    if (!string.IsNullOrEmpty(cap))
                        L2Gui.LabelCenter(cell, cap, L2Gui.TextWhite);
                    // 金色细边
                    L2Gui.Fill(new Rect(cell.x, cell.y, cell.width, 1), edgeOnCell);
                    L2Gui.Fill(new Rect(cell.x, cell.yMax - 1, cell.width, 1), edgeOnCell);
                    L2Gui.Fill(new Rect(cell.x, cell.y, 1, cell.height), edgeOnCell);
                    L2Gui.Fill(new Rect(cell.xMax - 1, cell.y, 1, cell.height), edgeOnCell);
                    if (IsAuto != null && IsAuto(s)) AutoFrame(cell);                           // 自动释放中：加金边
                    // 冷却转圈 + 中间写剩几秒
                    float left = CooldownLeft(s), total = CooldownTotal(s);
                    if (left > 0f && total > 0f)
                    {
                        // Example: 3.2 s left of 8 s gives a sweep fraction of 0.4.
                        float frac = Mathf.Clamp01(left / total);
                        CoolSweep.Draw(cell, frac);
                        // Ten seconds or more shows whole seconds, such as "13" for 12.6; below
                        // that one decimal, such as "4.3" for 4.27.
                        L2Gui.Center(cell, left >= 10f ? left.ToString("0") : left.ToString("0.0"), L2Gui.TextWhite);     // ≥10 秒写整数，<10 秒写 1 位小数
                    }
                }
                if (row == 0)
                    L2Gui.Center(new Rect(cell.x + 1, cell.y, 16, 10), "F" + (i + 1), new Color(0.85f, 0.85f, 0.8f, 0.85f));  // 第 1 行左上角写 F1..F12
                if (!string.IsNullOrEmpty(Pending) && !Locked)                                         // 预放模式：可放的格子框着选中边；锁住期间不表态
                    L2Gui.TexPart(new Rect(cell.x - 2, cell.y - 2, cell.width + 4, cell.height + 4), "ShortcutWnd.ShortcutWnd_DF_Select", new Rect(3, 3, 40, 40));
                var sr = L2Gui.Scr(cell);
                // A drop takes priority over the cell's other input; when locked only the notice
                // is sent.
                if (L2Gui.DropHere(cell))
                {
                    if (Locked) OnNote?.Invoke("快捷栏锁住了，先按右边的锁打开");
                    else OnDrop?.Invoke(slot, L2Gui.Dragging);
                    ev.Use(); 
                }
                else
                {
                    // Dragging a filled cell carries its slot number, type, id and level, so
                    // dropping it elsewhere arrives through OnDrop as a swap.
                    if (s != null && !Locked) L2Gui.DragSource(cell, new L2Gui.DragItem { Kind = L2Gui.DragItem.FromBar, FromSlot = slot, ScType = (int)s.Type, Id = s.Id, Level = s.Level, Icon = Icon(s) });  // 拖格子上的快捷 → 放到别的格子 = 换位
                    // Shifts the body up one place: tip {"A","b","c"} becomes title "A" with body
                    // {"b","c","<hotkey>"}, since the last entry is filled with the hotkey text.
                    if (s != null) { string[] tip = TipText(s); if (tip != null && tip.Length > 0) { var tip2 = new string[tip.Length]; Array.Copy(tip, 1, tip2, 0, tip.Length - 1); tip2[tip2.Length - 1] = "<快捷键：" + (row == 0 ? "F" + (i + 1) : string.Format("第 {0} 页第 {1} 格", RowPage[row] + 1, i + 1)) + ">"; L2Gui.TipSource(cell, tip[0], tip2); } }  // 说明挂在格子上：第一行当标题，最后一行补快捷键（第 1 行是 F1..F12，第 2 行起是「第 N 页第 M 格」）
                    // Starts a hold on this slot; DrawInner completes or cancels it.
                    if (ev != null && ev.type == EventType.MouseDown && sr.Contains(ev.mousePosition)) { _holdSlot = slot; _holdScr = sr; _holdAt = Time.realtimeSinceStartup; _holdDone = false; }
                    if (L2Gui.Hit(sr, false))
                    {
                        // Order matters: a finished hold swallows the release, then placement mode
                        // is handled, and only after that a normal use.
                        if (_holdDone && _holdSlot == slot) _holdDone = false;     // 长按过了，松手不再当成一次点按
                        else if (!string.IsNullOrEmpty(Pending)) { if (!Locked) OnPlace?.Invoke(slot); }   // 锁住期间预放不生效
                        else if (s != null) OnUse?.Invoke(s);
                    }
                }
            }
        }

        /// 格子一圈暖金色脉冲边：自动释放中时画在图标之上
        static void AutoFrame(Rect cell)
        {
            // Alpha swings between 0.1 and 1.0 at 6 rad/s, about once a second.
            float a = 0.55f + 0.45f * Mathf.Sin(Time.realtimeSinceStartup * 6f);
            var c = new Color(1f, 0.72f, 0.2f, a);
            float th = 2f;
            L2Gui.Fill(new Rect(cell.x, cell.y, cell.width, th), c);
            L2Gui.Fill(new Rect(cell.x, cell.yMax - th, cell.width, th), c);
            L2Gui.Fill(new Rect(cell.x, cell.y, th, cell.height), c);
            L2Gui.Fill(new Rect(cell.xMax - th, cell.y, th, cell.height), c);
        }

        /// 第 1 行第 11 格：随身商店按钮，固定绑 F11，不能改。
        void MallCell(Rect cell)
        {
            L2Gui.Fill(cell, new Color(0, 0, 0, 0.25f));
            // Falls back to a 32×32 part of a system menu texture when there is no item icon.
            var img = UiTex.ItemIcon(MallIconItem);    // 有道具图标就用，没有退回系统菜单的商店图
            if (img != null) L2Gui.ItemCell(cell, img, 0, 0, false, false);
            else L2Gui.TexPart(new Rect(cell.x + (cell.width - 32) / 2f, cell.y + (cell.height - 32) / 2f, 32, 32), "SystemMenuWnd.SystemMenuWnd_df_ProductInventory", new Rect(0, 0, 32, 32));
            L2Gui.Center(new Rect(cell.x, cell.yMax - 12, cell.width, 12), "随身", new Color(0.8f, 0.7f, 0.45f));
            L2Gui.Center(new Rect(cell.x + 1, cell.y, 16, 10), "F11", new Color(0.85f, 0.85f, 0.8f, 0.85f));
            L2Gui.Tex(new Rect(cell.xMax - 10, cell.y + 1, 9, 9), "ShortcutWnd.joypad_lock");   // 右上角小锁：固定格
            L2Gui.TipSource(cell, "随身商店", new[] { "<快捷键：F11（固定）>" });
            // Called without a null check; MallCell is reached only when OnMall is set.
            if (L2Gui.Hit(L2Gui.Scr(cell), false)) OnMall();
        }

        /// 强制攻击状态键（电脑第 1 行第 12 格，手机第 1 行第 2 格）。
        void ForceCell(Rect cell)
        {
            L2Gui.ItemCell(cell, UiTex.Get(ForceIcon), 0, 0, false, false);
            if (ForceOn)    // 进行中：红色脉冲底 + 红描边
            {
                // a runs 0.3 to 0.8, so the red fill's alpha runs about 0.21 to 0.38.
                float a = 0.55f + 0.25f * Mathf.Sin(Time.realtimeSinceStartup * 5f);
                var c = new Color(1f, 0.15f, 0.1f, 0.95f);
                L2Gui.Fill(cell, new Color(0.8f, 0.05f, 0.05f, 0.35f * a + 0.1f));
                // Four 2-px bars sitting 1 px outside the cell form the red outline.
                L2Gui.Fill(new Rect(cell.x - 1, cell.y - 1, cell.width + 2, 2), c);
                L2Gui.Fill(new Rect(cell.x - 1, cell.yMax - 1, cell.width + 2, 2), c);
                L2Gui.Fill(new Rect(cell.x - 1, cell.y - 1, 2, cell.height + 2), c);
                L2Gui.Fill(new Rect(cell.xMax - 1, cell.y - 1, 2, cell.height + 2), c);
            }
            else L2Gui.Fill(cell, new Color(0, 0, 0, 0.25f));
            L2Gui.Center(new Rect(cell.x, cell.yMax - 12, cell.width, 12), "强制", ForceOn ? new Color(1f, 0.95f, 0.6f) : new Color(0.8f, 0.7f, 0.45f));
            L2Gui.Tex(new Rect(cell.xMax - 10, cell.y + 1, 9, 9), "ShortcutWnd.joypad_lock");   // 右上角小锁：固定格
            // Like the shop cell, reached only when OnForceAttack is set.
            if (L2Gui.Hit(L2Gui.Scr(cell), false)) OnForceAttack();
        }
    }
}
