/*
 * Draws the status window each frame from a PlayerObject and a MyStats snapshot, stacking rows
 * down a running y coordinate. Draw first zeroes ScreenRect, then returns early when the window is
 * closed or there is no player. Otherwise it places the window through L2Gui, and if the close
 * button is hit it clears Open and leaves ScreenRect zero. Each helper draws at the current y, and
 * the caller then advances y by Row, 18, 20 or 24, while Section returns the y below its header.
 * The caller sets ClassName and Henna, and Draw reads them to name the class and to add henna
 * bonuses to the base stats.
 */
using L2.State.Objects;
using L2.UI.Common;
using UnityEngine;

namespace L2.UI.Windows {
    /// <summary>状态窗：顶部名称/血盟/社会阶级/职业，中段体力·CP·魔力·负重、经验·SP，
    /// 下方战斗数值、基本能力、社会关系与属性值分区。</summary>
    public sealed class StatusWnd {
        /// <summary>
        /// Indexed by PledgeClass. Values outside 0 to 12 show "-".
        /// </summary>
        private static readonly string[] PledgeClassName = { "流浪者", "侍从", "继承者", "骑士", "长老", "男爵", "子爵", "伯爵", "侯爵", "公爵", "大公爵", "统治者", "皇帝" };
        /// <summary>
        /// Same order as the DefenseElement indices 0 to 5 used below. An attack element outside 0
        /// to 5 shows 无 and value 0.
        /// </summary>
        private static readonly string[] ElemName = { "火", "水", "风", "地", "神圣", "黑暗" };
        /// <summary>
        /// Draw clears this when the window's close button is pressed.
        /// </summary>
        public bool Open;
        // 本轮绘制后得到的屏幕矩形（0 宽=未打开）。
        public Rect ScreenRect;
        private const float W = 296;
        private const float Row = 16;
        private const float Sec = 21; // 分区标题占高

        /// <summary>
        /// Fixed at 503, so the window does not grow with its content, and rows added to Draw fit
        /// only if this grows with them.
        /// </summary>
        private float Height() => 503;

        /// <summary>职业名（按职业编号）。</summary>
        public System.Func<int, string> ClassName = _ => "";

        /// <summary>
        /// HB index: 0 INT, 1 STR, 2 CON, 3 MEN, 4 DEX, 5 WIT. A null or shorter array means no
        /// bonus for the missing entries.
        /// </summary>
        public int[] Henna;

        public void Draw(PlayerObject me, MyStats my) {
            // Zeroed before any early return, so a closed window or a missing player reports a
            // zero-width rect for this frame.
            ScreenRect = Rect.zero;
            if (!Open || me == null) return;
            float h = Height();
            // The position comes from L2Gui.TopPos under the key "DetailStatusWnd", with a default
            // rect at (8, 70) of the window's size.
            var area = L2Gui.Place("状态", L2Gui.TopPos("DetailStatusWnd", W, h, new Rect(8f, 70f, W, h)));
            var inner = L2Gui.Window(area, "状态", out var close);
            // Returning here, before ScreenRect is set, keeps it zero for the frame in which the
            // window closes.
            if (close) { Open = false; return; }
            ScreenRect = L2Gui.Scr(area);
            // Content is inset 4 from each side of inner, and y is the row cursor that every later
            // step moves down.
            float x = inner.x + 4, w = inner.width - 8, y = inner.y;
            // One star each for Noble and Hero, so both give two.
            L2Gui.Label(new Rect(x, y, w, Row), (my.Noble ? "☆" : "") + (my.Hero ? "☆" : "") + "  " + me.Name, L2Gui.TextWhite);
            y += Row;
            // 血盟行：无盟→"无所属血盟"
            L2Gui.Label(new Rect(x, y, 60, Row), "所属血盟");
            // ClanId 0 means no clan. Otherwise only the number is shown.
            L2Gui.Label(new Rect(x + 62, y, w - 62, Row), my.ClanId != 0 ? "血盟 #" + my.ClanId : "无所属血盟", L2Gui.TextWhite);
            y += Row;
            L2Gui.Label(new Rect(x, y, 60, Row), "社会阶级");
            L2Gui.Label(new Rect(x + 62, y, w - 62, Row), my.PledgeClass >= 0 && my.PledgeClass < PledgeClassName.Length ? PledgeClassName[my.PledgeClass] : "-");
            y += Row;
            // 职业行
            string cls = ClassName(my.ClassId); if (string.IsNullOrEmpty(cls)) cls = "职业 " + my.ClassId;
            L2Gui.Label(new Rect(x, y, w, Row), $"Lv {me.Level}  {cls}", L2Gui.TextWhite);
            y += 20;
            // Two columns split w minus a 6 gap, so with w = 280, half is 137 and the right column
            // starts at x + 143.
            float half = (w - 6) / 2, lab = 40;
            Bar(x, y, lab, half, "体力", "HP", me.CurHp, me.MaxHp, $"{me.CurHp}/{me.MaxHp}");
            Bar(x + half + 6, y, 30, half, "CP", "CP", my.CurCp, my.MaxCp, $"{my.CurCp}/{my.MaxCp}");
            y += 18;
            Bar(x, y, lab, half, "魔力", "MP", me.CurMp, me.MaxMp, $"{me.CurMp}/{me.MaxMp}");
            // 负重：图标 + 百分比条
            float load = my.MaxLoad > 0 ? (float)my.CurLoad / my.MaxLoad : 0f;
            L2Gui.TexPart(new Rect(x + half + 6, y + 1, 18, 14), "Icon.Icon_DF_Common_Weight", new Rect(0, 0, 18, 14));
            // The gauge maximum is 1 because load is already a fraction.
            L2Gui.Gauge(new Rect(x + half + 36, y + 2, half - 30, 12), "Exp", load, 1f, (load * 100f).ToString("0.00") + "%");
            y += 18;
            // ExpPct is a fraction, so 0.1234 shows "12.34%" against a gauge maximum of 1.
            Bar(x, y, lab, half, "经验值", "Exp", (float)my.ExpPct, 1f, (my.ExpPct * 100d).ToString("0.00") + "%");
            L2Gui.Label(new Rect(x + half + 6, y, 30, Row), "SP");
            L2Gui.Value(new Rect(x + half + 36, y, half - 32, Row), my.Sp.ToString());
            y += 24;
            // Headers start 4 further left and are 8 wider than the content, so they span the full
            // inner width.
            y = Section(x - 4, y, w + 8, "战斗数值");
            Pair(x, y, w, "攻击力", my.PAtk, "魔法攻击力", my.MAtk);
            y += Row;
            Pair(x, y, w, "防御力", my.PDef, "魔法防御力", my.MDef);
            y += Row;
            Pair(x, y, w, "命中率", my.Accuracy, "回避率", my.Evasion);
            y += Row;
            Pair(x, y, w, "致命攻击率", my.Critical, "移动速度", my.RunSpd);
            y += Row;
            Pair(x, y, w, "攻击速度", my.AtkSpd, "施法速度", my.CastSpd);
            y += 20;
            y = Section(x - 4, y, w + 8, "基本能力");
            // The second WithHenna argument follows the Henna order, so STR reads 1, DEX 4, CON 2,
            // INT 0, WIT 5 and MEN 3.
            ThreeS(x, y, w, "力量", WithHenna(my.Str, 1), "敏捷", WithHenna(my.Dex, 4), "体质", WithHenna(my.Con, 2));
            y += Row;
            ThreeS(x, y, w, "智力", WithHenna(my.Int, 0), "智慧", WithHenna(my.Wit, 5), "精神", WithHenna(my.Men, 3));
            y += 20;
            y = Section(x - 4, y, w + 8, "社会关系");
            Pair(x, y, w, "性向", my.Karma, "个人声望值", my.Fame);
            y += Row;
            PairS(x, y, w, "PVP/PK", $"{my.PvpKills} / {my.PkKills}", "评价/推荐", $"{my.RecHave} / {my.RecLeft}");
            y += 20;
            y = Section(x - 4, y, w + 8, "攻击属性值");
            bool hasElem = my.AttackElement >= 0 && my.AttackElement < 6;
            PairS(x, y, w, "攻击属性", hasElem ? ElemName[my.AttackElement] : "无", "攻击属性值", hasElem ? my.AttackElementValue.ToString() : "0");
            y += 20;
            y = Section(x - 4, y, w + 8, "防御属性值");
            // DefenseElement must hold at least 6 values.
            Pair(x, y, w, "火耐性", my.DefenseElement[0], "水耐性", my.DefenseElement[1]);
            y += Row;
            Pair(x, y, w, "风耐性", my.DefenseElement[2], "地耐性", my.DefenseElement[3]);
            y += Row;
            Pair(x, y, w, "神圣耐性", my.DefenseElement[4], "黑暗耐性", my.DefenseElement[5]);
        }

        /// <summary>
        /// The label takes lab of the column width, and the gauge fills the rest, 12 high and 2
        /// below the row top.
        /// </summary>
        private static void Bar(float x, float y, float lab, float wHalf, string label, string kind, float v, float max, string text) {
            L2Gui.Label(new Rect(x, y, lab, Row), label);
            L2Gui.Gauge(new Rect(x + lab, y + 2, wHalf - lab, 12), kind, v, max, text);
        }

        /// <summary>
        /// Returns y below the 21-high header. The thin divider sits at y + 18.
        /// </summary>
        private static float Section(float x, float y, float w, string t) { L2Gui.Section(new Rect(x, y, w, 18), t); L2Gui.Panel(new Rect(x, y + Sec - 3, w, 0.01f)); return y + Sec; }
        private static void Pair(float x, float y, float w, string a, int av, string b, int bv) => PairS(x, y, w, a, av.ToString(), b, bv.ToString());
        /// <summary>
        /// The left value ends 8 short of the centre line and the right value ends 2 short of w.
        /// Each label is half minus 50 wide.
        /// </summary>
        private static void PairS(float x, float y, float w, string a, string av, string b, string bv) {
            float half = w / 2;
            L2Gui.Label(new Rect(x, y, half - 50, Row), a);
            L2Gui.Value(new Rect(x + half - 60, y, 52, Row), av);
            L2Gui.Label(new Rect(x + half + 4, y, half - 50, Row), b);
            L2Gui.Value(new Rect(x + w - 60, y, 58, Row), bv);
        }
        /// <summary>基本能力附带纹身加成（括号内带符号）。</summary>
        private string WithHenna(int v, int k) {
            // A missing array or an index past its end counts as no bonus.
            int d = Henna != null && k < Henna.Length ? Henna[k] : 0;
            // WithHenna(40, 1) with Henna[1] = 3 gives "40(+3)", with -2 gives "40(-2)", and with 0 gives
            // plain "40".
            return d != 0 ? $"{v}({(d > 0 ? "+" : "")}{d})" : v.ToString();
        }
        /// <summary>
        /// Each label and its value share a start x, and the value rect is 8 narrower, or 2 for the
        /// last column, so both occupy the same third of the row.
        /// </summary>
        private static void ThreeS(float x, float y, float w, string a, string av, string b, string bv, string c, string cv) {
            float third = w / 3;
            L2Gui.Label(new Rect(x, y, third, Row), a);
            L2Gui.Value(new Rect(x, y, third - 8, Row), av);
            L2Gui.Label(new Rect(x + third, y, third, Row), b);
            L2Gui.Value(new Rect(x + third, y, third - 8, Row), bv);
            L2Gui.Label(new Rect(x + third * 2, y, third, Row), c);
            L2Gui.Value(new Rect(x + third * 2, y, third - 2, Row), cv);
        }

        /// <summary>
        /// Same layout as ThreeS, but takes integers and formats each with ToString.
        /// </summary>
        private static void Three(float x, float y, float w, string a, int av, string b, int bv, string c, int cv) {
            float third = w / 3;
            L2Gui.Label(new Rect(x, y, third, Row), a);
            L2Gui.Value(new Rect(x, y, third - 8, Row), av.ToString());
            L2Gui.Label(new Rect(x + third, y, third, Row), b);
            L2Gui.Value(new Rect(x + third, y, third - 8, Row), bv.ToString());
            L2Gui.Label(new Rect(x + third * 2, y, third, Row), c);
            L2Gui.Value(new Rect(x + third * 2, y, third - 2, Row), cv.ToString());
        }
    }
}
