/*
 * Draws four immediate-mode Olympiad panels from an OlympiadState each time it is called: a
 * fighter HUD with an observer control bar, a match list, a match result panel and a hero list.
 * Each Draw method first zeroes its public rect and returns when the state is null or its mode or
 * open flag is off, then stores the screen bounds it drew. Closing a panel writes false back into
 * the state's open flag. Button and row clicks are reported through the OnMatchList, OnEndObserve
 * and OnWatch delegates. Class names, icon names and the local player id come from injected
 * functions that default to empty strings and 0.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using L2.UI.Common;
using L2.State.Olympiad;

namespace L2.UI.Windows
{
    /// <summary>
    /// Olympiad 的几块界面：观战中的选手条与观战控制浮条、比赛清单、
    /// 比赛结果面板、英雄名单。
    /// </summary>
    public sealed class OlympiadWnd
    {
        /// <summary>
        /// Screen-space bounds of what the matching Draw method drew on its last call, or Rect.zero
        /// when it drew nothing.
        /// </summary>
        public Rect HudRect, CtrlRect, ListRect, ResultRect, HeroRect;
        public Action OnMatchList; public Action OnEndObserve;
        public Action<int> OnWatch;
        public Func<int, string> ClassName = _ => "";
        public Func<int, string> SkillIcon = _ => "";
        public Func<int> MyId = () => 0;
        /// <summary>
        /// Indexed by OlyMatch.Kind; a Kind of -1 is handled separately as a team match, and other
        /// values outside 0..2 show blank.
        /// </summary>
        static readonly string[] Kinds = { "", "不分职业", "分职业" };

        // ---------- 观战中的职业/HP/CP/BUFF 条（__OlyHud，OlympiadHud.as） ----------
        public void DrawHud(OlympiadState o)
        {
            // Reset before the early return so that a call with no HUD leaves both rects empty.
            HudRect = Rect.zero; CtrlRect = Rect.zero;
            if (o == null || o.Mode == 0) return;
            // Layout works in unscaled GUI units: the screen width is divided by L2Gui.S here, and
            // L2Gui.Scr is used when handing rects out.
            float sw = Screen.width / L2Gui.S;
            int me = MyId();
            int n = 0;
            foreach (OlyFighter f in o.Fighters.Values)
            {
                // A fighter whose ObjectId equals MyId() is skipped and does not advance n.
                if (f.ObjectId == me) continue;                 // 自己不显示自己
                // In mode 3, side 1 sits at sw/2-180 and the other side at sw/2+11, one frame per
                // side. Otherwise frames step right by 175 per drawn fighter from sw/2-84; with
                // sw=1000 the second fighter (n=1) lands at x=591.
                float x = o.Mode == 3 ? (f.Side == 1 ? sw / 2f - 180f : sw / 2f + 11f) : sw / 2f - 84f + n * 175;
                Rect r = new Rect(x, 4, 169, 44);               // width=169 height=44，with_border
                L2Gui.SmallFrame(r);
                Color nameC = f.Side == 1 ? new Color(0.55f, 0.75f, 1f) : new Color(1f, 0.55f, 0.5f);
                string cn = ClassName(f.ClassId);
                L2Gui.Label(new Rect(r.x + 5, r.y + 3, r.width - 10, 13), f.Name + (cn != "" ? "  " + cn : ""), nameC);
                // Math.Max(1, …) keeps the gauge maximum nonzero when MaxCp or MaxHp is 0.
                L2Gui.Gauge(new Rect(r.x + 5, r.y + 18, r.width - 10, 10), "CP", f.Cp, Math.Max(1, f.MaxCp), f.Cp + "/" + f.MaxCp);
                L2Gui.Gauge(new Rect(r.x + 5, r.y + 30, r.width - 10, 10), "HP", f.Hp, Math.Max(1, f.MaxHp), f.Hp + "/" + f.MaxHp);
                int bi = 0;
                foreach ((int sid, int lv, int left) in f.Buffs)
                {
                    // Only the first 8 buffs are drawn, 21 units apart in a row just below the
                    // frame.
                    if (bi >= 8) break;
                    Rect b = new Rect(r.x + bi * 21, r.yMax + 2, 20, 20);
                    Texture2D ico = UiTex.Get(SkillIcon(sid));
                    if (ico != null) GUI.DrawTexture(L2Gui.Scr(b), ico, ScaleMode.StretchToFill, true);
                    else L2Gui.Fill(b, new Color(0.2f, 0.2f, 0.25f, 0.8f));
                    L2Gui.TipSource(b, "技能 " + sid + " Lv" + lv, new[] { "剩 " + left + " 秒" });
                    bi++;
                }
                // The first fighter sets HudRect from its frame plus 24 units of height for the
                // buff row. Later fighters widen it only horizontally, scaling by L2Gui.S, and
                // keep the first frame's top and bottom.
                HudRect = HudRect.width == 0 ? L2Gui.Scr(new Rect(r.x, r.y, r.width, r.height + 24)) :
                    Rect.MinMaxRect(Mathf.Min(HudRect.xMin, r.x * L2Gui.S), HudRect.yMin, Mathf.Max(HudRect.xMax, r.xMax * L2Gui.S), HudRect.yMax);
                n++;
            }
            // 比赛结束那一会（4 秒）
            if (o.MatchEnded && (DateTime.UtcNow - o.EndAt).TotalSeconds < 4)
                L2Gui.LabelCenter(new Rect(0, 80, sw, 20), "比赛结束", L2Gui.TextGold);
            // 观战控制器：标题 + 比赛清单 + 退出
            if (o.Mode == 3)
            {
                // Control bar, 118 units wide, placed 10 units from the right screen edge.
                Rect c = new Rect(sw - 118 - 10, 60, 118, 86);
                L2Gui.Fill(c, new Color(0.07f, 0.07f, 0.08f, 0.92f));
                L2Gui.SmallFrame(c);
                L2Gui.LabelCenter(new Rect(c.x, c.y + 4, c.width, 14), "观战中", L2Gui.TextGold);
                if (L2Gui.Button(new Rect(c.x + 8, c.y + 22, c.width - 16, 26), "比赛清单")) OnMatchList?.Invoke();
                if (L2Gui.Button(new Rect(c.x + 8, c.y + 52, c.width - 16, 26), "退出观战")) OnEndObserve?.Invoke();
                CtrlRect = L2Gui.Scr(c);
            }
        }

        // ---------- 比赛清单（__OlyMatchListWnd，_olympiadMatchList.swf） ----------
        public void DrawList(OlympiadState o)
        {
            ListRect = Rect.zero;
            if (o == null || !o.ListOpen) return;
            float sw = Screen.width / L2Gui.S, sh = Screen.height / L2Gui.S;
            // Place gives the window rect, the fill covers it inset by 3, and Window returns the
            // content rect c plus a close flag.
            Rect p = L2Gui.Place("奥林匹亚比赛", new Rect((sw - 420) / 2, (sh - 320) / 2, 420, 320)); L2Gui.Fill((new Rect(p.x + 3, p.y + 3, p.width - 6, p.height - 6)), new Color(0.07f, 0.07f, 0.08f, 1f)); Rect c = L2Gui.Window(p, "奥林匹亚比赛清单", out bool close);
            ListRect = L2Gui.Scr(p);
            // ListRect is already set, so the frame that closes the window still reports its
            // bounds.
            if (close) { o.ListOpen = false; return; }
            // 列头
            float[] x = { 0, 50, 130, 200, 310 };
            string[] h = { "场地", "种类", "状态", "选手 1", "选手 2" };
            for (int i = 0; i < h.Length; i++) L2Gui.Label(new Rect(c.x + x[i], c.y, 100, 14), h[i], L2Gui.TextGray);
            float y = c.y + 18;
            if (o.Matches.Count == 0) L2Gui.Label(new Rect(c.x, y, 300, 14), "现在没有比赛", L2Gui.TextGray);
            foreach (OlyMatch m in o.Matches)
            {
                // Rows stop once they would reach the bottom 36 units kept for the footer. There
                // is no scrolling, so any later matches are not shown.
                if (y > c.yMax - 36) break;
                Rect row = new Rect(c.x, y, c.width, 18);
                if (m.State == 2) L2Gui.Fill(row, new Color(0.35f, 0.15f, 0.1f, 0.35f));
                // Stadium is stored 0-based and shown 1-based; OnWatch still receives the 0-based
                // value.
                L2Gui.Label(new Rect(c.x + x[0], y + 2, 50, 14), (m.Stadium + 1).ToString(), L2Gui.TextWhite);
                L2Gui.Label(new Rect(c.x + x[1], y + 2, 80, 14), m.Kind == -1 ? "队伍" : m.Kind >= 0 && m.Kind < Kinds.Length ? Kinds[m.Kind] : "", L2Gui.TextWhite);
                L2Gui.Label(new Rect(c.x + x[2], y + 2, 70, 14), m.State == 2 ? "进行中" : "等待中", m.State == 2 ? new Color(1f, 0.55f, 0.45f) : L2Gui.TextGray);
                L2Gui.Label(new Rect(c.x + x[3], y + 2, 110, 14), m.P1, L2Gui.TextWhite);
                L2Gui.Label(new Rect(c.x + x[4], y + 2, 110, 14), m.P2, L2Gui.TextWhite);
                // row 左键 = 去那一场观战
                if (L2Gui.Hit(L2Gui.Scr(row))) OnWatch?.Invoke(m.Stadium);
                y += 20;
            }
            L2Gui.Label(new Rect(c.x, c.yMax - 30, 250, 14), "点一列＝去那一场观战", L2Gui.TextGray);
            if (L2Gui.Button(new Rect(c.xMax - 90, c.yMax - 28, 88, 26), "关闭")) o.ListOpen = false;
        }

        // ---------- 比赛结果（__OlyMatchResultWnd，_olympiadmatchresult.swf） ----------
        public void DrawResult(OlympiadState o)
        {
            ResultRect = Rect.zero;
            if (o == null || !o.ResultOpen) return;
            float sw = Screen.width / L2Gui.S, sh = Screen.height / L2Gui.S;
            Rect p = L2Gui.Place("奥林匹亚结果", new Rect((sw - 480) / 2, (sh - 300) / 2, 480, 300)); L2Gui.Fill((new Rect(p.x + 3, p.y + 3, p.width - 6, p.height - 6)), new Color(0.07f, 0.07f, 0.08f, 1f)); Rect c = L2Gui.Window(p, "比赛结果", out bool close);
            ResultRect = L2Gui.Scr(p);
            if (close) { o.ResultOpen = false; return; }
            // The title shows either the tie text or the Winner string; the two tables below
            // change their captions the same way.
            L2Gui.LabelCenter(new Rect(c.x, c.y, c.width, 16),
                o.Tie ? "平手" : "胜利：" + o.Winner, L2Gui.TextGold);
            float y = c.y + 22;
            // Table returns the y just below its last row, so the losers' table starts 6 units
            // under the winners' table.
            y = Table(c, y, o.Tie ? "一方" : "胜方", o.Winners, new Color(0.55f, 0.85f, 0.55f));
            y = Table(c, y + 6, o.Tie ? "另一方" : "败方", o.Losers, new Color(1f, 0.55f, 0.5f));
            if (L2Gui.Button(new Rect(c.xMax - 90, c.yMax - 28, 88, 26), "确定")) o.ResultOpen = false;
        }
        /// <summary>
        /// Draws a coloured title, a header row and one 16-unit row per entry starting at y, then
        /// returns the next free y. An empty list still draws its title and header.
        /// </summary>
        float Table(Rect c, float y, string title, List<OlyResultRow> rows, Color tc)
        {
            L2Gui.Label(new Rect(c.x, y, 100, 14), title, tc); y += 16;
            float[] x = { 0, 110, 210, 300, 360, 410 };
            string[] h = { "名字", "血盟", "职业", "伤害", "积分", "增减" };
            for (int i = 0; i < h.Length; i++) L2Gui.Label(new Rect(c.x + x[i], y, 100, 14), h[i], L2Gui.TextGray);
            y += 16;
            foreach (OlyResultRow r in rows)
            {
                L2Gui.Label(new Rect(c.x + x[0], y, 108, 14), r.Name, L2Gui.TextWhite);
                L2Gui.Label(new Rect(c.x + x[1], y, 98, 14), r.Clan, L2Gui.TextWhite);
                L2Gui.Label(new Rect(c.x + x[2], y, 88, 14), ClassName(r.ClassId), L2Gui.TextWhite);
                L2Gui.Label(new Rect(c.x + x[3], y, 58, 14), r.Damage.ToString(), L2Gui.TextWhite);
                L2Gui.Label(new Rect(c.x + x[4], y, 48, 14), r.Points.ToString(), L2Gui.TextWhite);
                // A positive Diff gets a "+", zero shows plainly in green, and a negative value
                // prints its own minus in red.
                L2Gui.Label(new Rect(c.x + x[5], y, 48, 14), (r.Diff > 0 ? "+" : "") + r.Diff, r.Diff >= 0 ? new Color(0.55f, 0.85f, 0.55f) : new Color(1f, 0.55f, 0.5f));
                y += 16;
            }
            return y;
        }

        // ---------- 英雄名单（_heroTowerWnd.swf，OlympiadHeroList.cpp） ----------
        int _hrow;
        /// <summary>
        /// Pages through o.Heroes using the _hrow field as the index of the first visible hero.
        /// Because _hrow is kept between calls, the scroll position survives across frames.
        /// </summary>
        public void DrawHeroes(OlympiadState o)
        {
            HeroRect = Rect.zero;
            if (o == null || !o.HeroOpen) return;
            float sw = Screen.width / L2Gui.S, sh = Screen.height / L2Gui.S;
            Rect p = L2Gui.Place("英雄名单", L2Gui.TopPos("HeroTowerWnd", 601, 325,
                new Rect((sw - 601) / 2, (sh - 325) / 2, 601, 325))); L2Gui.Fill((new Rect(p.x + 3, p.y + 3, p.width - 6, p.height - 6)), new Color(0.07f, 0.07f, 0.08f, 1f)); Rect c = L2Gui.Window(p, "英雄名单", out bool close);
            HeroRect = L2Gui.Scr(p);
            if (close) { o.HeroOpen = false; return; }
            // 列头 名字 职业 血盟 同盟 次数
            float[] x = { 0, 130, 250, 380, 510 };
            string[] h = { "名字", "职业", "血盟", "同盟", "次数" };
            for (int i = 0; i < h.Length; i++) L2Gui.Label(new Rect(c.x + x[i], c.y, 120, 14), h[i], L2Gui.TextGold);
            // Visible row count, with 50 units reserved for the header and buttons; a content
            // height of 290 gives (290-50)/18 = 13 rows.
            int rows = (int)((c.height - 50) / 18);
            // Clamped on every call so the last page is full and the position stays valid if the
            // list shrinks; 20 heroes with 13 rows gives at most 7.
            _hrow = Mathf.Clamp(_hrow, 0, Mathf.Max(0, o.Heroes.Count - rows));
            float y = c.y + 18;
            if (o.Heroes.Count == 0) L2Gui.Label(new Rect(c.x, y, 300, 14), "现在没有英雄", L2Gui.TextGray);
            for (int i = 0; i < rows && _hrow + i < o.Heroes.Count; i++)
            {
                HeroRow r = o.Heroes[_hrow + i];
                // Even rows get a faint background stripe.
                if (i % 2 == 0) L2Gui.Fill(new Rect(c.x, y, c.width, 18), new Color(1, 1, 1, 0.04f));
                L2Gui.Label(new Rect(c.x + x[0], y + 2, 125, 14), r.Name, new Color(0.85f, 0.7f, 1f));
                L2Gui.Label(new Rect(c.x + x[1], y + 2, 115, 14), ClassName(r.ClassId), L2Gui.TextWhite);
                L2Gui.Label(new Rect(c.x + x[2], y + 2, 125, 14), r.Clan, L2Gui.TextWhite);
                L2Gui.Label(new Rect(c.x + x[3], y + 2, 125, 14), r.Ally, L2Gui.TextWhite);
                L2Gui.Label(new Rect(c.x + x[4], y + 2, 60, 14), r.Count.ToString(), L2Gui.TextWhite);
                y += 18;
            }
            if (o.Heroes.Count > rows)
            {
                // Paging moves by rows-1, so one row stays visible across a page turn.
                if (L2Gui.Button(new Rect(c.x, c.yMax - 28, 40, 26), "▲")) _hrow = Mathf.Max(0, _hrow - rows + 1);
                // Not clamped here; the next call's clamp catches overshoot, so with 13 rows and
                // 20 heroes, 0 becomes 12 and is then held at 7.
                if (L2Gui.Button(new Rect(c.x + 44, c.yMax - 28, 40, 26), "▼")) _hrow += rows - 1;
            }
            if (L2Gui.Button(new Rect(c.xMax - 90, c.yMax - 28, 88, 26), "关闭")) o.HeroOpen = false;
        }
    }
}
