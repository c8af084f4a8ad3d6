/*
 * Draws the map window on every IMGUI pass. Draw picks the small or large layout and resolves
 * element rects through L2Gui, falling back to fixed offsets. It then clips to the map pane and
 * paints the world texture, an optional town texture, NPC and party dots and the player arrow.
 * Each of these is placed by subtracting the view's top-left world corner (gx0, gy0) and dividing
 * by the current zoom. Positions and labels come from the caller's delegates, which are read fresh
 * on each pass. View state (_center, _follow, _tab, _zoom and the drag fields) persists between
 * passes and is changed by Pan, the tab buttons, MyLoc and PartyBtn.
 */
using System;
using System.Collections.Generic;
using System.IO;
using L2.UI.Common;
using UnityEngine;
namespace L2.UI.Windows
{
    /// 主画面上面的迷你地图：一张大地图（世界贴图）+ 自己的箭头 + 队员 + 城镇手绘图。
    /// 放大之后变成「地图大」。
    public sealed class MapWnd
    {
        /// <summary>
        /// One point in world units with a label. Heading is only read for the player, by Arrow.
        /// </summary>
        public struct Pt
        {
            public int X;
            public int Y;
            public int Heading;
            public string Name;
            public Pt(int x, int y, int h, string n) { X = x; Y = y; Heading = h; Name = n; }
        }

        /// <summary>
        /// Folder that Tex combines with the texture name plus ".jpg". Null is treated as an empty
        /// folder.
        /// </summary>
        public static string Dir;
        /// <summary>
        /// Receives the locating-tool command and the no-party-member notice. When it is null, both
        /// are dropped.
        /// </summary>
        public Action<string> OnOther;

        public bool Open;
        /// 这一刻窗画面占哪儿（主画面拿它来判鼠标要不要穿透）。
        public Rect ScreenRect;
        /// <summary>
        /// Selects the large layout. The expand button sets it and also hides the guide panel; the
        /// shrink button clears it.
        /// </summary>
        public bool Big;
        /// 点了「世界信息」
        public bool Guide;
        /// <summary>
        /// Index into the tab names in DrawGuide, and the argument passed to GuideRows.
        /// </summary>
        int _guideTab;   // 0 任务 / 1 被诅咒的武器 / 2 领地守护物

        /// <summary>
        /// Returns null while the player position is unknown. Every player-dependent step here
        /// checks HasValue first.
        /// </summary>
        public Func<Pt?> Me = () => null;
        /// <summary>
        /// Npcs and Party may return null, which skips their drawing.
        /// </summary>
        public Func<IEnumerable<Pt>> Npcs = () => null;
        public Func<IEnumerable<Pt>> Party = () => null;
        /// 游戏里几点（分钟数，0~1439）。
        public Func<int> GameMinute = () => 720;
        /// 七封印
        public Func<int> SevenSigns = () => 0;
        /// 世界信息各页的行（按页次）。
        public Func<int, IEnumerable<string>> GuideRows = t => null;

        /// <summary>
        /// Layout key under which L2Gui looks up this window's saved size, position and named
        /// element rects.
        /// </summary>
        const string WN = "MinimapWnd";

        // ---------- 世界 ----------
        const float OX = -327680;
        /// <summary>
        /// OX and OY are the world coordinates of the world texture's top-left corner. ToMap and
        /// the texture placement in Draw both subtract them.
        /// </summary>
        const float OY = -262144;
        /// <summary>
        /// World units per texture unit. With it, the world texture spans WorldW*U = 559200 by
        /// WorldH*U = 524000 world units.
        /// </summary>
        const float U = 200; // 1单位
        const float WorldW = 2796;
        const float WorldH = 2620;
        /// <summary>
        /// World units per panel pixel, indexed by _zoom; a higher index means closer in. Index 2
        /// (200) is the start. NPC dots need index 3, NPC names and town maps need index 4, and
        /// party names need index 2.
        /// </summary>
        static readonly float[] Zooms = { 800, 400, 200, 100, 50, 20 };
        int _zoom = 2;

        /// <summary>
        /// Maps a world point to world-texture units. For example, x = OX + 2000 gives 10.
        /// </summary>
        public static Vector2 ToMap(float x, float y) => new Vector2((x - OX) / U, (y - OY) / U);
        /// <summary>
        /// A point with x below -150000 and y above 120000 belongs to tab 0. This test picks the
        /// tab, the follow flag and the place name.
        /// </summary>
        static bool InGracia(float x, float y) => x < -150000 && y > 120000;

        /// <summary>
        /// A town image anchored at world (x0, y0) whose side is 1024*upp world units. With upp
        /// 20.25 that is 20736 units square.
        /// </summary>
        struct TownMap { public string file; public float x0, y0, upp; public TownMap(string f, float a, float b, float u) { file = f; x0 = a; y0 = b; upp = u; } }
        static readonly TownMap[] TownMaps = {
            new TownMap("TownMap_map_giran_castle_town", 73600, 139520, 20.25f),
            new TownMap("TownMap_map_town_of_aden", 136704, 20608, 20.25f),
            new TownMap("TownMap_map_union_base_of_kserth", -184704, 228480, 20.25f),
            new TownMap("TownMap_fortress_22_20", 69376, 78592, 20.25f),
        };
        /// <summary>
        /// Texture cache keyed by name. A stored null records a failed load, so later passes don't
        /// touch the disk again.
        /// </summary>
        readonly Dictionary<string, Texture2D> _tex = new Dictionary<string, Texture2D>();
        const int TownZoom = 4;
        int _tab = 1; // 0 = 格勒西亚，1 = 亚丁
        /// <summary>
        /// While true, _center tracks the player each pass. Dragging, picking a party member or
        /// picking a tab the player isn't in turns it off; MyLoc turns it back on.
        /// </summary>
        bool _follow = true;
        /// <summary>
        /// World point shown at the middle of the map pane.
        /// </summary>
        Vector2 _center;
        /// <summary>
        /// Set when the first player position arrives, so the automatic tab choice happens once per
        /// instance.
        /// </summary>
        bool _centered;
        bool _dragging;
        /// <summary>
        /// (-1, -1) means no press started inside the map. An x of 0 or more marks an active press
        /// that Pan may turn into a drag.
        /// </summary>
        Vector2 _dragFrom = new Vector2(-1, -1);

        /// <summary>
        /// Named anchor points that Where measures against.
        /// </summary>
        struct Town { public string name; public int x, y; public Town(string n, int a, int b) { name = n; x = a; y = b; } }
        static readonly Town[] Towns = {
            new Town("说话之岛村庄", -84108, 244604), new Town("精灵村庄", 46934, 51467),
            new Town("黑暗精灵村庄", 9745, 15606),   new Town("半兽人村庄", -44133, -113911),
            new Town("矮人村庄", 115113, -178212),    new Town("古鲁丁村庄", -80826, 149775),
            new Town("古鲁丁城镇", -12672, 122776),   new Town("狄恩城镇", 15670, 142983),
            new Town("芙罗兰村庄", 17144, 170156),     new Town("奇岩城镇", 83400, 147943),
            new Town("欧瑞城镇", 82956, 53162),        new Town("猎人村庄", 116819, 76994),
            new Town("亚丁城镇", 146783, 25808),       new Town("水上都市海音斯", 111396, 219000),
            new Town("高达德城镇", 147928, -55273),    new Town("卢云城镇", 43799, -47727),
            new Town("修加特城镇", 87386, -143246),    new Town("暗天使村庄", -117251, 46771),
        };
        /// <summary>
        /// View centres used when a tab is picked and the player isn't in that tab's region.
        /// </summary>
        static readonly Vector2 GraciaCenter = new Vector2(-196352, 208640);
        static readonly Vector2 AdenCenter = new Vector2(83400, 147943);

        public void Draw()
        {
            // Cleared first so that a closed window reports no screen area.
            ScreenRect = Rect.zero;
            if (!Open) return;
            Rect r;
            if (Big)
                r = L2Gui.Place("地图大", new Rect(10, 10,
                    Mathf.Min(1030, Screen.width / L2Gui.S - 20), Mathf.Min(800, Screen.height / L2Gui.S - 20)));
            else
            {
                // Saved size under WN, with 338x423 as the default.
                var sz = L2Gui.TopSize(WN, new Vector2(338, 423));
                r = L2Gui.Place("地图", L2Gui.TopPos(WN, sz.x, sz.y, new Rect(8, 60, sz.x, sz.y)));
            }
            L2Gui.Window(r, "地图", out var closed);
            // Closing returns before ScreenRect is set, so it stays zero for this pass.
            if (closed) { Open = false; return; }
            ScreenRect = L2Gui.Scr(r);

            // Looks up a named element rect relative to the window. A zero width means there is no
            // layout entry, so the default offset from the window corner is used instead.
            Func<string, Rect, Rect> L = (n, def) =>
            {
                var a = L2Gui.L(WN, n, r);
                return a.width > 0 ? a : new Rect(r.x + def.x, r.y + def.y, def.width, def.height);
            };

            var me = Me();
            // Only on the first known position, the tab is set to whichever region the player
            // stands in.
            if (!_centered && me.HasValue) { _centered = true; _tab = InGracia(me.Value.X, me.Value.Y) ? 0 : 1; } // 进地图时按人在哪片登
            // Following keeps the view on the player. When not following, a centre still at zero
            // falls back to the current tab's fixed centre.
            if (_follow && me.HasValue) _center = new Vector2(me.Value.X, me.Value.Y);
            else if (!_follow && _center == Vector2.zero) _center = _tab == 0 ? GraciaCenter : AdenCenter;

            L2Gui.Nine(Big ? new Rect(r.x, r.y + 31, r.width, r.height - 31 - 34) : L("TabBg", new Rect(0, 31, 339, 362)), "tab.Tab_DF_bg", 8);

            // 陆地选择
            var sel = Big ? new Rect(r.x + 8, r.y + 31, 186, 23) : L("MapSelectTab", new Rect(8, 31, 186, 23));
            float half = sel.width / 2;
            // Picking a tab follows the player only if the player is inside that tab's region;
            // otherwise the view jumps to that tab's fixed centre.
            if (L2Gui.Tab(new Rect(sel.x, sel.y, half, sel.height), "格勒西亚大陆", _tab == 0))
            {
                _tab = 0;
                _follow = me.HasValue && InGracia(me.Value.X, me.Value.Y);
                if (!_follow) _center = GraciaCenter;
            }
            if (L2Gui.Tab(new Rect(sel.x + half, sel.y, half, sel.height), "亚丁大陆", _tab == 1))
            {
                _tab = 1;
                _follow = me.HasValue && !InGracia(me.Value.X, me.Value.Y);
                if (!_follow) _center = AdenCenter;
            }
            // 世界信息
            if (!Big && L2Gui.Button(L("OpenGuideWnd", new Rect(249, 28, 82, 25)), "世界信息")) Guide = !Guide;

            var pane = Big ? new Rect(r.x + 5, r.y + 57, r.width - 10, r.height - 57 - 36) : L("TexMapStroke", new Rect(5, 57, 328, 330));
            L2Gui.Nine(pane, "GroupBox.GroupBox_DF", 3);
            var mm = Big ? new Rect(pane.x + 1, pane.y + 1, pane.width - 2, pane.height - 2) : L("Minimap", new Rect(6, 58, 326, 327));
            var mmS = L2Gui.Scr(mm);
            // Pan runs before the view math, so a drag or wheel step in this event already affects
            // what is drawn now.
            Pan(mmS);

            float zoom = Zooms[_zoom];
            // Top-left world corner of the view. For example, with a centre x of 83400, a width of
            // 326 and a zoom of 200: 83400 - 163*200 = 50800.
            float gx0 = _center.x - mm.width / 2 * zoom;
            float gy0 = _center.y - mm.height / 2 * zoom;

            GUI.BeginClip(mmS);
            L2Gui.Fill(new Rect(0, 0, mm.width, mm.height), new Color(0.80f, 0.78f, 0.70f));

            // World texture placed from its corner offset. At zoom 200 it is 2796 panel pixels
            // wide.
            var world = Tex("WorldMap");
            if (world != null)
                GUI.DrawTexture(L2Gui.Scr(new Rect((OX - gx0) / zoom, (OY - gy0) / zoom, WorldW * U / zoom, WorldH * U / zoom)),
                    world, ScaleMode.StretchToFill, false);

            bool showingTown = false;
            // Town art is drawn only at zoom index 4 or more, and only when the view centre falls
            // inside a town's square. The first match wins.
            if (_zoom >= TownZoom)
                foreach (var t in TownMaps)
                {
                    float span = 1024 * t.upp;
                    var tx = _center.x; if (tx < t.x0 || _center.y < t.y0 || tx > t.x0 + span || _center.y > t.y0 + span) continue;
                    var tt = Tex(t.file); if (tt == null) continue;
                    GUI.DrawTexture(L2Gui.Scr(new Rect((t.x0 - gx0) / zoom, (t.y0 - gy0) / zoom, span / zoom, span / zoom)),
                                    tt, ScaleMode.StretchToFill, false);
                    // Showing a town map suppresses the NPC dots.
                    showingTown = true; break;
                }

            Func<float, float, Vector2> toPanel = (wx, wy) => new Vector2((wx - gx0) / zoom, (wy - gy0) / zoom);
            var npcs = showingTown ? null : Npcs();
            if (npcs != null && _zoom >= 3)
                foreach (var n in npcs)
                {
                    var p = toPanel(n.X, n.Y);
                    // Culls points off the pane. The 40-pixel side margin lets the 80-wide name of
                    // a point just outside still show.
                    if (p.x < -40 || p.y < -10 || p.x > mm.width + 40 || p.y > mm.height + 10) continue;
                    Dot(p, new Color(1f, 0.85f, 0.30f), 4);
                    if (_zoom >= 4 && !string.IsNullOrEmpty(n.Name))
                        L2Gui.Center(new Rect(p.x - 40, p.y + 2, 80, 12), n.Name, new Color(1f, 0.92f, 0.6f));
                }

            // 队员：亮蓝一点加名字
            var party = Party();
            // Party members are drawn at any zoom and are not culled; the clip hides any that fall
            // off the pane.
            if (party != null)
                foreach (var m in party)
                {
                    var p = toPanel(m.X, m.Y);
                    Dot(p, new Color(0.35f, 0.70f, 1f), 6);
                    if (_zoom >= 2) L2Gui.Center(new Rect(p.x - 40, p.y + 3, 80, 12), m.Name, new Color(0.7f, 0.85f, 1f));
                }
            // The arrow is drawn last, so it sits above the dots.
            if (me.HasValue) Arrow(toPanel(me.Value.X, me.Value.Y), me.Value.Heading);
            GUI.EndClip();

            // Splits the minute of day into a 12-hour clock. For example, 810 gives th 13 and tmn
            // 30, so (13+11)%12+1 = 1 and the label reads "下午 1:30". Hour 0 becomes 12.
            int tm = GameMinute(); int th = tm / 60, tmn = tm % 60;
            // Hours 6 through 17 show the sun; the rest show the moon.
            bool day = th >= 6 && th < 18;
            var sun = L("texSun", new Rect(11, 62, 25, 25));
            L2Gui.Tex(sun, day ? "Minimap.map_Sun" : "Minimap.map_Moon");
            var tl = new Rect(sun.xMax + 2, sun.y + 6, 120, 14);
            L2Gui.Label(tl, (th < 12 ? "上午 " : "下午 ") + ((th + 11) % 12 + 1) + ":" + tmn.ToString("00"), L2Gui.TextWhite);

            string where = me.HasValue ? Where(me.Value.X, me.Value.Y) : "";
            float infoY = mm.yMax - 36;
            L2Gui.Fill(new Rect(mm.x, infoY - 2, mm.width, 34), new Color(0, 0, 0, 0.35f));
            L2Gui.Label(new Rect(mm.x + 18, infoY, mm.width - 60, 14), "目前的位置：" + where, L2Gui.TextWhite);
            // Value 2 and value 1 pick the two sealed texts; any other value shows the competition
            // text.
            int seal = SevenSigns();
            L2Gui.Label(new Rect(mm.x + 18, infoY + 16, mm.width - 60, 14), "七封印："
                + (seal == 2 ? "封印有效期间（黎明）" : seal == 1 ? "封印有效期间（黄昏）" : "竞争期间"), L2Gui.TextWhite);

            // ---------- 放大 / 缩小 ----------
            var zp = new Rect(mm.xMax - 34, mm.yMax - 34, 28, 28);
            // The zoom buttons clamp to the Zooms range rather than wrapping.
            if (L2Gui.Button(new Rect(mm.xMax - 34, mm.yMax - 66, 28, 28), "＋")) _zoom = Mathf.Min(Zooms.Length - 1, _zoom + 1);
            if (L2Gui.Button(zp, "－")) _zoom = Mathf.Max(0, _zoom - 1);

            if (Big)
            {
                var btm = r.yMax - 32;
                var bx0 = r.xMax - 243 - 8;
                // 队员 / 我的位置 / 缩小
                if (L2Gui.Button(new Rect(bx0, btm, 78, 27), "队员")) PartyBtn(party);
                if (L2Gui.Button(new Rect(bx0 + 81, btm, 78, 27), "我的位置")) MyLoc(me);
                // Returns right after switching back so the small layout starts fresh on the next
                // pass.
                if (L2Gui.Button(new Rect(bx0 + 162, btm, 78, 27), "缩小")) { Big = false; return; }
            }
            else
            {
                if (L2Gui.Button(L("MyLocButton",    new Rect(7, 392, 81, 27)), "我的位置")) MyLoc(me);
                if (L2Gui.Button(L("PartyLocButton", new Rect(88, 392, 81, 27)), "队员"))     PartyBtn(party);
                if (L2Gui.Button(L("btnLocatingTool", new Rect(169, 392, 81, 27)), "追踪工具")) OnOther?.Invoke("追踪工具");
                if (L2Gui.Button(L("ExpandButton",   new Rect(250, 392, 81, 27)), "放大地图")) { Big = true; Guide = false; }
                // Drawn after the map so the guide panel can add its own area to ScreenRect.
                if (Guide) DrawGuide(r);
            }
        }

        /// <summary>
        /// Sets follow mode, so the next Draw moves the centre onto the player. With no position,
        /// only the follow flag changes.
        /// </summary>
        void MyLoc(Pt? me)
        {
            _follow = true;
            if (me.HasValue) _tab = InGracia(me.Value.X, me.Value.Y) ? 0 : 1;
        }
        /// <summary>
        /// Centres on the first party member listed and stops following. An empty or null list
        /// sends a notice through OnOther instead.
        /// </summary>
        void PartyBtn(IEnumerable<Pt> party)
        {
            bool found = false;
            if (party != null) foreach (var m in party)
                { _center = new Vector2(m.X, m.Y); _follow = false; found = true; break; }
            if (!found) OnOther?.Invoke("没有队员（或队员的位置还没传来）");
        }

        // ---------- 世界信息 ----------
        void DrawGuide(Rect map)
        {
            var gr = new Rect(map.xMax + 2, map.y + 28, 360, 346);
            // ScreenRect becomes the union of the map window and this side panel, so the mouse is
            // caught over both.
            ScreenRect = Rect.MinMaxRect(Mathf.Min(ScreenRect.xMin, L2Gui.Scr(gr).xMin),
                                         Mathf.Min(ScreenRect.yMin, L2Gui.Scr(gr).yMin),
                                         Mathf.Max(ScreenRect.xMax, L2Gui.Scr(gr).xMax),
                                         Mathf.Max(ScreenRect.yMax, L2Gui.Scr(gr).yMax));
            L2Gui.Fill(gr, new Color(0.08f, 0.08f, 0.09f, 0.92f));
            var tabs = new[] { "任务", "被诅咒的武器", "领地守护物" };
            float x = gr.x + 4;
            for (int i = 0; i < 3; i++)
            {
                // The first tab is 88 wide and the others 96, giving left edges at 4, 94 and 192
                // from the panel.
                var tw = i == 0 ? 88f : 96f;
                if (L2Gui.Tab(new Rect(x, gr.y + 2, tw, 22), tabs[i], _guideTab == i)) _guideTab = i;
                x += tw + 2;
            }
            var head = new Rect(gr.x + 4, gr.y + 28, gr.width - 8, 18);
            L2Gui.Fill(head, new Color(0.25f, 0.23f, 0.20f));
            L2Gui.Center(head, tabs[_guideTab], L2Gui.TextWhite);
            // Body height is 346 - 80 = 266, which holds 13 rows at 20 pixels each.
            var body = new Rect(gr.x + 4, gr.y + 48, gr.width - 8, gr.height - 48 - 32);
            float y = body.y;
            int n = 0;
            // Rows that don't fit in the body are dropped; a null result shows no rows.
            foreach (var row in GuideRows(_guideTab) ?? new string[0])
            {
                if (y + 20 > body.yMax) break;
                L2Gui.Label(new Rect(body.x + 6, y + 3, body.width - 12, 14), row, L2Gui.TextWhite);
                y += 20; n++;
            }
            // Fills the rest with stripes. Because n continues from the text rows, the alternation
            // stays unbroken.
            while (y + 20 <= body.yMax)
            {
                L2Gui.Fill(new Rect(body.x, y, body.width, 19), n % 2 == 0 ? new Color(0.16f, 0.16f, 0.17f) : new Color(0.12f, 0.12f, 0.13f));
                y += 20; n++;
            }
            if (L2Gui.Button(new Rect(gr.x + gr.width / 2 - 38, gr.yMax - 28, 76, 24), "关闭")) Guide = false;
        }

        /// <summary>
        /// Finds the nearest town by squared distance in double, since coordinate differences near
        /// 500000 would overflow int when squared. Within 6000 units the bare name is returned;
        /// farther out, "附近" is appended. A point in the tab-0 region always gets the region name
        /// instead.
        /// </summary>
        static string Where(int x, int y)
        {
            string best = null; double bd = double.MaxValue;
            foreach (var t in Towns)
            {
                var d = (double)(t.x - x) * (t.x - x) + (double)(t.y - y) * (t.y - y);
                if (d < bd) { bd = d; best = t.name; }
            }
            if (InGracia(x, y)) return "格勒西亚大陆";
            return bd < 6000.0 * 6000 ? best : best + "附近";
        }

        void Pan(Rect sv)
        {
            var e = Event.current;
            // A press inside the map only arms dragging. Movement past 6*S pixels starts it, so
            // short clicks still reach the buttons over the map.
            if (e.type == EventType.MouseDown && sv.Contains(e.mousePosition)) { _dragFrom = e.mousePosition; _dragging = false; }
            else if (e.type == EventType.MouseDrag && _dragFrom.x >= 0)
            {
                var d = e.mousePosition - _dragFrom;
                if (_dragging || d.magnitude > 6 * L2Gui.S)
                {
                    _dragging = true; _follow = false;
                    float z = Zooms[_zoom] / L2Gui.S;
                    // Divides screen movement by S and multiplies by the zoom to get world units.
                    // Subtracting makes the map follow the mouse.
                    _center -= d * z; _dragFrom = e.mousePosition; e.Use();
                }
            }
            else if (e.type == EventType.ScrollWheel && sv.Contains(e.mousePosition))
            {
                // A wheel delta below zero zooms in one step; any other delta zooms out one step.
                _zoom = Mathf.Clamp(_zoom + (e.delta.y < 0 ? 1 : -1), 0, Zooms.Length - 1);
                e.Use();
            }
            else if (e.rawType == EventType.MouseUp) _dragFrom = new Vector2(-1, -1);
        }

        Texture2D Tex(string name)
        {
            if (_tex.TryGetValue(name, out var t)) return t;
            t = null;
            try
            {
                var p = Path.Combine(Dir ?? "", name + ".jpg");
                if (File.Exists(p))
                {
                    // The 2x2 texture is a placeholder that LoadImage resizes. Mipmaps are enabled
                    // so trilinear filtering has levels to blend.
                    t = new Texture2D(2, 2, TextureFormat.RGB24, true);
                    t.LoadImage(File.ReadAllBytes(p));
                    t.wrapMode = TextureWrapMode.Clamp; t.filterMode = FilterMode.Trilinear;
                }
                else Debug.LogWarning("[地图] 找不到 " + p);
            }
            catch (Exception ex) { Debug.LogWarning("[地图] 读不了 " + name + "：" + ex.Message); t = null; }
            // Stores failures too, so a missing file is warned about only once.
            _tex[name] = t;
            return t;
        }

        // ---------- 小工具 ----------
        static void Dot(Vector2 p, Color c, float size)
        {
            // A black square one pixel larger on each side gives the dot an outline.
            L2Gui.Fill(new Rect(p.x - size / 2 - 1, p.y - size / 2 - 1, size + 2, size + 2), new Color(0, 0, 0, 0.7f));
            L2Gui.Fill(new Rect(p.x - size / 2, p.y - size / 2, size, size), c);
        }
        static void Arrow(Vector2 p, int heading)
        {
            // Maps the low 16 bits of the heading to degrees and adds 90. For example, 16384 gives
            // 90 + 90 = 180.
            float deg = (heading & 0xffff) * 360f / 65536 + 90;
            // RotateAroundPivot needs a screen-space pivot, so the panel point is converted first.
            // The saved matrix is restored afterwards so later drawing is unrotated.
            var s = L2Gui.Scr(new Rect (p.x, p.y, 0,0)).position;
            var m = GUI.matrix; GUIUtility.RotateAroundPivot(deg, s);
            L2Gui.Center(new Rect(p.x - 10, p.y - 10, 20, 20), "▲", new Color(1f, 0.82f, 0.25f));
            GUI.matrix = m;
        }
    }
}
