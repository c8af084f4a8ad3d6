using System.Globalization;
using System.IO;
using System.Linq;
using L2.Boot.Tests;
using L2.Data.L2text;
using Xunit;

namespace L2.Boot.Clan.Tests
{
    /// <summary>Group Q of jobs.md: macros and the action window.</summary>
    [Collection("game")]
    public sealed class MacroTests : ActionWindowTest
    {
        public MacroTests(Player p) : base(p) { }

        /// <summary>0xE8: revision 1, one macro: id 5 "Hi", icon 1, one text line "hello all".</summary>
        const string MacroHi = "send all C 0xE8 D 1 C 0 C 1 C 1 D 5 S Hi S \"\" S \"\" C 1 C 1 C 1 C 3 D 0 C 0 S \"hello all\"";

        [Fact]  // job 113
        public void MacroEditor_SavesAParsedMacroAndDeletesItWithTwoPresses()
        {
            EnterWorld();
            _p.Do("key alt+r");
            Assert.True(_p.Until(g => g.Contains("\"新增\"")), "no macro window:\n" + _p.Gui());
            _p.Do("click \"新增\"");
            Assert.True(_p.Until(g => g.Contains("\"编辑按键宏\"")), _p.Gui());
            // Saving with no name is refused in the window, nothing is sent.
            _p.Do("click \"储存\"");
            Assert.True(_p.Until(g => g.Contains("请输入按键宏的名字")), _p.Gui());
            _p.Do("click " + Field("TextField", "名字"));
            _p.Do("type Hi");
            _p.Do("click " + Field("TextArea", "指令"));
            _p.Do("type hello all");
            _p.Do("click \"储存\"");
            // 0xCD: id 0, name, desc, acronym, icon 1, one command: 1, type 3 (text), D 0, C 0, text.
            Assert.True(_p.Until(_ => Sent(@"<- 0xCD body \[00 00 00 00 " + Utf16("Hi") + " 00 00 00 00 01 01 01 03 00 00 00 00 00 " + Utf16("hello all") + @"\]")), Log);

            _p.Server.Command(MacroHi);
            Assert.True(_p.Until(g => g.Contains("\"Hi\"") && g.Contains("\"按键宏 1/48\"")), _p.Gui());
            _p.Do("click \"Hi\"");
            _p.Do("click \"删除\"");
            Assert.True(_p.Until(g => g.Contains("\"确定删除\"")), _p.Gui());
            Assert.DoesNotContain(_p.ServerLog, l => l.Contains("<- 0xCE"));
            _p.Do("click \"确定删除\"");
            Assert.True(_p.Until(_ => Sent(@"<- 0xCE body \[05 00 00 00\]")), Log);
            CloseWindow("按键宏");
        }

        [Fact]  // job 114
        public void RunMacro_SaysItsTextLine()
        {
            EnterWorld();
            _p.Server.Command(MacroHi);
            _p.Do("key alt+r");
            Assert.True(_p.Until(g => g.Contains("\"Hi\"")), _p.Gui());
            _p.Do("click \"Hi\"");
            _p.Do("click \"执行\"");
            Assert.True(_p.Until(_ => Sent(@"<- 0x49 body \[" + Utf16("hello all") + @" 00 00 00 00\]")), Log);
            CloseWindow("按键宏");
        }

        [Fact]  // job 119
        public void ActionWindow_DoubleTapSendsTheActionsServerIdAndPartyInviteWantsATarget()
        {
            Actions();
            EnterWorld();
            if (!_p.Gui().Contains("\"基本动作\"")) _p.Do("click 1207 649");
            Assert.True(_p.Until(g => g.Contains("\"基本动作\"")), "no action window:\n" + _p.Gui());
            // 召唤动作 (row 13): the first tap picks it, the second uses it → 0x56 with the table's
            // server id 28, ctrl 0, shift 0.
            string act = Cell("基本动作", 2);
            _p.Do("click " + act);
            Assert.DoesNotContain(_p.ServerLog, l => l.Contains("<- 0x56"));
            _p.Do("click " + act);
            Assert.True(_p.Until(_ => Sent(@"<- 0x56 body \[1C 00 00 00 00 00 00 00 00\]")), Log);
            // 邀请 (7) is handled by the client: with no player targeted it only says so.
            string invite = Cell("队伍动作", 0);
            _p.Do("click " + invite);
            _p.Do("click " + invite);
            Assert.True(_p.Until(g => g.Contains("先选一个玩家再邀请")), _p.Gui());
            Assert.DoesNotContain(_p.ServerLog, l => l.Contains("<- 0x56 body [07"));
            CloseWindow("动作");
        }

        /// <summary>The centre of the first control of that kind drawn after a label starting with the text.</summary>
        string Field(string kind, string label)
        {
            var lines = _p.Gui().Split('\n');
            int i = System.Array.FindIndex(lines, l => l.StartsWith("Label ") && l.Contains("\"" + label));
            var f = lines.Skip(i).First(l => l.StartsWith(kind + " ")).Split(' ');
            float x = float.Parse(f[1], CultureInfo.InvariantCulture) + float.Parse(f[3], CultureInfo.InvariantCulture) / 2;
            float y = float.Parse(f[2], CultureInfo.InvariantCulture) + float.Parse(f[4], CultureInfo.InvariantCulture) / 2;
            return x.ToString("0", CultureInfo.InvariantCulture) + " " + y.ToString("0", CultureInfo.InvariantCulture);
        }
    }
}
