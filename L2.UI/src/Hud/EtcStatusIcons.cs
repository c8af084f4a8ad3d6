/*
 * Draws a row of small temporary-status icons for an EtcStatus, left to right just below the Under
 * rectangle, in a fixed order: charges, souls, charm, danger, chat block. Each icon is the texture
 * returned for SkillIcon of its id, or a one-character gold glyph on a dark fill when no texture
 * comes back, with an optional count badge and a hover tip.
 */
using System;
using System.Collections.Generic;
using L2.State.Status;
using L2.UI.Common;
using UnityEngine;

namespace L2.UI.Hud
{
    /// <summary>状态框下方的临时状态图标（对应 EtcStatusWindow）。气力 / 魂魄 /
    /// 勇气 / 危险区 / 拒绝聊天。悬停看文字。</summary>
    public sealed class EtcStatusIcons
    {
        /// <summary>状态框在屏幕上的区域；图标从它下沿往右排</summary>
        public Rect Under;

        private const int IcoCharge = 50, IcoSoul = 467, IcoWeight = 4270,
            IcoWeapon = 6209, IcoArmor = 6213, IcoDeath = 5076, IcoCharm = 5041;

        /// <summary>数据 → 技能表图标（数据层不碰 sprite）</summary>
        public Func<int, string> SkillIcon = _ => "";

        public void Draw(EtcStatus e)
        {
            // Nothing is drawn until Under has been given a rectangle with positive width.
            if (e == null || Under.width <= 0f) return;

            var items = new List<(int ico, string ch, string title, string desc, int n)>();
            if (e.Charges > 0) items.Add((IcoCharge, "气", "气力", "第 " + e.Charges + " 阶段", e.Charges));
            if (e.Souls > 0) items.Add((IcoSoul, "魂", "灵魂", "已吸收 " + e.Souls + " 个", e.Souls));
            if (e.Charm) items.Add((IcoCharm, "勇", "勇气护身符", "攻城战场死亡时可原地复活", 0));
            // 这两个没有技能图标，画文字图标
            if (e.Danger) items.Add((0, "危", "危险区域", "", 0));
            if (e.ChatBlock) items.Add((0, "禁", "拒绝聊天", "", 0));
            if (items.Count == 0) return;

            // Under is divided by L2Gui.S before use, and the row starts 2 units below its bottom
            // edge.
            float x = Under.x / L2Gui.S, y = Under.yMax / L2Gui.S + 2f;
            foreach (var (ico, ch, title, desc, n) in items)
            {
                var cell = new Rect(x, y, 20f, 20f);
                Texture2D t = ico > 0 ? UiTex.Get(SkillIcon(ico)) : null;
                if (t != null) L2Gui.ItemCell(cell, t, 0L, 0, false, false);
                else
                {
                    L2Gui.Fill(cell, new Color(0.18f, 0.16f, 0.12f, 0.9f));
                    L2Gui.Center(cell, ch, L2Gui.TextGold);
                }
                // The badge shows only for counts above one: Charges = 3 puts 3 in the lower right
                // of the cell. Cells step 22 units, which leaves 2 between the 20-unit cells.
                if (n > 1) L2Gui.Center(new Rect(cell.x + 8f, cell.y + 10f, 14f, 10f), n.ToString(), L2Gui.TextWhite);
                L2Gui.TipSource(cell, title, new[] { desc });
                x += 22f;
            }
        }
    }
}
