/*
 * Draws a skill window on each IMGUI pass. It sorts the state's skills into category sections for
 * the active or the passive tab, then lays each section out as a foldable six-column grid inside a
 * clipped, scrollable panel. The host supplies names, icons, categories, cooldowns and tip lines
 * through delegates, and the window reports results back through OnPick, OnUse and OnEnchant.
 * Selection, scroll offset, drag tracking and folded sections persist between calls. Scroll runs
 * before the clipped drawing, so the offset is already clamped when the cells are placed.
 */
using System;
using System.Collections.Generic;
using L2.State.Skills;
using L2.UI.Common;
using UnityEngine;

namespace L2.UI.Windows {
    /// <summary>技能一览窗：主动/被动两页，按类别折叠分组，6 列图标格带冷却遮罩；悬停提示名称、等级与类型，选中后再点一次施放。</summary>
    public sealed class SkillWnd {
        /// <summary>
        /// Layout key passed to the L2Gui size, position and node lookups, so named nodes can
        /// override the built-in default geometry.
        /// </summary>
        private const string WN = "MagicSkillWnd";
        private const float Cell = 36f;
        private const int Cols = 6;
        /// <summary>
        /// Width of every section header and grid box, in clip-local units.
        /// </summary>
        private const float SecW = 221f;
        private const float NameH = 20f;
        private const float SecGap = 4f;

        /// <summary>
        /// When false, Draw returns at once and leaves ScreenRect at zero; the window's close
        /// button sets it back to false.
        /// </summary>
        public bool Open;
        // 本轮绘制后得到的屏幕矩形（0 宽=未打开）。
        public Rect ScreenRect;
        /// <summary>3 秒内再次点击同一非被动技能即施放。</summary>
        public Action<SkillEntry> OnUse;
        /// <summary>首次点击非被动技能时回调；被动不回调。</summary>
        public Action<SkillEntry> OnPick;
        /// <summary>按钮：技能强化。</summary>
        public Action<SkillEntry> OnEnchant;
        /// <summary>技能名（按编号）。</summary>
        public System.Func<int, string> Name = _ => "";

        /// <summary>
        /// Returns a texture key that is handed to UiTex.Get for the cell icon and the drag
        /// payload.
        /// </summary>
        public System.Func<int, string> Icon = _ => "";

        public System.Func<int, int> Magic = _ => 0; // 1 魔法 3 歌舞 0 物理

        // 技能类别编号；-1 无
        public System.Func<int, int> Oper = _ => -1;

        /// <summary>
        /// Together these give the cooldown overlay fraction left/total, clamped to 0..1; for
        /// example, 3 left of 12 gives 0.25, and a total of 0 with time still left draws a full
        /// overlay.
        /// </summary>
        public System.Func<int, float> CooldownLeft = _ => 0f;
        public System.Func<int, float> CooldownTotal = _ => 0f;
        /// <summary>
        /// 0 means the active tab and 1 the passive tab; switching tabs resets the scroll to the
        /// top.
        /// </summary>
        private int _tab;
        /// <summary>
        /// Skill id of the current selection; 0 means nothing is selected, which hides the footer
        /// label.
        /// </summary>
        private int _sel;
        private float _selTime;
        private float _scroll;
        /// <summary>
        /// -1 means no press is being tracked; a mouse-down inside the view records its y here.
        /// </summary>
        private float _dragY = -1f;
        private bool _dragged;
        /// <summary>
        /// Keyed by section title alone, so the item-skill title, which both tabs share, folds or
        /// unfolds on both tabs together.
        /// </summary>
        private readonly HashSet<string> _folded = new HashSet<string>();
        /// <summary>
        /// Returns extra tip lines for an id and level; null adds nothing.
        /// </summary>
        public Func<int, int, string[]> TipInfo = (_, _) => null;

        public int SelectedId => _sel;

        public void Draw(SkillState st) {
            ScreenRect = Rect.zero;
            if (!Open || st == null) return;
            // Default size is 260×510, placed at (9,150) unless the layout supplies its own
            // values.
            var size = L2Gui.TopSize(WN, new Vector2(260, 510));
            var area = L2Gui.Place("技能", L2Gui.TopPos(WN, size.x, size.y, new Rect(9f, 150f, size.x, size.y)));
            // 找不到组件节点即退回窗内默认几何
            Rect P(string op, Rect def) { var n = L2Gui.L(WN, op, area); return n.width > 0 ? n : new Rect(area.x + def.x, area.y + def.y, def.width, def.height); }
            L2Gui.Fill(new Rect(area.x + 3, area.y + 3, area.width - 6, area.height - 6), new Color(0.07f, 0.07f, 0.08f, 1f));
            L2Gui.Window(area, "技能", out var close);
            // Returning here leaves ScreenRect zero for the frame in which the window closes.
            if (close) { Open = false; return; }
            ScreenRect = L2Gui.Scr(area);
            L2Gui.Nine(P("TexTabBg", new Rect(0, 31, 258, 445)), "tab.Tab_DF_bg", 8f); // 标签区板
            var tabs = P("TabCtrl", new Rect(8, 31, 156, 23));
            float tw = tabs.width / 2;
            if (L2Gui.Tab(new Rect(tabs.x, tabs.y, tw, tabs.height), "主动", _tab == 0)) {
                _tab = 0;
                _scroll = 0;
            }

            if (L2Gui.Tab(new Rect(tabs.x + tw, tabs.y, tw, tabs.height), "被动", _tab == 1)) {
                _tab = 1;
                _scroll = 0;
            }

            var lib = P("TexTabBgLine", new Rect(164, 31, 90, 54));
            L2Gui.Tex(new Rect(lib.x, lib.y, lib.width, 32), "tab.Tab_DF_Bg_line"); // 右侧标签条

            // 列表所在的分组面板
            var grp = P("Texgroupbox", new Rect(6, 58, 245, 411)); L2Gui.Nine(grp, "GroupBox.GroupBox_DF", 3f);
            // 按类别折叠的分组，点击组头展开/收起
            var secs = new List<(string, List<SkillEntry>)>();
            if (_tab == 0) { // 主动：物理/魔法/强化/弱化/道具/其他
                var phy = new List<SkillEntry>(); var mag = new List<SkillEntry>(); var str = new List<SkillEntry>(); var wk = new List<SkillEntry>();
                var item = new List<SkillEntry>(); var other = new List<SkillEntry>();
                foreach (var k in st.Skills) {
                    if (k.Passive) continue;
                    int oper = Oper(k.Id);
                    // The item test runs before any category test, so an id in [2000,4000) lands
                    // in the item section whatever Oper returns; for example, id 2500 with Oper 1
                    // is still an item skill.
                    if (oper == 5 || k.Id >= 2000 && k.Id < 4000) { item.Add(k); continue; } // 道具技能
                    // Without a category, only Magic==1 goes to magic; songs (3) and everything
                    // else fall to physical.
                    if (oper == -1) oper = Magic(k.Id) == 1 ? 1 : 0;
                    (oper switch { 3 => wk, 2 => str, 1 => mag, 0 => phy, _ => other }).Add(k);
                }
                // 零项整段隐藏
                secs.Add(("物理技能", phy)); secs.Add(("魔法技能", mag)); secs.Add(("强化技能", str)); secs.Add(("弱化技能", wk));
                secs.Add(("道具技能", item)); secs.Add(("其他技能", other));
                // Empty sections are removed after all have been added, so the remaining ones keep
                // the fixed order above.
                secs.RemoveAll(t => t.Item2.Count == 0);
            } else { // 被动：装备/能力/血盟/道具
                var eq = new List<SkillEntry>(); var ab = new List<SkillEntry>(); var pl = new List<SkillEntry>();
                var item = new List<SkillEntry>();
                foreach (var k in st.Skills) {
                    if (!k.Passive) continue;
                    int oper = Oper(k.Id);
                    // Same id-range rule as the active tab; Oper 11 goes to equipment and 15 to
                    // the 血盟 section, and any other value falls to ability.
                    if (oper == 16 || k.Id >= 2000 && k.Id < 4000) item.Add(k); // 道具
                    else if (oper == 11) eq.Add(k);                             // 装备
                    else if (oper == 15) pl.Add(k);                             // 血盟
                    else ab.Add(k);                                             // 其余能力
                }
                secs.Add(("装备技能", eq)); secs.Add(("能力技能", ab)); secs.Add(("血盟技能", pl)); secs.Add(("道具技能", item));
                secs.RemoveAll(t => t.Item2.Count == 0);
            }

            var view = new Rect(grp.x + 1, grp.y + 2, 155 + 88, 406 + 2);
            // A layout node for the scroll area, when present, replaces the default view
            // rectangle.
            var aSk = L2Gui.L("ASkill", "ASkillScroll", grp); if (aSk.width > 0) view = aSk;
            // Content height is 4 plus, for each section, an 18 header, the box height unless
            // folded, and a 4 gap; open sections of 7 and 3 skills give 4+(18+79+4)+(18+43+4)=170.
            float total = 4;
            foreach (var s in secs) total += 18 + (_folded.Contains(s.Item1) ? 0 : BoxH(s.Item2.Count)) + 4;
            float maxScroll = Mathf.Max(0, total - view.height);
            // Receives the view in screen coordinates because it hit-tests raw mouse positions.
            Scroll(L2Gui.Scr(view), maxScroll);
            // Inside the clip, rectangles are relative to the view origin, and y is shifted up by
            // the scroll offset.
            GUI.BeginClip(L2Gui.Scr(view));
            // 格子底图按行数截取
            var slotBox = UiTex.Get("ItemWindow.ItemWindow_DF_Slotbox_2x2");
            float y = 4f - _scroll;
            foreach (var (name, list) in secs) {
                bool shut = _folded.Contains(name);
                var head = new Rect(5, y, SecW, NameH);
                var pm = new Rect(head.x, head.y, 16, 16);
                var btn = UiTex.Get(shut ? "QuestWnd.QuestWndPlusBtn" : "QuestWnd.QuestWndMinusBtn");
                if (btn != null) GUI.DrawTexture(L2Gui.Scr(pm), btn, ScaleMode.StretchToFill, true);
                else { L2Gui.Nine(pm, "GroupBox.GroupBox_DF_2nd", 2f); L2Gui.Center(pm, shut ? "+" : "−", L2Gui.TextWhite); }
                L2Gui.Head(new Rect(head.x + 20, head.y, 200, 14), name);
                // The toggle changes _folded, but this pass keeps drawing with the shut value read
                // above; the new state shows on the next pass.
                if (L2Gui.Hit(L2Gui.Scr(head))) { if (shut) _folded.Remove(name); else _folded.Add(name); }
                y += 18;
                if (!shut) {
                    float h = BoxH(list.Count);
                    var sec = new Rect(5, y, SecW, h);
                    L2Gui.Nine(sec, "GroupBox.GroupBox_DF_2nd", 2f);
                    int rows = Rows(list.Count);
                    // The slot background is cropped to the number of rows actually used.
                    if (slotBox != null) L2Gui.TexPart(new Rect(sec.x + 3, sec.y + 4, 36 * 6, rows * 36), slotBox, new Rect(0, 0, 36 * 6, rows * 36));
                    for (int i = 0; i < list.Count; i++) {
                        // 每行 6 格，格距 36，图标 34×34
                        var cell = new Rect(sec.x + 4 + i % 6 * 36, sec.y + 4 + i / 6 * 36, 34, 34);
                        // Skips cells lying wholly above or below the visible clip area, though
                        // the cursor still advances by the full box height.
                        if (cell.yMax < 0 || cell.y > view.height) continue; // 裁剪外行跳过
                        var k = list[i];
                        L2Gui.ItemCell(cell, UiTex.Get(Icon(k.Id)), selected: _sel == k.Id);
                        // 冷却遮罩
                        float cd = CooldownLeft(k.Id);
                        if (cd > 0) {
                            float wt = CooldownTotal(k.Id);
                            CoolSweep.Draw(cell, wt > 0 ? Mathf.Clamp01(cd / wt) : 1f);
                        }

                        if (k.Disabled) L2Gui.Fill(cell, new Color(0.2f, 0f, 0f, 0.45f));
                        // Active skills drag as kind 2 with a full payload; passive skills
                        // register kind -1 with the id only.
                        if (!k.Passive) L2Gui.DragSource(cell, new L2Gui.DragItem { Kind = 2, Id = k.Id, Level = k.Level, Name = Name(k.Id), Icon = UiTex.Get(Icon(k.Id)) });
                        else L2Gui.DragSource(cell, new L2Gui.DragItem { Kind = -1, Id = k.Id });
                        TipFor(cell, k);
                        if (L2Gui.Hit(L2Gui.Scr(cell))) Tap(k);
                    }
                    y += h;
                }

                y += 4;
            }

            GUI.EndClip();
            // 滚动条轨道
            if (maxScroll > 0) {
                var bar = new Rect(view.xMax - 6, view.y + 2, 4, view.height - 4);
                L2Gui.Fill(bar, new Color(0, 0, 0, 0.35f));
                // The thumb is proportional to the visible share, with a minimum of 20; a 408 view
                // over 816 of content on a 404 track gives 202, and it slides over the remaining
                // track as _scroll/maxScroll.
                float bh = Mathf.Max(20, bar.height * view.height / total);
                L2Gui.Fill(new Rect(bar.x, bar.y + (bar.height - bh) * (_scroll / maxScroll), 4, bh), new Color(0.75f, 0.68f, 0.48f, 0.8f));
            }

            float foot = grp.yMax + 4;
            var res = L2Gui.L(WN, "ResearchButton", area);
            // The fallback button is 84×27, centred horizontally and 4 above the window's bottom
            // edge.
            if (res.width <= 0) res = new Rect(area.x + (area.width - 84) / 2, area.yMax - 4 - 27, 84, 27);
            var sel = _sel != 0 ? st.Find(_sel) : null;
            if (sel != null) {
                var nm = Name(sel.Id); if (nm == "") nm = "技能 " + sel.Id;
                // Levels above 100 show as "+" and the remainder; 115 shows "+15", while 100 shows
                // "100".
                L2Gui.Label(new Rect(grp.x + 4, foot, Mathf.Max(40, res.x - grp.x - 8), 14), nm + "  Lv " + (sel.Level > 100 ? "+" + sel.Level % 100 : sel.Level.ToString()), L2Gui.TextGold);
            }

            // sel is passed as-is, so it is null whenever no skill is selected.
            if (L2Gui.Button(res, "技能强化")) OnEnchant?.Invoke(sel);
        }

        private void TipFor(Rect cell, SkillEntry k) {
            // 悬停提示：名称、等级、类型与附加信息
            string nm = Name(k.Id);
            if (nm == "") nm = "技能 " + k.Id;
            string[] extra = TipInfo(k.Id, k.Level);
            var info = new List<string>();
            if (k.Passive) info.Add("被动");
            else {
                int mg = Magic(k.Id);
                // Values other than 0, 1 and 3 are labelled as other.
                info.Add(mg == 1 ? "魔法" : mg == 3 ? "歌舞" : mg == 0 ? "物理" : "其他");
            }

            if (extra != null) info.AddRange(extra);
            L2Gui.TipSource(cell, $"{nm}  Lv {k.Level}", info.ToArray());
        }

        /// <summary>
        /// Ceiling of n/6 with a minimum of one row: 0 and 6 give 1, and 7 gives 2.
        /// </summary>
        private static int Rows(int n) => Mathf.Max(1, (n + 5) / 6);

        /// <summary>
        /// 36 per row plus 7 of padding; one row gives 43.
        /// </summary>
        private static float BoxH(int n) => Rows(n) * 36f + 7; // 6 格/行，向上取整行数

        /// <summary>单击只选中；3 秒内再点一次才施放。被动技能只选中。</summary>
        private void Tap(SkillEntry k) {
            // A second tap counts only on the same id within 3 seconds of the last stamped tap.
            bool second = _sel == k.Id && Time.realtimeSinceStartup - _selTime < 3f; // 超时重算第一次
            // Selection and timestamp are updated even for passive skills, so they can still be
            // selected.
            _sel = k.Id;
            _selTime = Time.realtimeSinceStartup;
            if (k.Passive) return;
            if (second) {
                OnUse?.Invoke(k);
                _selTime = -10f; // 消费本次两击，下一击重新起计（否则快击三击又当第二次）
            } else OnPick?.Invoke(k);
        }

        private void Scroll(Rect sv, float maxScroll) {
            var e = Event.current;
            if (e.type == EventType.ScrollWheel && sv.Contains(e.mousePosition)) {
                // Each wheel delta unit moves the list 12 units, and the event is consumed.
                _scroll += e.delta.y * 12f; e.Use();
            } else if (e.type == EventType.MouseDown && sv.Contains(e.mousePosition)) {
                _dragY = e.mousePosition.y; _dragged = false; // 不吞 Down——让按钮看见
            } else if (e.type == EventType.MouseDrag && _dragY >= 0 && !L2Gui.DragBusy) {
                var dy = e.mousePosition.y - _dragY;
                // The drag starts only after moving more than 4 layout units (scaled by S); after
                // that, every drag event scrolls by the movement converted back through S.
                if (Mathf.Abs(dy) > 4f * L2Gui.S || _dragged) { _dragged = true; _scroll -= dy / L2Gui.S; _dragY = e.mousePosition.y; e.Use(); }
            } else if (e.rawType == EventType.MouseUp) _dragY = -1f; // rawType 穿透 Use()
            // Clamping after every event keeps the offset valid when content shrinks, for example
            // after a fold or a tab switch.
            _scroll = Mathf.Clamp(_scroll, 0, maxScroll);
        }
    }
}
