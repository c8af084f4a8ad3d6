using System;
using System.IO;
using System.Linq;
using L2.Boot.Tests;
using Xunit;

namespace L2.Boot.Lobby.Tests
{
    /// <summary>
    /// Jobs of entering and seeing the world, and of moving in it: the world built on entry, the
    /// greeting, teleports, cutscenes, observing, walking, jumping and the chat's commands.
    /// </summary>
    [Collection("game")]
    public sealed class WorldEntryTests : GameTest
    {
        public WorldEntryTests(Player p) : base(p) { }

        /// <summary>Tester's object id: the first the stand-in server hands out (data.json).</summary>
        const int Me = 0x10000000;

        static float F(string s) => float.Parse(s, System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>A point for click: "X Y".</summary>
        static string At(float x, float y) => FormattableString.Invariant($"{x} {y}");

        [Fact]   // jobs 20 and 23
        public void Entering_BuildsTheWorldAtTheCharactersBlock_AndGreetsTheServerOnce()
        {
            EnterWorld();
            // (-71338, 258271) lies in block 17_25; with no terrain in ClientData the screen says so.
            Assert.Contains("这块地图（17_25）还没转", _p.Gui());
            _p.Do("wait 0.5");
            // The bypass 0x23 "_friendhello", once.
            Assert.Single(_p.ServerLog, l => l.Contains("<- 0x23 body [" + Utf16("_friendhello") + "]"));
        }

        [Fact]   // job 21
        public void ActorsOfTheWorld_GetTheirPlates_AndLoseThemWhenDeleted()
        {
            EnterWorld();
            // The system menu's 调试字 shows how many objects are around and how many plates are up.
            SystemMenu("调试字");
            var m = Overlay();
            Assert.True(m.Success, "no debug text:\n" + _p.Gui());
            // The server's three NPCs are in, with plates on the ones in sight.
            Assert.Equal("3", m.Groups[1].Value);
            int plates = int.Parse(m.Groups[2].Value);
            Assert.True(plates > 0, _p.Gui());
            // 0x08 DeleteObject for the nearest NPC takes it and its plate away.
            _p.Server.Command("send all C 0x08 D 0x10000009 D 0");
            Assert.True(_p.Until(_ => Overlay() is { Success: true } o && o.Groups[1].Value == "2" && o.Groups[2].Value == (plates - 1).ToString()),
                "not removed:\n" + _p.Gui());
            SystemMenu("调试字");
            Assert.True(_p.Until(_ => !Overlay().Success), _p.Gui());
        }

        System.Text.RegularExpressions.Match Overlay() =>
            System.Text.RegularExpressions.Regex.Match(_p.Gui(), @"NPC (\d+)　名字牌 (\d+)");

        /// <summary>Opens the system menu (the menu bar's last icon, bottom right) and picks an entry.</summary>
        void SystemMenu(string entry)
        {
            var b = _p.Gui().Split('\n').Where(l => l.StartsWith("Button ") && l.EndsWith(" \"\"")).Select(l => l.Split(' '))
                .OrderBy(a => F(a[1]) + F(a[2]) * 10).Last();
            if (!_p.Gui().Contains("\"系统选单\"")) _p.Do("click " + At(F(b[1]) + 19, F(b[2]) + 19));
            Assert.True(_p.Until(s => s.Contains("\"系统选单\"")), "no system menu:\n" + _p.Gui());
            _p.Do("click \"" + entry + "\"");
        }

        [Fact]   // job 24
        public void TeleportOfMyself_CoversTheScreenAnswersAndClosesTheNpcDialog()
        {
            EnterWorld();
            // NpcHtmlMessage from an NPC: the dialog opens.
            _p.Server.Command("send all C 0x19 D 0x10000009 S \"<html><body>Hello traveller</body></html>\"");
            Assert.True(_p.Until(g => g.Contains("Hello traveller")), "no dialog:\n" + _p.Gui());
            // Another one's teleport: no answer, the dialog stays, no cover.
            _p.Server.Command("send all C 0x22 D 0x1000000A D -71500 D 258500 D -3104 D 0 D 0");
            _p.Do("wait 0.3");
            Assert.DoesNotContain(_p.ServerLog, l => l.Contains("<- 0x3A"));
            Assert.Contains("Hello traveller", _p.Gui());
            Assert.False(Covered(_p.Gui()));
            // Mine: the client answers 0x3A (appearing), covers the screen while block 21_19
            // loads, and closes the dialog.
            _p.Server.Command($"send all C 0x22 D {Me} D 46934 D 51467 D -2977 D 0 D 0");
            Assert.True(_p.Until(_ => Sent(@"<- 0x3A body \[\]")), Log);
            Assert.True(_p.Until(Covered), "no cover:\n" + _p.Gui());
            Assert.DoesNotContain("Hello traveller", _p.Gui());
        }

        [Fact]   // job 25
        public void Cutscene_PlaysWithTheHudHiddenAndOneSkipReportsItsEndOnce()
        {
            // Scene 7 of the client's scene file: one minute with nothing in it.
            Directory.CreateDirectory(Path.Combine(TestSettings.ClientData, "Scenes"));
            File.WriteAllText(Path.Combine(TestSettings.ClientData, "Scenes", "场景.json"), "{\"7\":{\"items\":[{\"t\":60000}]}}");
            EnterWorld();
            _p.Server.Command("sendex all 0x99 D 7");
            Assert.True(_p.Until(g => g.Contains("\"跳过\"") && !g.Contains("\"全部\"")), "no scene:\n" + _p.Gui());
            _p.Do("click \"跳过\"");
            // Ex 0x5B with the scene id, once: the HUD comes back without a scene's bars (and their 略过).
            Assert.True(_p.Until(g => g.Contains("\"全部\"") && Sent(@"<- 0xD0:0x005B body \[07 00 00 00\]")), Log);
            Assert.DoesNotContain("过场动画 7", _p.Gui());
            Assert.Single(_p.ServerLog, l => l.Contains("<- 0xD0:0x005B"));
        }

        [Fact]   // job 26
        public void Observing_ShowsTheBarWhoseEndButtonAsksToReturn()
        {
            EnterWorld();
            _p.Server.Command("send all C 235 D -71000 D 258000 D -3100");
            Assert.True(_p.Until(g => g.Contains("\"观战中\"") && g.Contains("\"结束\"")), "no observer bar:\n" + _p.Gui());
            _p.Do("click \"结束\"");
            Assert.True(_p.Until(_ => Sent(@"<- 0xC1 body \[\]")), Log);
            // The end of observing (236) takes the bar away.
            _p.Server.Command("send all C 236 D -71338 D 258271 D -3104");
            Assert.True(_p.Until(g => !g.Contains("\"观战中\"")), _p.Gui());
        }

        [Fact]   // job 28
        public void HoldingW_WalksForwardFromWhereIStand_AndReleasingStops()
        {
            EnterWorld();
            _p.Do("keydown W");
            _p.Do("wait 0.4");
            _p.Do("keyup W");
            _p.Do("wait 0.3");
            // 0x0F MoveFrom: the destination 250 ahead along heading 0 (+x), then the origin,
            // then 1; the first one starts where the server put me.
            var first = System.Text.RegularExpressions.Regex.Match(_p.ServerLog.First(l => l.Contains("<- 0x0F")), @"body \[([^\]]*)\]").Groups[1].Value
                .Split(' ').Select(h => Convert.ToByte(h, 16)).ToArray();
            int D(int i) => BitConverter.ToInt32(first, 4 * i);
            Assert.Equal(28, first.Length);
            Assert.Equal(D(3) + 250, D(0));
            Assert.Equal((D(4), D(5), 1), (D(1), D(2), D(6)));
            Assert.Equal(258271, D(4));
            // 0x47 StopMove where the walk was cut short, heading 0.
            Assert.True(_p.Until(_ => Sent(@"<- 0x47 body \[(.. ){4}DF F0 03 00 E0 F3 FF FF 00 00 00 00\]")), Log);
            Assert.True(_p.ServerLog.ToList().FindIndex(l => l.Contains("<- 0x47")) > _p.ServerLog.ToList().FindIndex(l => l.Contains("<- 0x0F")));
        }

        [Fact]   // jobs 28 and 31: the own store blocks both
        public void WithMyStoreOpen_WNeitherWalksNorSpaceJumps_AndChatSaysWhy()
        {
            EnterWorld();
            // UserInfo (0x32) for me, field by field as UserInfo.Handle reads it, up to the store
            // type 1 (selling); the tail is left out.
            string zeros = new string('0', 2 * (26 * 4 * 3 + 8));
            _p.Server.Command($"send all C 0x32 D -71338 D 258271 D -3104 D 0 D {Me} S Tester D 0 D 0 D 0 D 5 Q 2500 F 0.1"
                + " D 40 D 30 D 43 D 21 D 11 D 25 D 140 D 120 D 60 D 50 D 120 D 0 D 1000 D 0 X " + zeros
                + " D 4 D 300 D 72 D 33 D 33 D 44 D 3 D 333 D 0 D 47 D 0 D 0"
                + " D 115 D 80 X " + new string('0', 48) + " F 1 F 1 F 9 F 23"
                + " D 1 D 0 D 0 D 0 S \"\" D 0 D 0 D 0 D 0 D 0 C 0 C 1 C 0");
            _p.Do("wait 0.3");
            _p.Do("keydown W");
            _p.Do("wait 0.3");
            _p.Do("keyup W");
            _p.Do("key Space");
            Assert.True(_p.Until(g => g.Contains("摆摊中不能移动")), "no notice:\n" + _p.Gui());
            Assert.DoesNotContain(_p.ServerLog, l => l.Contains("<- 0x0F"));
            Assert.DoesNotContain(_p.ServerLog, l => l.Contains("<- 0x23 body [" + Utf16("_friendjump 1") + "]"));
        }

        [Fact]   // job 29
        public void DoubleClickOnTheGround_RunsThere_OffTheGroundNothingGoesOut()
        {
            // A flat block of terrain, 22_20 (x and y 65536..98304), at height 0.
            string dir = Path.Combine(TestSettings.ClientData, "Terrain", "22_20");
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "terrain.json"),
                "{\"location\":[81920,81920,0],\"scale\":[2048,2048,64],\"size\":[17],\"layers\":[]}");
            File.WriteAllBytes(Path.Combine(dir, "height.r16"), Enumerable.Repeat(new byte[] { 0x00, 0x80 }, 17 * 17).SelectMany(b => b).ToArray());
            EnterWorld();
            // Where there is no terrain (block 17_25) a double click finds no ground.
            _p.Do("dclick 640 520");
            _p.Do("wait 0.3");
            Assert.DoesNotContain(_p.ServerLog, l => l.Contains("<- 0x0F") || l.Contains("<- 0x1F"));
            // Taken to the flat block, the same double click runs forward onto it.
            _p.Server.Command($"send all C 0x22 D {Me} D 81920 D 81920 D 0 D 0 D 0");
            Assert.True(_p.Until(g => !Covered(g)) && _p.Until(_ => Sent(@"<- 0x3A")), _p.Gui());
            _p.Do("wait 0.5");
            // Low on the screen: the ground between the camera (behind me, looking along +x) and me.
            _p.Do("dclick 640 520");
            // 0x0F: a destination on the block's ground (z 0) just short of me, from where I stand.
            const string run = @"<- 0x0F body \[(.. .. .. ..) 00 40 01 00 00 00 00 00 00 40 01 00 00 40 01 00 00 00 00 00 01 00 00 00\]";
            Assert.True(_p.Until(_ => Sent(run)), Log);
            var x = System.Text.RegularExpressions.Regex.Match(_p.ServerLog.First(l => System.Text.RegularExpressions.Regex.IsMatch(l, run)), run).Groups[1].Value;
            int dx = BitConverter.ToInt32(x.Split(' ').Select(h => Convert.ToByte(h, 16)).ToArray(), 0);
            Assert.InRange(dx, 81920 - 1000, 81919);

            // The stand-in keeps where I ran to: back home, and a step with W tells it, so the
            // other tests start near the NPCs again.
            _p.Server.Command($"send all C 0x22 D {Me} D -71338 D 258271 D -3104 D 0 D 0");
            Assert.True(_p.Until(_ => _p.ServerLog.Count(l => l.Contains("<- 0x3A")) == 2), Log);
            _p.Do("keydown W");
            _p.Do("keyup W");
            Assert.True(_p.Until(_ => Sent(@"<- 0x47 body \[(.. ){4}DF F0 03 00 ")), Log);
        }

        [Fact]   // job 31
        public void Space_JumpsWithTheJumpBypass_ButNotWhileTyping()
        {
            EnterWorld();
            // Typing a space into the chat line is no jump.
            _p.Do("click " + _p.Centre("TextField", ""));
            _p.Do("key Space");
            _p.Do("wait 0.2");
            Assert.DoesNotContain(_p.ServerLog, l => l.Contains("<- 0x23 body [" + Utf16("_friendjump 1") + "]"));
            // Away from the field, Space jumps.
            _p.Do("click 640 200");
            _p.Do("wait 0.5");
            _p.Do("key Space");
            Assert.True(_p.Until(_ => Sent(@"<- 0x23 body \[" + Utf16("_friendjump 1") + @"\]")), Log);
        }
    }
}
