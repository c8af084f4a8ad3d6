using System;
using L2.State.Siege;
using L2.UI.Common;
using UnityEngine;

namespace L2.UI.Windows
{
    /// <summary>
    /// 攻城面板。信息窗（攻方/守方两标签）、城堡一览、要塞一览、领地战报名。
    /// 每个窗记下自己占的屏幕矩形，输入层只放行这些区域。
    /// </summary>
    public sealed class SiegeWnd
    {
        /// <summary>
        /// Screen-space area of the info window, reset to Rect.zero at the start of each DrawInfo
        /// call and filled through Box only while the window is open, so a closed window reports an
        /// empty area; the other three rects follow the same pattern in their own Draw methods.
        /// </summary>
        public Rect InfoRect;
        public Rect CastlesRect;
        public Rect FortsRect;
        public Rect DomRect;
        /// <summary>
        /// Callbacks are invoked with ?.Invoke, so any left unset are skipped and the click does
        /// nothing.
        /// </summary>
        public Action<int, bool, bool> OnJoin;          // (城堡, 攻方, 报名/取消)
        public Action<int, int, bool> OnApprove;        // (城堡, 血盟, 批准/撤销)
        public Action<int, int> OnSetTime;              // (城堡, 时间)
        public Action<int> OnFortMap;                   // (要塞)
        public Action<int, bool, bool> OnJoinDominion;  // (领地, 血盟/佣兵, 报名/取消)

        /// <summary>
        /// Which list the info window shows: 0 for attackers, 1 for defenders; it also picks the
        /// side sent when cancelling a registration.
        /// </summary>
        int _tab;
        /// <summary>
        /// Index of the first visible row in the current list; DrawInfo clamps it every frame.
        /// </summary>
        int _row;

        /// <summary>
        /// Non-positive timestamps show the placeholder text; otherwise the Unix seconds are
        /// converted to local time as month-day hour:minute.
        /// </summary>
        static string Time(int unix) =>
            unix > 0 ? DateTimeOffset.FromUnixTimeSeconds(unix).ToLocalTime().ToString("MM-dd HH:mm") : "未定";

        /// <summary>屏幕居中放置的窗口外框，内铺深灰底。</summary>
        static Rect Box(string id, string title, float w, float h, out Rect c, out bool close, out Rect scr)
        {
            // Works in scaled units: with a scaled width of 800 and w = 420, the default x is (800
            // - 420) / 2 = 190.
            float sw = Screen.width / L2Gui.S, sh = Screen.height / L2Gui.S;
            // The centred rect is only a default passed under the id; the rect actually used is
            // whatever L2Gui.Place returns.
            var r = L2Gui.Place(id, new Rect((sw - w) / 2, (sh - h) / 2, w, h));
            // Inset by 3 units on each side so the dark fill stays inside the window frame.
            L2Gui.Fill(new Rect(r.x + 3, r.y + 3, r.width - 6, r.height - 6), new Color(0.07f, 0.07f, 0.08f, 1f));
            c = L2Gui.Window(r, title, out close);
            // The screen-space rect goes back to the caller, which stores it in the matching Rect
            // field.
            scr = L2Gui.Scr(r);
            return r;
        }

        public void DrawInfo(SiegeState g)
        {
            InfoRect = Rect.zero;
            if (g == null || !g.InfoOpen) return;
            var r = Box("攻城资讯", SiegeState.Castle(g.CastleId) + " 攻城资讯", 420, 360, out var c, out var close, out InfoRect);
            // Returning here skips the body on the closing frame; InfoRect was already set by Box
            // for this frame.
            if (close) { g.InfoOpen = false; return; }

            float y = c.y;
            L2Gui.Label(new Rect(c.x, y, 200, 14), "城主血盟：" + (g.OwnerClan != "" ? g.OwnerClan : "无"), L2Gui.TextWhite);
            L2Gui.Label(new Rect(c.x + 210, y, 200, 14), "盟主：" + (g.OwnerLeader != "" ? g.OwnerLeader : "—"), L2Gui.TextWhite);
            y += 16;
            L2Gui.Label(new Rect(c.x, y, 200, 14), "同盟：" + (g.OwnerAlly != "" ? g.OwnerAlly : "—"), L2Gui.TextWhite);
            // SiegeTime is checked here, not just in Time, so an unset time shows its own message
            // instead of Time's placeholder.
            L2Gui.Label(new Rect(c.x + 210, y, 200, 14), "攻城时间：" + (g.SiegeTime > 0 ? Time(g.SiegeTime) : "城主还没选"), L2Gui.TextGold);
            y += 18;

            // Only the owner's leader gets time buttons; they sit in one row starting 80 units in,
            // at 94-unit steps.
            if (g.IamOwnerLeader && g.TimeChoices.Count > 0)
            {
                L2Gui.Label(new Rect(c.x, y + 4, 80, 14), "选攻城时间：", L2Gui.TextGray);
                float x = c.x + 80;
                foreach (int t in g.TimeChoices)
                {
                    if (L2Gui.Button(new Rect(x, y, 90, 22), Time(t))) OnSetTime?.Invoke(g.CastleId, t);
                    x += 94;
                }
                y += 26;
            }

            // Switching tabs resets the scroll so the new list starts at its top.
            if (L2Gui.Tab(new Rect(c.x, y, 90, 22), "攻方 " + g.Attackers.Count, _tab == 0)) { _tab = 0; _row = 0; }
            if (L2Gui.Tab(new Rect(c.x + 92, y, 90, 22), "守方 " + g.Defenders.Count, _tab == 1)) { _tab = 1; _row = 0; }
            // Step the first visible row; the clamp below keeps it in range.
            if (L2Gui.Button(new Rect(c.xMax - 46, y, 22, 22), "上")) _row--;
            if (L2Gui.Button(new Rect(c.xMax - 22, y, 22, 22), "下")) _row++;
            y += 24;

            var list = _tab == 0 ? g.Attackers : g.Defenders;
            // The panel stops 32 units above the content bottom to leave room for the footer
            // buttons.
            var area = new Rect(c.x, y, c.width, c.yMax - y - 32);
            L2Gui.Panel(area);
            // Each row is 18 units tall; a 180-unit panel gives 10 rows.
            int rows = (int)(area.height / 18);
            // With 25 entries and 10 rows, _row stays in 0..15; with fewer entries than rows, Max
            // makes the bound 0.
            _row = Mathf.Clamp(_row, 0, Mathf.Max(0, list.Count - rows));
            // Stops at whichever comes first: the panel's row count or the end of the list.
            for (int i = 0; i < rows && _row + i < list.Count; i++)
            {
                var sc = list[_row + i];
                float ry = area.y + i * 18;
                L2Gui.Label(new Rect(area.x + 4, ry + 2, 120, 14), sc.Name, L2Gui.TextWhite);
                L2Gui.Label(new Rect(area.x + 128, ry + 2, 100, 14), sc.Leader, L2Gui.TextGray);
                L2Gui.Label(new Rect(area.x + 232, ry + 2, 90, 14), sc.Ally, L2Gui.TextGray);
                // Only the defender list has a status column: Kind 1 is the owner, 3 approved, any
                // other value is shown as awaiting approval, and Kind 2 is tinted orange.
                if (_tab == 1)
                {
                    string tag = sc.Kind == 1 ? "城主" : sc.Kind == 3 ? "已批准" : "等批准";
                    L2Gui.Label(new Rect(area.x + 326, ry + 2, 50, 14), tag,
                        sc.Kind == 2 ? new Color(1f, 0.8f, 0.4f) : L2Gui.TextWhite);
                    // The approve and revoke buttons share one rect, but they need Kind 2 and Kind
                    // 3 respectively, so at most one appears per row.
                    if (g.IamOwnerLeader && sc.Kind == 2 && L2Gui.Button(new Rect(area.xMax - 40, ry, 38, 17), "批准"))
                        OnApprove?.Invoke(g.CastleId, sc.ClanId, true);
                    if (g.IamOwnerLeader && sc.Kind == 3 && L2Gui.Button(new Rect(area.xMax - 40, ry, 38, 17), "撤销"))
                        OnApprove?.Invoke(g.CastleId, sc.ClanId, false);
                }
            }
            // The empty-list message is drawn inside the empty panel.
            if (list.Count == 0) L2Gui.Label(new Rect(area.x + 4, area.y + 4, 300, 14), "还没有血盟报名", L2Gui.TextGray);

            float fy = c.yMax - 28;
            if (L2Gui.Button(new Rect(c.x, fy, 90, 26), "报名攻方")) OnJoin?.Invoke(g.CastleId, true, true);
            if (L2Gui.Button(new Rect(c.x + 94, fy, 90, 26), "报名守方")) OnJoin?.Invoke(g.CastleId, false, true);
            // Cancel sends the side of the tab in view: attacker when _tab is 0, defender
            // otherwise.
            if (L2Gui.Button(new Rect(c.x + 188, fy, 90, 26), "取消报名")) OnJoin?.Invoke(g.CastleId, _tab == 0, false);
            if (L2Gui.Button(new Rect(c.xMax - 70, fy, 68, 26), "关闭")) g.InfoOpen = false;
        }

        /// <summary>城堡一览：城主血盟、税率、攻城时间。</summary>
        public void DrawCastles(SiegeState g)
        {
            CastlesRect = Rect.zero;
            if (g == null || !g.CastlesOpen) return;
            var r = Box("城堡一览", "城堡资讯", 420, 260, out var c, out var close, out CastlesRect);
            if (close) { g.CastlesOpen = false; return; }
            string[] head = { "城堡", "城主血盟", "税率", "攻城时间" };
            // Column x offsets; each label width stays under the gap to the next column.
            float[] colX = { 0, 100, 230, 290 };
            for (int i = 0; i < head.Length; i++)
                L2Gui.Label(new Rect(c.x + colX[i], c.y, 120, 14), head[i], L2Gui.TextGold);
            float y = c.y + 18;
            // There is no row limit here; every castle is drawn at 17-unit steps.
            foreach (var castle in g.Castles)
            {
                L2Gui.Label(new Rect(c.x + colX[0], y, 98, 14), SiegeState.Castle(castle.Id), L2Gui.TextWhite);
                L2Gui.Label(new Rect(c.x + colX[1], y, 128, 14), castle.Owner != "" ? castle.Owner : "无", L2Gui.TextWhite);
                L2Gui.Label(new Rect(c.x + colX[2], y, 58, 14), castle.Tax + "%", L2Gui.TextWhite);
                // Castles with no siege time get Time's placeholder.
                L2Gui.Label(new Rect(c.x + colX[3], y, 120, 14), Time(castle.SiegeTime), L2Gui.TextWhite);
                y += 17;
            }
            if (L2Gui.Button(new Rect(c.xMax - 70, c.yMax - 28, 68, 26), "关闭")) g.CastlesOpen = false;
        }

        /// <summary>要塞一览：列表 + 所在要塞的营房条；点行触发 OnFortMap。</summary>
        public void DrawForts(SiegeState g)
        {
            FortsRect = Rect.zero;
            if (g == null || !g.FortsOpen) return;
            var r = Box("要塞一览", "要塞资讯", 420, 420, out var c, out var close, out FortsRect);
            if (close) { g.FortsOpen = false; return; }
            string[] head = { "要塞", "城主血盟", "状态", "占领" };
            float[] colX = { 0, 140, 260, 320 };
            for (int i = 0; i < head.Length; i++)
                L2Gui.Label(new Rect(c.x + colX[i], c.y, 120, 14), head[i], L2Gui.TextGold);
            float y = c.y + 18;
            foreach (var f in g.Forts)
            {
                // Stops before a row would enter the bottom 70 units, which hold the barracks
                // strip and the close button.
                if (y > c.yMax - 70) break;
                var rr = new Rect(c.x, y, c.width, 16);
                // Highlights the row of the currently selected fort.
                if (f.Id == g.FortId) L2Gui.Fill(rr, new Color(0.35f, 0.3f, 0.18f, 0.4f));
                L2Gui.Label(new Rect(c.x + colX[0], y, 138, 14), SiegeState.Fort(f.Id), L2Gui.TextWhite);
                L2Gui.Label(new Rect(c.x + colX[1], y, 118, 14), f.Owner != "" ? f.Owner : "无", L2Gui.TextWhite);
                L2Gui.Label(new Rect(c.x + colX[2], y, 68, 14), f.InSiege ? "攻城中" : "和平",
                    f.InSiege ? new Color(1f, 0.5f, 0.45f) : L2Gui.TextGray);
                // Integer division by 3600 truncates, so 7199 seconds shows as 1 hour.
                L2Gui.Label(new Rect(c.x + colX[3], y, 120, 14), f.OwnedSec > 0 ? (f.OwnedSec / 3600) + " 小时" : "—", L2Gui.TextWhite);
                // The hit test uses the row's screen-space rect, so a click anywhere across the
                // row sends that fort's Id.
                if (L2Gui.Hit(L2Gui.Scr(rr), false)) OnFortMap?.Invoke(f.Id);
                y += 17;
            }

            // The strip needs both a selected fort (non-zero FortId) and barracks data.
            if (g.FortId != 0 && g.Barracks.Count > 0)
            {
                float by = c.yMax - 48;
                L2Gui.Label(new Rect(c.x, by, 300, 14), SiegeState.Fort(g.FortId) + " 营房" + (g.FortInSiege ? "（攻城中）" : ""), L2Gui.TextGray);
                for (int i = 0; i < g.Barracks.Count; i++)
                {
                    // Cells are 42 wide at 46-unit steps and are labelled by their 1-based index
                    // unless broken.
                    var rr = new Rect(c.x + i * 46, by + 16, 42, 18);
                    // Any non-zero entry counts as broken and gets the red cell.
                    bool dead = g.Barracks[i] != 0;
                    L2Gui.Fill(rr, dead ? new Color(0.5f, 0.15f, 0.12f, 0.8f) : new Color(0.15f, 0.35f, 0.18f, 0.8f));
                    L2Gui.LabelCenter(rr, dead ? "已破" : "营房" + (i + 1), L2Gui.TextWhite);
                }
            }
            if (L2Gui.Button(new Rect(c.xMax - 70, c.yMax - 28, 68, 26), "关闭")) g.FortsOpen = false;
        }

        public void DrawDominion(SiegeState g)
        {
            DomRect = Rect.zero;
            if (g == null) return;
            // The war banner is checked before the DominionOpen return so it shows even while the
            // window is closed.
            if (g.DominionWar)
            {
                float sw = Screen.width / L2Gui.S;
                // Subtracting 80 turns a territory id into a castle id for the name lookup:
                // territory 81 gives castle 1.
                L2Gui.LabelCenter(new Rect(0, 52, sw, 16),
                    "领地战进行中（" + SiegeState.Castle(g.MyTerritory - 80) + "领地）", new Color(1f, 0.6f, 0.4f));
            }
            if (!g.DominionOpen) return;
            var r = Box("领地战", "领地战报名", 400, 300, out var c, out var close, out DomRect);
            if (close) { g.DominionOpen = false; return; }
            // Uses the same 80 offset as the banner, here applied to the territory shown in the
            // window.
            int cid = g.TerritoryId - 80;
            float y = c.y;
            L2Gui.Label(new Rect(c.x, y, 380, 14), SiegeState.Castle(cid) + "领地", L2Gui.TextGold);
            y += 18;
            L2Gui.Label(new Rect(c.x, y, 190, 14), "城主血盟：" + g.DomOwner, L2Gui.TextWhite);
            L2Gui.Label(new Rect(c.x + 195, y, 190, 14), "盟主：" + g.DomLeader, L2Gui.TextWhite);
            y += 16;
            L2Gui.Label(new Rect(c.x, y, 190, 14), "同盟：" + g.DomAlly, L2Gui.TextWhite);
            L2Gui.Label(new Rect(c.x + 195, y, 190, 14), "战争时间：" + Time(g.WarTime), L2Gui.TextGold);
            y += 16;
            L2Gui.Label(new Rect(c.x, y, 190, 14), "报名血盟：" + g.ClanReq, L2Gui.TextWhite);
            L2Gui.Label(new Rect(c.x + 195, y, 190, 14), "报名佣兵：" + g.MercReq, L2Gui.TextWhite);
            y += 22;
            L2Gui.Label(new Rect(c.x, y, 380, 14), "各领地守护物：", L2Gui.TextGray);
            y += 16;
            // Each entry is a territory id and its guardian count.
            foreach (var (id, n) in g.Territories)
            {
                L2Gui.Label(new Rect(c.x + 10, y, 360, 14), SiegeState.Castle(id - 80) + "领地　守护物 " + n + " 个", L2Gui.TextWhite);
                y += 15;
                // The check comes after drawing, so a row is drawn only if it starts at or above
                // yMax - 36, which keeps the list clear of the button row at yMax - 28.
                if (y > c.yMax - 36) break;
            }
            float by = c.yMax - 28;
            // Each button flips the current state: when registered it sends false (cancel),
            // otherwise true. The second argument is true for the clan button and false for the
            // mercenary one.
            if (L2Gui.Button(new Rect(c.x, by, 100, 26), g.MyClanReg ? "取消血盟报名" : "血盟报名")) OnJoinDominion?.Invoke(g.TerritoryId, true, !g.MyClanReg);
            if (L2Gui.Button(new Rect(c.x + 104, by, 100, 26), g.MyMercReg ? "取消佣兵报名" : "佣兵报名")) OnJoinDominion?.Invoke(g.TerritoryId, false, !g.MyMercReg);
            if (L2Gui.Button(new Rect(c.xMax - 70, by, 68, 26), "关闭")) g.DominionOpen = false;
        }
    }
}
