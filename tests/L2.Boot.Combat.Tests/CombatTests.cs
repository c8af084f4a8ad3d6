using System;
using System.Globalization;
using System.Linq;
using L2.Boot;
using UnityEngine;
using Xunit;

namespace L2.Boot.Tests
{
    /// <summary>
    /// Targeting and combat (jobs.md group F) through the game screen: clicks on bodies and
    /// windows, keys and chat commands, and the server's combat messages pushed by hand.
    /// The stand-in server gives ids in its data order: Tester 0x10000000, the guide NPC
    /// 0x10000009 (in front of the camera), the two monsters 0x1000000A and 0x1000000B.
    /// </summary>
    [Collection("game")]
    public sealed class CombatTests : GameTest
    {
        public CombatTests(Player p) : base(p) { }

        const int Me = 0x10000000, Guide = 0x10000009, Mob1 = 0x1000000A, Mob2 = 0x1000000B;

        [Fact]
        public void ClickOnABody_SelectsIt_TheTargetFrameShowsItsName_AndItsXCancels()
        {
            EnterWorld();
            _p.Do("click " + OnScreen(-71100, 258200, -3104));
            Assert.True(_p.Until(_ => Sent(@"<- 0x1F body \[" + Hex(Guide))), Log);
            // The server's 0xB9 makes it the target: the HUD's target frame comes up with its name.
            Assert.True(_p.Until(g => TargetFrame(g) && g.Contains("\"NPC 30001\"")), _p.Gui());
            // The frame's X (the shipped layout's btnClose, 167, 12 in the frame) cancels: 0x48.
            _p.Do("click 723 13");
            Assert.True(_p.Until(_ => Sent(@"<- 0x48 body")), Log);
            // That click puts the HUD in front; the chat's tab brings the windows back.
            _p.Do("click \"全部\"");
        }

        [Fact]
        public void DoubleClickOnABody_SelectsAndThenInteracts()
        {
            EnterWorld();
            _p.Do("dclick " + OnScreen(-71100, 258200, -3104));
            // The first 0x1F selects; once 0xB9 confirms it, the second one interacts.
            Assert.True(_p.Until(_ => Count(@"<- 0x1F body \[" + Hex(Guide)) == 2), Log);
            // A further click on the current target interacts again.
            _p.Do("click " + OnScreen(-71100, 258200, -3104));
            Assert.True(_p.Until(_ => Count(@"<- 0x1F body \[" + Hex(Guide)) == 3), Log);
        }

        [Fact]
        public void ClickOnOwnStatusFrame_SelectsMyself()
        {
            EnterWorld();
            _p.Do("click 100 40");
            Assert.True(_p.Until(_ => Sent(@"<- 0x1F body \[" + Hex(Me))), Log);
            // That click puts the HUD in front of the windows, and the next click on a window
            // does not reach its controls (the chat input stays unfocused, even in the next
            // session). A click on the chat's tab brings the windows back for later tests.
            _p.Do("click \"全部\"");
        }

        [Fact]
        public void KeyOne_AttacksTheTarget_AsksForOneWithoutIt_AndIsOnlyTextInTheChatLine()
        {
            EnterWorld();
            _p.Do("click " + Ground);
            _p.Do("key 1");
            Assert.True(_p.Until(g => g.Contains("先选一个目标")), _p.Gui());
            Assert.False(Sent(@"<- 0x01 "), Log);
            Chat("/nexttarget");
            Assert.True(_p.Until(_ => Sent(@"-> 0xB9")), Log + "\n" + _p.Gui());
            // Typed in the chat line, 1 is text: no attack.
            _p.Do("click " + _p.Centre("TextField", ""));
            _p.Do("key 1");
            _p.Do("wait 0.3");
            Assert.False(Sent(@"<- 0x01 "), Log);
            _p.Do("click " + Ground);
            _p.Do("key 1");
            // 0x01 Attack: the target, then my own x, y, z and the force byte.
            Assert.True(_p.Until(_ => Sent(@"<- 0x01 body \[" + Hex(Mob1) + " " + Hex(-71338) + " " + Hex(258271) + " " + Hex(-3104) + " 00\\]")), Log);
        }

        [Fact]
        public void CtrlClick_SelectsAndThenAttacks()
        {
            EnterWorld();
            _p.Do("keydown LeftControl");
            _p.Do("click " + OnScreen(-71100, 258200, -3104));
            _p.Do("keyup LeftControl");
            Assert.True(_p.Until(_ => Sent(@"<- 0x1F body \[" + Hex(Guide))), Log);
            // Once the selection is confirmed the attack follows without another click.
            Assert.True(_p.Until(_ => Sent(@"<- 0x01 body \[" + Hex(Guide))), Log);
        }

        [Fact]
        public void NextTargetAndAssist_PickTheNearestMonsterAndTheTargetsTarget()
        {
            EnterWorld();
            Chat("/nexttarget");
            // The nearer monster first; the guide NPC is not attackable and is skipped.
            Assert.True(_p.Until(_ => Sent(@"<- 0x1F body \[" + Hex(Mob1))), Log);
            Assert.True(_p.Until(_ => Sent(@"-> 0xB9")), Log);
            // Pressed again, it moves on past the current target.
            Chat("/nexttarget");
            Assert.True(_p.Until(_ => Sent(@"<- 0x1F body \[" + Hex(Mob2))), Log);
            Assert.True(_p.Until(_ => Count(@"-> 0xB9") == 2), Log);
            // The monster now targets the guide (0x23 TargetSelected); /assist selects that.
            _p.Server.Command($"send all C 0x23 D {Mob2} D {Guide} D -72000 D 258000 D -3104 D 0");
            _p.Do("wait 0.3");
            Chat("/assist");
            Assert.True(_p.Until(_ => Sent(@"<- 0x1F body \[" + Hex(Guide))), Log);
        }

        [Fact]
        public void Death_ShowsTheRestartChoicesAndThePickGoesOut_ReviveHidesThem()
        {
            EnterWorld();
            // Another body's death leaves the screen alone.
            _p.Server.Command($"send all C 0x00 D {Mob1} D 1 D 0 D 0 D 0 D 1 D 0 D 0");
            _p.Do("wait 0.3");
            Assert.DoesNotContain("回到村庄", _p.Gui());
            // 0x00 Die: may go to the village and be revived in place, nothing else.
            _p.Server.Command($"send all C 0x00 D {Me} D 1 D 0 D 0 D 0 D 0 D 1 D 0");
            Assert.True(_p.Until(g => g.Contains("\"回到村庄\"") && g.Contains("\"原地复活\"")), _p.Gui());
            Assert.DoesNotContain("回到城堡", _p.Gui());
            _p.Do("click \"原地复活\"");
            // 0x7D carries the point's own code (5 in place), not its row.
            Assert.True(_p.Until(_ => Sent(@"<- 0x7D body \[05 00 00 00\]")), Log);
            // One pick per death: a second click sends nothing more.
            _p.Do("click \"回到村庄\"");
            _p.Do("wait 0.3");
            Assert.Equal(1, Count(@"<- 0x7D "));
            _p.Server.Command($"send all C 0x01 D {Me}");
            Assert.True(_p.Until(g => !g.Contains("回到村庄")), _p.Gui());
        }

        [Fact]
        public void ServerQuestion_ShowsTheBoxAndOkSendsTheAnswer()
        {
            EnterWorld();
            // 0xF3 ConfirmDlg: message 1510, one text parameter, 15 s, asked by the guide.
            _p.Server.Command($"send all C 0xF3 D 1510 D 1 D 0 S GM D 15000 D {Guide}");
            Assert.True(_p.Until(g => g.Contains("（讯息 1510）") && g.Contains("\"确定\"") && g.Contains(" 秒\"")), _p.Gui());
            _p.Do("click \"确定\"");
            // 0xC6: the message id, yes, the asker.
            Assert.True(_p.Until(_ => Sent(@"<- 0xC6 body \[E6 05 00 00 01 00 00 00 " + Hex(Guide) + @"\]")), Log);
            Assert.True(_p.Until(g => !g.Contains("\"取消\"")), _p.Gui());
        }

        [Fact]
        public void ServerQuestions_WaitTheirTurn_AndAnExpiredOneGoesAwayUnanswered()
        {
            EnterWorld();
            _p.Server.Command("send all C 0xF3 D 1510 D 0");
            _p.Server.Command("send all C 0xF3 D 1511 D 0");
            Assert.True(_p.Until(g => g.Contains("（讯息 1510）") && !g.Contains("（讯息 1511）")), _p.Gui());
            _p.Do("click \"取消\"");
            Assert.True(_p.Until(_ => Sent(@"<- 0xC6 body \[E6 05 00 00 00 00 00 00 00 00 00 00\]")), Log);
            // The second one comes up once the first is answered.
            Assert.True(_p.Until(g => g.Contains("（讯息 1511）")), _p.Gui());
            _p.Do("click \"确定\"");
            Assert.True(_p.Until(_ => Sent(@"<- 0xC6 body \[E7 05 00 00 01 00 00 00 00 00 00 00\]")), Log);
            // Half a second to answer: the box shows, then leaves by itself, and nothing is sent.
            _p.Server.Command("send all C 0xF3 D 1512 D 0 D 500");
            Assert.True(_p.Until(g => g.Contains("（讯息 1512）")), _p.Gui());
            Assert.True(_p.Until(g => !g.Contains("（讯息 1512）")), _p.Gui());
            Assert.Equal(2, Count(@"<- 0xC6 "));
        }

        [Fact]
        public void StatusPushes_ReachTheStatusWindowAndTheScreen()
        {
            EnterWorld();
            _p.Do("key alt+t");
            Assert.True(_p.Until(g => g.Contains("\"所属血盟\"")), _p.Gui());
            // 0x18 StatusUpdate for me: HP 77 of 150, in the window and in the HUD's status frame
            // (its text and shadow).
            _p.Server.Command($"send all C 0x18 D {Me} D 2 D 9 D 77 D 10 D 150");
            Assert.True(_p.Until(g => g.Split('\n').Count(l => l.EndsWith("\"77/150\"")) > 2), _p.Gui());
            // Ex 0x39 screen message with its own text (npcString -1).
            _p.Server.Command("sendex all 0x39 D 0 D 0 D 2 D 0 D 1 D 0 D 0 D 0 D 5000 D 0 D -1 S \"Watch out\"");
            Assert.True(_p.Until(g => g.Contains("\"Watch out\"")), _p.Gui());
            // Ex 0x8E UI timer: counting down from 2:30 to 0:00, titled by its one parameter.
            _p.Server.Command("sendex all 0x8E D 0 D 0 D 0 D 0 S 0 S 2 S 30 S 0 S 0 D -1 S Race");
            Assert.True(_p.Until(g => g.Contains("\"Race\"") && (g.Contains("\"02:30\"") || g.Contains("\"02:29\""))), _p.Gui());
            // Action 1 hides it.
            _p.Server.Command("sendex all 0x8E D 0 D 1 D 0 D 0 S 0 S 0 S 0 S 0 S 0 D -1");
            Assert.True(_p.Until(g => !g.Contains("\"Race\"")), _p.Gui());
            _p.Do("key alt+t");
            Assert.True(_p.Until(g => !g.Contains("\"所属血盟\"")), _p.Gui());
        }

        [Fact]
        public void AltT_OpensAndClosesTheStatusWindowWithoutAsking()
        {
            EnterWorld();
            _p.Do("click " + Ground);
            _p.ServerLog.Clear();
            _p.Do("key alt+t");
            Assert.True(_p.Until(g => g.Contains("\"Lv 5  职业 0\"") && g.Contains("\"攻击力\"") && g.Contains("\"PVP/PK\"")), _p.Gui());
            _p.Do("key alt+t");
            Assert.True(_p.Until(g => !g.Contains("\"攻击力\"")), _p.Gui());
            Assert.DoesNotContain(_p.ServerLog, l => l.Contains(" <- "));
        }

        // ---- helpers ----

        /// <summary>Where a body's middle (20 units above its feet) shows on screen, in GUI coordinates.</summary>
        static string OnScreen(int x, int y, int z)
        {
            var w = Camera.main.WorldToScreenPoint(L2.World.Coords.WorldCoords.ToUnity(x, y, z) + Vector3.up * 20f);
            return w.x.ToString("0", CultureInfo.InvariantCulture) + " " + (Screen.height - w.y).ToString("0", CultureInfo.InvariantCulture);
        }

        /// <summary>The HUD's target frame: a box along the top edge, centred on the screen.</summary>
        static bool TargetFrame(string gui) => gui.Split('\n').Any(l =>
        {
            var f = l.Split(' ');
            return f[0] == "Texture" && f.Length > 5 && f[2] == "0" && Math.Abs(float.Parse(f[1], CultureInfo.InvariantCulture) + float.Parse(f[3], CultureInfo.InvariantCulture) / 2 - Screen.width / 2f) < 2f;
        });

        /// <summary>
        /// Types a line into the chat's input (clearing what an earlier session left there),
        /// sends it with Return and clicks on empty ground to leave the input.
        /// </summary>
        void Chat(string line)
        {
            var f = _p.Gui().Split('\n').First(l => l.StartsWith("TextField")).Split(' ', 6);
            float x = F(f[1]) + F(f[3]) / 2, y = F(f[2]) + F(f[4]) / 2;
            _p.Do("click " + S(x) + " " + S(y));
            for (int i = f.Length > 5 ? f[5].Trim('"').Length : 0; i > 0; i--) _p.Do("key Backspace");
            _p.Do("type " + line);
            _p.Do("key Return");
            _p.Do("click " + Ground);
        }

        /// <summary>A spot of bare ground, clear of windows and bodies.</summary>
        const string Ground = "900 200";

        static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);
        static string S(float v) => v.ToString("0", CultureInfo.InvariantCulture);

        static string Hex(int v) => string.Join(" ", BitConverter.GetBytes(v).Select(b => b.ToString("X2")));

        int Count(string pattern) => _p.ServerLog.Count(l => System.Text.RegularExpressions.Regex.IsMatch(l, pattern));
    }
}
