using System;
using System.Globalization;
using System.Linq;
using L2.Boot;
using Xunit;

namespace L2.Boot.Tests
{
    /// <summary>
    /// Skills (jobs.md group G) through the game screen. Tester knows skill 3 (active) and 194
    /// (passive); the test data folder has no skill names, so skills show as "技能 N" or "#N".
    /// </summary>
    [Collection("game")]
    public sealed class SkillTests : GameTest
    {
        public SkillTests(Player p) : base(p) { }

        const int Me = 0x10000000;

        [Fact]
        public void SkillMenu_AsksForTheListAndShowsActiveAndPassiveSkills()
        {
            EnterWorld();
            OpenSkills();
            Assert.True(_p.Until(_ => Sent(@"<- 0x50\b")), Log);
            // The 0x5F reply fills the window: skill 3 under the physical skills of the 主动 tab.
            Assert.True(_p.Until(g => g.Contains("\"物理技能\"")), _p.Gui());
            Assert.DoesNotContain("\"能力技能\"", _p.Gui());
            _p.Do("click \"被动\"");
            Assert.True(_p.Until(g => g.Contains("\"能力技能\"") && !g.Contains("\"物理技能\"")), _p.Gui());
            _p.Do("click \"主动\"");
            ToggleSkills();
        }

        [Fact]
        public void SecondClickOnASkill_UsesIt_AndTheServersCancelShowsInChat()
        {
            EnterWorld();
            OpenSkills();
            Assert.True(_p.Until(g => g.Contains("\"物理技能\"")), _p.Gui());
            string cell = FirstCell(_p.Gui());
            _p.Do("click " + cell);
            Assert.True(_p.Until(g => g.Contains("\"技能 3  Lv 1\"")), _p.Gui());
            Assert.False(Sent(@"<- 0x39 "), Log);
            _p.Do("click " + cell);
            // 0x39: skill 3, no force (4 bytes), no shift (1 byte).
            Assert.True(_p.Until(_ => Sent(@"<- 0x39 body \[03 00 00 00 00 00 00 00 00\]")), Log);
            // 0x49: my cast was interrupted.
            _p.Server.Command($"send all C 0x49 D {Me}");
            Assert.True(_p.Until(g => g.Contains("施法被打断了。")), _p.Gui());
            ToggleSkills();
        }

        [Fact]
        public void FirstClickOnASkill_HoldsItForTheShortcutBar()
        {
            EnterWorld();
            OpenSkills();
            Assert.True(_p.Until(g => g.Contains("\"物理技能\"")), _p.Gui());
            _p.Do("click " + FirstCell(_p.Gui()));
            // The bar asks where to put it (no name in the data folder: "#3").
            Assert.True(_p.Until(g => g.Contains("点一格放上「#3」")), _p.Gui());
            ToggleSkills();
        }

        [Fact]
        public void EnchantButton_OpensTheEnchantWindowForTheSelectedSkill()
        {
            EnterWorld();
            OpenSkills();
            Assert.True(_p.Until(g => g.Contains("\"物理技能\"")), _p.Gui());
            _p.Do("click " + FirstCell(_p.Gui()));
            _p.Do("click \"技能强化\"");
            // 0xD0 sub 0x0E asks for skill 3 level 1's enchant routes.
            Assert.True(_p.Until(_ => Sent(@"<- 0xD0:0x000E body \[03 00 00 00 01 00 00 00\]")), Log);
            // Tester is level 5: the window says why it can't go on.
            Assert.True(_p.Until(g => g.Contains("76 级以上")), _p.Gui());
            // Its close button shuts it.
            var t = _p.Gui().Split('\n').Where(l => l.StartsWith("Label ") && l.EndsWith("\"技能强化\"")).Select(l => l.Split(' ')).OrderBy(f => F(f[3])).Last();
            float k = F(t[4]) / 18f;
            _p.Do("click " + S(F(t[1]) + F(t[3]) - 18 * k) + " " + S(F(t[2]) + 10 * k));
            Assert.True(_p.Until(g => !g.Contains("76 级以上")), _p.Gui());
            ToggleSkills();
        }

        [Fact]
        public void EnchantWindow_AtPlusTenOtherRoutesPlusTenChangesRoute()
        {
            EnterWorld();
            OpenSkills();
            Assert.True(_p.Until(g => g.Contains("\"物理技能\"")), _p.Gui());
            _p.Do("click " + FirstCell(_p.Gui()));
            _p.Do("click \"技能强化\"");
            Assert.True(_p.Until(_ => Sent(@"<- 0xD0:0x000E body \[03 00 00 00 01 00 00 00\]")), Log);
            // Ex 0x2A: skill 1011 (not learned) at route 1 +10, can enchant, routes 1 and 2.
            _p.Server.Command("sendex all 0x2A D 1011 D 110 D 1 D 1 D 2 D 110 D 210");
            Assert.True(_p.Until(g => g.Contains("\"+10\"")), _p.Gui());
            _p.Do("click \"+10\"");
            // 0xD0 sub 0x46: route change (3), skill 1011, level 210.
            Assert.True(_p.Until(_ => Sent(@"<- 0xD0:0x0046 body \[03 00 00 00 F3 03 00 00 D2 00 00 00\]")), Log);
            var t = _p.Gui().Split('\n').Where(l => l.StartsWith("Label ") && l.EndsWith("\"技能强化\"")).Select(l => l.Split(' ')).OrderBy(f => F(f[3])).Last();
            float k = F(t[4]) / 18f;
            _p.Do("click " + S(F(t[1]) + F(t[3]) - 18 * k) + " " + S(F(t[2]) + 10 * k));
            Assert.True(_p.Until(g => !g.Contains("\"+10\"")), _p.Gui());
            ToggleSkills();
        }

        [Fact]
        public void LearnList_OpensTheWindow_RowAsksInfo_LearnSendsIt_DoneCloses()
        {
            EnterWorld();
            // 0x90 AcquireSkillList, type 0: skill 1011 level 1 of 3 for 500 SP.
            _p.Server.Command("send all C 0x90 D 0 D 1 D 1011 D 1 D 3 D 500 D 0");
            Assert.True(_p.Until(g => g.Contains("\"技能 1011  Lv1/3\"") && g.Contains("\"SP 500\"")), _p.Gui());
            _p.Do("click \"技能 1011  Lv1/3\"");
            // 0x73: skill, level, list type.
            Assert.True(_p.Until(_ => Sent(@"<- 0x73 body \[F3 03 00 00 01 00 00 00 00 00 00 00\]")), Log);
            // 0x91 reply: 500 SP, no items.
            _p.Server.Command("send all C 0x91 D 1011 D 1 D 500 D 0 D 0");
            Assert.True(_p.Until(g => g.Contains("\"需要 SP 500\"")), _p.Gui());
            _p.Do("click \"学习\"");
            Assert.True(_p.Until(_ => Sent(@"<- 0x7C body \[F3 03 00 00 01 00 00 00 00 00 00 00\]")), Log);
            _p.Server.Command("send all C 0x94");
            Assert.True(_p.Until(g => !g.Contains("技能 1011")), _p.Gui());
        }

        [Fact]
        public void BuffUpdate_ShowsOneCellPerEffect_AndAnEmptyOneClearsThem()
        {
            EnterWorld();
            string before = _p.Gui();
            int q0 = Marks(before);
            // 0x85: two effects, 1040 for 1200 s and 1068 with no end.
            _p.Server.Command("send all C 0x85 H 2 D 1040 H 1 D 1200 D 1068 H 2 D -1");
            // One "?" cell each (no icons or names in the data folder), drawn with its shadow.
            Assert.True(_p.Until(g => Marks(g) == q0 + 4), _p.Gui());
            _p.Server.Command("send all C 0x85 H 0");
            Assert.True(_p.Until(g => Marks(g) == q0), _p.Gui());
        }

        [Fact]
        public void ShortBuffAndPcPoints_ShowAsHudLines()
        {
            EnterWorld();
            // 0xFA short buff: skill 3 level 1 for 30 s.
            _p.Server.Command("send all C 0xFA D 3 D 1 D 30");
            Assert.True(_p.Until(g => g.Contains("\"技能 3 30 秒\"") || g.Contains("\"技能 3 29 秒\"")), _p.Gui());
            // Ex 0x32 PC points: 100, +5.
            _p.Server.Command("sendex all 0x32 D 100 D 5 C 0 D 0 C 0 D 0");
            Assert.True(_p.Until(g => g.Contains("\"PC 点数 100（+5）\"")), _p.Gui());
        }

        // ---- helpers ----

        /// <summary>Opens the skill window (closing it first when an earlier session left it open).</summary>
        void OpenSkills()
        {
            if (_p.Gui().Contains("\"被动\"")) ToggleSkills();
            Assert.True(_p.Until(g => !g.Contains("\"被动\"")), _p.Gui());
            ToggleSkills();
        }

        /// <summary>The menu's 技能 icon: the fourth of the menu's unlabelled buttons.</summary>
        void ToggleSkills()
        {
            var b = _p.Gui().Split('\n').Where(l => l.StartsWith("Button ") && l.EndsWith("\"\"")).Select(l => l.Split(' ')).ToList();
            var f = b[3];
            float x = F(f[1]) + F(f[3]) / 2, y = F(f[2]) + F(f[4]) / 2;
            _p.Do("click " + S(x) + " " + S(y));
        }

        /// <summary>The first skill cell under the 物理技能 header (header text 20 in, cells 18 below, 34 wide).</summary>
        string FirstCell(string gui)
        {
            var f = gui.Split('\n').First(l => l.StartsWith("Label ") && l.EndsWith("\"物理技能\"")).Split(' ');
            float k = F(f[4]) / 14f;
            return S(F(f[1]) + (-20 + 4 + 17) * k) + " " + S(F(f[2]) + (18 + 4 + 17) * k);
        }

        static int Marks(string gui) => gui.Split('\n').Count(l => l.StartsWith("Label ") && l.EndsWith("\"?\""));

        static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);
        static string S(float v) => v.ToString("0", CultureInfo.InvariantCulture);
    }
}
