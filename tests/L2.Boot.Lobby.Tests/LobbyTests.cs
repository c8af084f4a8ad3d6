using System;
using System.Linq;
using L2.Boot.Tests;
using Xunit;

namespace L2.Boot.Lobby.Tests
{
    /// <summary>
    /// Jobs of the lobby: losing the session, back to the login, second password, browsing,
    /// entering with, creating and deleting characters.
    /// </summary>
    [Collection("game")]
    public sealed class LobbyTests : GameTest
    {
        public LobbyTests(Player p) : base(p) { }

        static float F(string s) => float.Parse(s, System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>A point for click: "X Y".</summary>
        static string At(float x, float y) => FormattableString.Invariant($"{x} {y}");

        /// <summary>Logs in and picks the first server: the character list is shown.</summary>
        void ToCharacters(string account)
        {
            LogIn(account, account);
            Assert.True(_p.Until(g => g.Contains("第一服务器")), _p.Gui());
            _p.Do("click \"第一服务器\"");
            Assert.True(_p.Until(g => g.Contains("选择角色（")), _p.Gui());
        }

        /// <summary>The centre of the next-character arrow, right of the equipment panel.</summary>
        string NextArrow(string gui)
        {
            // The arrows are the two 41-px boxes beside the panel; the right one is the later.
            var f = gui.Split('\n').Last(l => l.StartsWith("Texture ") && l.Contains(" 41 41 ")).Split(' ');
            return At(F(f[1]) + 20, F(f[2]) + 20);
        }

        string PrevArrow(string gui)
        {
            var f = gui.Split('\n').First(l => l.StartsWith("Texture ") && l.Contains(" 41 41 ") && F(l.Split(' ')[1]) < 300).Split(' ');
            return At(F(f[1]) + 20, F(f[2]) + 20);
        }

        [Fact]   // job 10
        public void ServerCloseAtTheCharacterList_ShowsTheOfflinePopupAndItsXGoesBackToTheForm()
        {
            ToCharacters("test");
            _p.Server.Command("send all C 0x20");
            Assert.True(_p.Until(g => g.Contains("你已离线") && g.Contains("\"离线\"")), "no offline popup:\n" + _p.Gui());
            // The popup replaces the list.
            Assert.DoesNotContain("\"开始游戏\"", _p.Gui());
            // The window's close box (no art here) sits at the right end of its title bar.
            var t = _p.Gui().Split('\n').First(l => l.EndsWith("\"离线\"")).Split(' ');
            float x = F(t[1]), y = F(t[2]), k = F(t[3]) / 340f;
            string close = At(x + F(t[3]) - 18 * k, y + 10 * k);
            _p.Do("click " + close);
            Assert.True(_p.Until(g => g.Contains("\"登录\"") && g.Contains("TextField")), "not back at the form:\n" + _p.Gui());
            Assert.True(_p.Until(_ => !_p.Server.Command("list").Contains(" test")), "still connected: " + _p.Server.Command("list"));
        }

        [Fact]   // job 11
        public void SystemMenuRestart_ClosesTheSessionAndShowsTheForm()
        {
            EnterWorld();
            // The menu bar's last icon (bottom right) is 系统.
            string g = _p.Gui();
            var b = g.Split('\n').Where(l => l.StartsWith("Button ") && l.EndsWith(" \"\"")).Select(l => l.Split(' '))
                .OrderBy(a => F(a[1]) + F(a[2]) * 10).Last();
            // (A menu left open in an earlier session opens with the world.)
            if (!g.Contains("\"系统选单\"")) _p.Do("click " + At(F(b[1]) + 19, F(b[2]) + 19));
            Assert.True(_p.Until(s => s.Contains("\"重新开始\"")), "no system menu:\n" + _p.Gui());
            _p.Do("click \"重新开始\"");
            Assert.True(_p.Until(s => s.Contains("\"登录\"") && s.Contains("TextField")), "not back at the form:\n" + _p.Gui());
            Assert.True(_p.Until(_ => !_p.Server.Command("list").Contains(" test")), "still connected: " + _p.Server.Command("list"));
        }

        [Fact]   // job 13
        public void SecondPasswordPromptsAtTheCharacterList_SendTheTypedPasswordToSetOrVerify()
        {
            ToCharacters("test");
            // Ex 0xE5 D 0: the server asks to set a second password; 确定 sends Ex 0x95 type 0.
            _p.Server.Command("sendex all 0xE5 D 0");
            Assert.True(_p.Until(g => g.Contains("请设定二次密码")), "no prompt:\n" + _p.Gui());
            Answer("1234");
            Assert.True(_p.Until(_ => Sent(@"<- 0xD0:0x0095 body \[00 " + Utf16("1234") + @"\]")), Log);
            Assert.True(_p.Until(g => !g.Contains("二次密码")), _p.Gui());
            // After two wrong tries (Ex 0xE6), Ex 0xE5 D 1 asks to verify; 确定 sends Ex 0x94.
            _p.Server.Command("sendex all 0xE6 D 1 D 2");
            _p.Server.Command("sendex all 0xE5 D 1");
            Assert.True(_p.Until(g => g.Contains("请输入二次密码（错 2 次）")), "no prompt:\n" + _p.Gui());
            Answer("4321");
            Assert.True(_p.Until(_ => Sent(@"<- 0xD0:0x0094 body \[" + Utf16("4321") + @"\]")), Log);
            Assert.True(_p.Until(g => !g.Contains("二次密码")), _p.Gui());
            // 取消 lies over the next-character arrow: the prompt takes the click, the list stays.
            _p.Server.Command("sendex all 0xE5 D 1");
            Assert.True(_p.Until(g => g.Contains("请输入二次密码")), _p.Gui());
            _p.Do("click \"取消\"");
            Assert.True(_p.Until(g => !g.Contains("二次密码")), _p.Gui());
            Assert.Contains("\"1 / 2\"", _p.Gui());
        }

        [Fact]   // job 14
        public void RenameBoxAndAuthFailureAtTheCharacterList_AreShown()
        {
            ToCharacters("test");
            // Ex 0x69: the name must change.
            _p.Server.Command("sendex all 0x69 D 0 D 0 S Tester");
            Assert.True(_p.Until(g => g.Contains("「Tester」这个名字需要更改")), "no rename box:\n" + _p.Gui());
            _p.Do("click \"知道了\"");
            Assert.True(_p.Until(g => !g.Contains("这个名字需要更改")), _p.Gui());
            // 0x0A: the game server refuses the login; its reason is the offline popup's.
            _p.Server.Command("send all C 0x0A D 3");
            Assert.True(_p.Until(g => g.Contains("你已离线") && g.Contains("游戏服认证失败（原因 3）")), "no reason:\n" + _p.Gui());
        }

        void Answer(string password)
        {
            var field = _p.Gui().Split('\n').Last(l => l.StartsWith("TextField ") || l.StartsWith("PasswordField ")).Split(' ');
            _p.Do("click " + At(F(field[1]) + 10, F(field[2]) + F(field[4]) / 2));
            _p.Do("type " + password);
            _p.Do("click \"确定\"");
        }

        [Fact]   // jobs 15 and 16
        public void ArrowPicksTheOtherCharacter_StartEntersWithIt_AndTheListOpensOnItNextTime()
        {
            ToCharacters("test");
            _p.Do("wait 0.3");
            string g = _p.Gui();
            // The list is in: the connecting step's "waiting for the list" status is gone.
            Assert.DoesNotContain("等角色列表", g);
            Assert.Contains("\"Tester　Lv5\"", g);
            Assert.Contains("\"1 / 2\"", g);
            Assert.Contains("\"选择角色（2/7）\"", g);
            _p.Do("click " + NextArrow(g));
            Assert.True(_p.Until(s => s.Contains("\"Helper　Lv20\"") && s.Contains("\"2 / 2\"")), "the arrow did not page:\n" + _p.Gui());
            _p.Do("click \"开始游戏\"");
            // 0x12 carries the list slot of the second character.
            Assert.True(_p.Until(_ => Sent(@"<- 0x12 body \[01 00 00 00")), Log);
            Assert.True(_p.Until(s => s.Contains("进入世界：Helper") && !Covered(s)), _p.Gui());

            // Out and in again: the list opens on the character played last.
            _p.Server.Command("send all C 0x20");
            Assert.True(_p.Until(s => s.Contains("\"确定\"")), _p.Gui());
            _p.Do("click \"确定\"");
            Assert.True(_p.Until(s => s.Contains("\"登录\"") && s.Contains("TextField")), _p.Gui());
            ToCharacters("test");
            Assert.True(_p.Until(s => s.Contains("\"Helper　Lv20\"") && s.Contains("\"2 / 2\"")), "not on the last played:\n" + _p.Gui());
            // Back on Tester (the arrow wraps from the first), so the other tests enter with it.
            _p.Do("click " + PrevArrow(_p.Gui()));
            Assert.True(_p.Until(s => s.Contains("\"Tester　Lv5\"")), _p.Gui());
            _p.Do("click \"开始游戏\"");
            Assert.True(_p.Until(s => s.Contains("进入世界：Tester") && !Covered(s)), _p.Gui());
        }

        [Fact]   // job 17
        public void CreateCharacter_TakenNameShowsTheReason_NewNameJoinsTheList()
        {
            ToCharacters("empty");
            Assert.Contains("还没有角色", _p.Gui());
            _p.Do("click \"创造角色\"");
            Assert.True(_p.Until(g => g.Contains("\"名字\"")), _p.Gui());
            // Until class and sex are picked, 创造角色 only asks for them.
            _p.Do("click \"创造角色\"");
            Assert.True(_p.Until(g => g.Contains("请先选择职业与性别")), _p.Gui());
            var row = _p.Gui().Split('\n').First(l => l.EndsWith("\"职业\"")).Split(' ');
            _p.Do("click " + At(F(row[1]) + 200, F(row[2]) + 13));
            Assert.True(_p.Until(g => g.Contains("\"法师\"")), _p.Gui());
            _p.Do("click \"法师\"");
            _p.Do("click " + _p.Centre("TextField", ""));
            _p.Do("type Tester");
            _p.Do("click \"创造角色\"");
            // The name is taken: 0x10 reason 2.
            Assert.True(_p.Until(g => g.Contains(L2.State.Lobby.LobbyState.CreateFailText(2))), "no reason:\n" + _p.Gui());
            // 0x0C: name, race 0 (human), sex 0 (male), class 10 (human mage), six zeros, hair A, colour A, face A.
            Assert.Contains(_p.ServerLog, l => l.Contains("<- 0x0C body [" + Utf16("Tester") + " 00 00 00 00 00 00 00 00 0A 00 00 00"));

            _p.Do("click " + _p.Centre("TextField", ""));
            for (int i = 0; i < 6; i++) _p.Do("key Backspace");
            _p.Do("type Maker");
            _p.Do("click \"创造角色\"");
            Assert.True(_p.Until(g => g.Contains("\"Maker　Lv1\"") && g.Contains("\"选择角色（1/7）\"")), "not in the list:\n" + _p.Gui() + "\n" + Log);
            // After 0x0F the list is asked for again (Ex 0x36).
            Assert.Contains(_p.ServerLog, l => l.Contains("<- 0xD0:0x0036"));
        }

        [Fact]   // job 18
        public void DeleteCharacter_TakesTwoClicksAndSendsItsSlot_AFailureShowsItsReason()
        {
            ToCharacters("second");
            Assert.Contains("\"Other　Lv3\"", _p.Gui());
            // A refusal (0x1E) is shown with its code.
            _p.Server.Command("send all C 0x1E D 3");
            Assert.True(_p.Until(g => g.Contains("删角失败（3）")), _p.Gui());

            _p.Do("click \"删除角色\"");
            Assert.True(_p.Until(g => g.Contains("\"确定删除？\"")), _p.Gui());
            Assert.DoesNotContain(_p.ServerLog, l => l.Contains("<- 0x0D"));
            _p.Do("click \"确定删除？\"");
            Assert.True(_p.Until(g => g.Contains("还没有角色") && g.Contains("\"选择角色（0/7）\"")), "still listed:\n" + _p.Gui());
            Assert.Contains(_p.ServerLog, l => l.Contains("<- 0x0D body [00 00 00 00]"));
        }
    }
}
