using System;
using System.Linq;
using L2.Boot;
using Xunit;

namespace L2.Boot.Tests
{
    [Collection("game")]
    public sealed class GameScreenTests : GameTest
    {
        public GameScreenTests(Player p) : base(p) { }

        [Fact]
        public void LoginFormServerAndCharacter_OpenTheWorldWithItsWindows()
        {
            LogIn("test", "test");
            Assert.True(_p.Until(g => g.Contains("第一服务器")), "no server list:\n" + _p.Gui());
            // The login server got the typed account and password, not the prefilled one.
            Assert.Contains(_p.ServerLog, l => l.Contains("login <- 0x00 body [" + Utf16("test") + " " + Utf16("test") + "]"));

            _p.Do("click \"第一服务器\"");
            Assert.True(_p.Until(g => g.Contains("\"开始游戏\"")), "no character list:\n" + _p.Gui());
            Assert.Contains("Tester", _p.Gui());

            _p.Do("click \"开始游戏\"");
            Assert.True(_p.Until(g => g.Contains("进入世界：Tester")), "the world did not open:\n" + _p.Gui());
            string world = _p.Gui();
            // The chat window with its tabs and input line, and the shortcut bar's cells.
            Assert.Contains("\"全部\"", world);
            Assert.Contains("\"#队伍\"", world);
            Assert.Contains(world.Split('\n'), l => l.StartsWith("TextField "));
            Assert.True(world.Split('\n').Count(l => l.StartsWith("Button ") && l.EndsWith("\"\"")) >= 8, world);
            Assert.Contains(_p.ServerLog, l => l.Contains("Tester (in world) -> 0x32"));
        }

        [Fact]
        public void WrongPassword_KeepsTheFormAndShowsTheRefusal()
        {
            LogIn("test", "nope");
            Assert.True(_p.Until(g => g.Contains("登录被拒")), "no refusal shown:\n" + _p.Gui());
            string g = _p.Gui();
            Assert.Contains("\"登录\"", g);
            Assert.DoesNotContain("第一服务器", g);
            // The refused login's connection is closed.
            Assert.True(_p.Until(_ => !_p.Server.Command("list").Contains("login")), "still connected: " + _p.Server.Command("list"));
        }

        [Fact]
        public void ChatLineWithReturn_ReachesTheServerAsSay2AndComesBack()
        {
            EnterWorld();
            _p.Do("click " + _p.Centre("TextField", ""));
            _p.Do("type hello there");
            _p.Do("key Return");
            Assert.True(_p.Until(g => g.Contains("Tester：hello there")), "the line did not come back:\n" + _p.Gui());
            // 0x49 Say2: the text, then channel 0 (say).
            Assert.Contains(_p.ServerLog, l => l.Contains("<- 0x49 body [" + Utf16("hello there") + " 00 00 00 00]"));
        }

        [Fact]
        public void ItemDrawer_DropAndDestroyGoOutAsTheirOwnRequests()
        {
            EnterWorld();
            _p.Do("key alt+i");
            Assert.True(_p.Until(g => g.Contains("道具清单")), "no inventory:\n" + _p.Gui());
            // 丢下 (drop) asks for the count, whole stack by default, and sends 0x17 with it.
            Pick("丢下", "丢在地上");
            Assert.True(_p.Until(_ => Sent(@"<- 0x17 body \[(.. ){4}FA 00 00 00 00 00 00 00 ")), string.Join("\n", _p.ServerLog));
            Assert.DoesNotContain(_p.ServerLog, l => l.Contains("<- 0x60"));
            // 摧毁 (destroy) sends 0x60, object and count only.
            Pick("摧毁", "摧毁「");
            Assert.True(_p.Until(_ => Sent(@"<- 0x60 body \[(.. ){4}FA 00 00 00 00 00 00 00\]")), string.Join("\n", _p.ServerLog));
        }

        /// <summary>
        /// Selects the 250 soulshots in the bag, presses the drawer's button and confirms. The
        /// adena is selected first: a second click on the selected item within 3 s uses it.
        /// </summary>
        void Pick(string button, string question)
        {
            _p.Do("click \"12000\"");
            _p.Do("click \"250\"");
            Assert.True(_p.Until(g => g.Contains("\"" + button + "\"")), "no item drawer:\n" + _p.Gui());
            _p.Do("click \"" + button + "\"");
            Assert.True(_p.Until(g => g.Contains(question)), "no question:\n" + _p.Gui());
            _p.Do("click \"确定\"");
        }
    }
}
