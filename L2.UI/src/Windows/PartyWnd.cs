/*
 * Draws the always-on party window: Draw first draws the own effect icons, then, only when Open,
 * the member list and below it the own summon block. DrawMembers returns the y at which DrawPet
 * starts. Clicks go out through OnSelect and OnPetClick. Effect names, icons and penalty entries
 * come from the replaceable delegates. The three screen rects are rebuilt on every call.
 */
using System;
using System.Collections.Generic;
using L2.Data.L2text;
using L2.State.Party;
using L2.State.Pets;
using L2.State.Skills;
using L2.UI.Common;
using UnityEngine;

namespace L2.UI.Windows
{
    /// <summary>
    /// 常驻的队伍栏（底座面板「队伍」）：左边一列队员（名字 + CP/HP/MP 条，队员的召唤兽挂在下面），
    /// 自己的召唤兽一块，状态框右边一排自己的技能效果（增益/减益 + 负重等惩罚）。
    /// </summary>
    public sealed class PartyWnd
    {
        /// <summary>
        /// Open hides only the member list and the summon block; the effect icons are drawn either
        /// way.
        /// </summary>
        public bool Open = true;
        /// <summary>队员列表、召唤兽块、技能效果块各自的屏幕区域（没画就是零）</summary>
        public Rect ScreenRect, PetRect, BuffRect;
        /// <summary>点队员（或队员的召唤兽）= 它的物件 ID；点自己召唤兽的体力条 = 负的召唤兽物件 ID</summary>
        public Action<int> OnSelect;
        /// <summary>点自己召唤兽的名字（头像）</summary>
        public Action OnPetClick;
        /// <summary>负重/武器/防具/死亡惩罚：(技能 ID, 等级)，排在技能效果的最后</summary>
        public Func<List<(int, int)>> Penalties = () => new List<(int, int)>();
        /// <summary>
        /// When this returns an empty name, the effect cell shows "?" and its tip shows the skill
        /// id instead.
        /// </summary>
        public Func<int, string> SkillName = _ => "";
        public Func<int, string> SkillIcon = _ => "";

        /// <summary>
        /// W is the design width of both blocks. RowH is one member row: a name line plus three 9
        /// px gauges. PetH is the extra height a member's summon line adds.
        /// </summary>
        const float W = 150f, RowH = 46f, PetH = 16f;

        /// <summary>The pet's own name, or its NPC's name when it has none.</summary>
        public static string PetName(PetInfo p)
        {
            // The name falls back in order: the pet's own name, then its NPC name, then a generic
            // label.
            if (p == null) return "";
            if (!string.IsNullOrEmpty(p.Name)) return p.Name;
            string n = Names.Npc(p.NpcId);
            return n != "" ? n : "召唤兽";
        }

        public void Draw(PartyState party, PetState pet, SkillState skills)
        {
            // Reset first, so a block skipped this frame (closed, no members, no pet) reports a
            // zero rect instead of last frame's.
            ScreenRect = PetRect = BuffRect = Rect.zero;
            DrawBuffs(skills);
            if (!Open) return;
            float y = DrawMembers(party);
            DrawPet(pet, y);
        }

        // Returns the design y just below the member list, where the own summon's block goes.
        float DrawMembers(PartyState party)
        {
            // With no members the summon block starts right at this top.
            float top = 94f;
            if (party == null || party.Members.Count == 0) return top;
            float h = 4f;
            // Height example: two members, one of them with a summon, gives 4 + 46 + 16 + 46 =
            // 112.
            foreach (PartyMember m in party.Members) h += RowH + (m.PetObjectId != 0 ? PetH : 0f);
            var box = L2Gui.Movable("队伍", L2Gui.TopPos("PartyWnd", W, h, new Rect(6, top, W, h)), 18);
            L2Gui.SmallFrame(box);
            L2Gui.Strip(new Rect(box.x + 1, box.y + 1, 18 - 6, box.height - 2));
            // x and w leave room for the 18 px strip margin and 4 px on the right; a 150 px wide
            // box gives w = 128.
            float y = box.y + 3f, x = box.x + 18f, w = box.width - 18f - 4f;
            foreach (PartyMember m in party.Members)
            {
                var row = new Rect(x, y, w, RowH - 2f);
                // The leader's name is drawn in gold.
                bool lead = m.ObjectId == party.LeaderId;
                L2Gui.Label(new Rect(x + 2f, y, w - 24f, 14f), m.Name, lead ? L2Gui.TextGold : L2Gui.TextWhite);
                L2Gui.Value(new Rect(x, y, w - 2f, 14f), m.Level > 0 ? "Lv" + m.Level : "");
                L2Gui.Gauge(new Rect(x, y + 15f, w, 9f), "CP", m.Cp, m.MaxCp, "");
                L2Gui.Gauge(new Rect(x, y + 24f, w, 9f), "HP", m.Hp, m.MaxHp, "");
                L2Gui.Gauge(new Rect(x, y + 33f, w, 9f), "MP", m.Mp, m.MaxMp, "");
                // The click test takes screen coordinates, so the design rect goes through Scr
                // first.
                if (L2Gui.Hit(L2Gui.Scr(row))) OnSelect?.Invoke(m.ObjectId);
                y += RowH;
                if (m.PetObjectId == 0) continue;
                // The member's summon: one indented line with its name over a thin HP gauge.
                var pr = new Rect(x + 10f, y, w - 10f, PetH - 2f);
                L2Gui.Gauge(new Rect(pr.x, pr.y + 9f, pr.width, 5f), "HP", m.PetHp, m.PetMaxHp, "");
                L2Gui.Label(new Rect(pr.x + 2f, pr.y - 1f, pr.width, 11f), m.PetName != "" ? m.PetName : Names.Npc(m.PetNpcId), L2Gui.TextGray);
                if (L2Gui.Hit(L2Gui.Scr(pr))) OnSelect?.Invoke(m.PetObjectId);
                y += PetH;
            }
            ScreenRect = L2Gui.Scr(box);
            // The 4 px gap separates the member list from the summon block below it.
            return box.yMax + 4f;
        }

        void DrawPet(PetState pet, float y)
        {
            PetInfo p = pet?.Pet;
            if (p == null) return;
            var box = L2Gui.Movable("队伍.召唤兽", new Rect(6, y, W, 44f), 18);
            L2Gui.SmallFrame(box);
            L2Gui.Strip(new Rect(box.x + 1, box.y + 1, 18 - 6, box.height - 2));
            float x = box.x + 18f, w = box.width - 18f - 4f;
            var name = new Rect(x + 2f, box.y + 3f, w - 2f, 14f);
            L2Gui.Label(name, PetName(p), p.Dead ? L2Gui.TextGray : L2Gui.TextWhite);
            L2Gui.Value(new Rect(x, box.y + 3f, w - 2f, 14f), "Lv" + p.Level);
            var bars = new Rect(x, box.y + 19f, w, 20f);
            L2Gui.Gauge(new Rect(x, bars.y, w, 10f), "HP", p.Hp, p.MaxHp, "");
            L2Gui.Gauge(new Rect(x, bars.y + 10f, w, 10f), "MP", p.Mp, p.MaxMp, "");
            if (L2Gui.Hit(L2Gui.Scr(name))) OnPetClick?.Invoke();
            // Negating the id lets the handler tell a click on the own summon's bars apart from a
            // member or member-summon click.
            if (L2Gui.Hit(L2Gui.Scr(bars))) OnSelect?.Invoke(-p.ObjectId);
            PetRect = L2Gui.Scr(box);
        }

        // The own effects: 20 px icons, 12 to a row, right of the status frame; each tip gives the
        // name, level and time left.
        void DrawBuffs(SkillState skills)
        {
            var cells = new List<(int id, int lv, string left)>();
            if (skills != null)
                foreach (SkillState.Buff b in skills.Buffs)
                {
                    // Time left example: 150 s gives "2 分", 45.7 s gives "45 秒", and an effect
                    // past its end gives "0 秒".
                    double s = (b.End - DateTime.UtcNow).TotalSeconds;
                    cells.Add((b.Id, b.Level, b.Forever ? "" : s >= 60 ? (int)(s / 60) + " 分" : Math.Max(0, (int)s) + " 秒"));
                }
            // Penalties go after all effects and carry no time left.
            foreach (var (id, lv) in Penalties()) cells.Add((id, lv, ""));
            if (cells.Count == 0) return;
            const int per = 12;
            // Ceiling division: 13 cells give 2 rows, with width min(13, 12) × 22 + 2 = 266 and
            // height 2 × 22 + 2 = 46.
            int rows = (cells.Count + per - 1) / per;
            float bw = Math.Min(cells.Count, per) * 22f + 2f, bh = rows * 22f + 2f;
            var area = L2Gui.TopPos("AbnormalStatusWnd", bw, bh, new Rect(190, 6, bw, bh));
            L2Gui.Fill(area, new Color(0f, 0f, 0f, 0.25f));
            for (int i = 0; i < cells.Count; i++)
            {
                var (id, lv, left) = cells[i];
                // Example: cell 13 lands in column 1 of row 1.
                var cell = new Rect(area.x + 2f + (i % per) * 22f, area.y + 2f + (i / per) * 22f, 20f, 20f);
                Texture2D t = UiTex.Get(SkillIcon(id));
                string nm = SkillName(id);
                if (t != null) L2Gui.ItemCell(cell, t, 0L, 0, false, false);
                else
                {
                    L2Gui.Fill(cell, new Color(0.18f, 0.16f, 0.12f, 0.9f));
                    L2Gui.Center(cell, nm != "" ? nm.Substring(0, 1) : "?", L2Gui.TextGold);
                }
                // Effects that last forever and penalties get a tip with no time-left line.
                L2Gui.TipSource(cell, (nm != "" ? nm : "技能 " + id) + " Lv" + lv, left != "" ? new[] { "剩余 " + left } : new string[0]);
            }
            BuffRect = L2Gui.Scr(area);
        }
    }
}
