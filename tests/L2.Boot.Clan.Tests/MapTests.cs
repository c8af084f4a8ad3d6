using System.Globalization;
using System.IO;
using System.Linq;
using L2.Boot.Tests;
using L2.Data.L2text;
using Xunit;

namespace L2.Boot.Clan.Tests
{
    /// <summary>Group P of jobs.md: the world map, teleport bookmarks, the airship list and the town map.</summary>
    [Collection("game")]
    public sealed class MapTests : ActionWindowTest
    {
        public MapTests(Player p) : base(p) { }

        [Fact]  // job 108
        public void WorldMap_AsksForTheWorldInfoAndShowsTimeSealsAndItsLists()
        {
            EnterWorld();
            // 0xF2 game time (minute 870 = 14:30, 6 days a day), 0x73 seven signs period 2 (dawn).
            _p.Server.Command("send all C 0xF2 D 870 D 6");
            _p.Server.Command("send all C 0x73 H 258");
            if (_p.Gui().Contains("\"放大地图\"")) _p.Do("click 1207 690");
            _p.Do("click 1207 690");
            Assert.True(_p.Until(g => g.Contains("\"放大地图\"")), "no map:\n" + _p.Gui());
            Assert.True(_p.Until(_ => Sent(@"<- 0xD0:0x002B") && Sent(@"<- 0xD0:0x0058")), Log);
            string g = _p.Gui();
            Assert.Contains("\"下午 2:3", g);
            Assert.Contains("\"七封印：封印有效期间（黎明）\"", g);

            // 世界信息: cursed weapons (Ex 0x47: one held at 100, 200) and dominions (Ex 0x92).
            _p.Server.Command("sendex all 0x47 D 1 D 8190 D 1 D 100 D 200 D -300");
            _p.Server.Command("sendex all 0x92 D 1 D 81 S gludio_dominion S Knights D 2 D 1 D 2 D 0");
            if (!_p.Gui().Contains("\"领地守护物\"")) _p.Do("click \"世界信息\"");
            _p.Do("click \"被诅咒的武器\"");
            Assert.True(_p.Until(s => s.Contains("被诅咒的武器 8190　有人持有　100, 200")), _p.Gui());
            _p.Do("click \"领地守护物\"");
            Assert.True(_p.Until(s => s.Contains("古鲁丁领地　Knights　守护物 2 个")), _p.Gui());
            CloseWindow("地图");
        }

        [Fact]  // job 109
        public void Bookmarks_OpenFromAction64_ListSaveAndTeleport()
        {
            Actions();
            EnterWorld();
            if (!_p.Gui().Contains("\"基本动作\"")) _p.Do("click 1207 649");
            Assert.True(_p.Until(g => g.Contains("\"基本动作\"")), "no action window:\n" + _p.Gui());
            // The second cell of the basic actions (64) tapped twice: picked, then used.
            string cell = Cell("基本动作", 1);
            _p.Do("click " + cell);
            _p.Do("click " + cell);
            Assert.True(_p.Until(_ => Sent(@"<- 0xD0:0x0051 body \[00 00 00 00\]")), Log);
            // Ex 0x84: D, slots 10, one bookmark: id 7 at 100, 200, -300, "Home", icon 1, tag "T".
            _p.Server.Command("sendex all 0x84 D 0 D 10 D 1 D 7 D 100 D 200 D -300 S Home D 1 S T");
            Assert.True(_p.Until(g => g.Contains("\"Home  [T]\"") && g.Contains("\"已存 1／10 格\"")), _p.Gui());

            _p.Do("click \"储存目前位置\"");
            Assert.True(_p.Until(g => g.Contains("\"名字\"")), _p.Gui());
            _p.Do("click " + FieldAfter("名字"));
            _p.Do("type Camp");
            _p.Do("click \"确定\"");
            Assert.True(_p.Until(_ => Sent(@"<- 0xD0:0x0051 body \[01 00 00 00 " + Utf16("Camp") + @" 01 00 00 00 00 00\]")), Log);

            _p.Do("click \"Home  [T]\"");
            _p.Do("click \"传送\"");
            Assert.True(_p.Until(_ => Sent(@"<- 0xD0:0x0051 body \[04 00 00 00 07 00 00 00\]")), Log);
            CloseWindow("动作");
        }

        [Fact]  // job 111
        public void AirshipList_OpensOnEx0x9AAndAPickSendsItsIndex()
        {
            EnterWorld();
            // Ex 0x9A: dock 1, one destination: index 3, fuel 50, at 10, 20, 30.
            _p.Server.Command("sendex all 0x9A D 1 D 1 D 3 D 50 D 10 D 20 D 30");
            Assert.True(_p.Until(g => g.Contains("目的地 3　燃料 50　(10,20)")), _p.Gui());
            _p.Do("click \"目的地 3\"");
            Assert.True(_p.Until(_ => Sent(@"<- 0xD0:0x0038 body \[04 00 00 00 03 00 00 00\]")), Log);
            Assert.True(_p.Until(g => !g.Contains("目的地 3")), _p.Gui());
        }

        [Fact]  // job 112
        public void TownMapInfoAndRadar_ShowTheTextBoxAndAMarkerUntilCleared()
        {
            EnterWorld();
            _p.Server.Command("send all C 0xEA S town_gludio D 100 D 200");
            Assert.True(_p.Until(g => g.Contains("\"地图：town_gludio\"") && g.Contains("\"位置：100, 200\"")), _p.Gui());
            CloseWindow("城镇地图");
            // 0xF1 radar: kind 0 adds a marker, kind 2 clears them. This one is 1338 east and 729
            // south of me (1524 away) and I face east: its distance shows ahead and to the right,
            // off the screen's edges.
            float[] marker(string g) => g.Split('\n').Where(l => l.StartsWith("Label ") && l.EndsWith(" \"1524\""))
                .Select(l => l.Split(' ').Skip(1).Take(2).Select(v => float.Parse(v, CultureInfo.InvariantCulture)).ToArray()).FirstOrDefault();
            _p.Server.Command("send all C 0xF1 D 0 D 0 D -70000 D 259000 D -3104");
            Assert.True(_p.Until(g => marker(g) is { } m && m[0] > 640 && m[0] < 1200 && m[1] > 60 && m[1] < 360), _p.Gui());
            _p.Server.Command("send all C 0xF1 D 2 D 0 D 0 D 0 D 0");
            Assert.True(_p.Until(g => marker(g) == null), _p.Gui());
        }

        /// <summary>The centre of the first text field drawn after a label.</summary>
        string FieldAfter(string label)
        {
            var lines = _p.Gui().Split('\n');
            int i = System.Array.FindIndex(lines, l => l.StartsWith("Label ") && l.EndsWith("\"" + label + "\""));
            var f = lines.Skip(i).First(l => l.StartsWith("TextField ")).Split(' ');
            float x = float.Parse(f[1], CultureInfo.InvariantCulture) + float.Parse(f[3], CultureInfo.InvariantCulture) / 2;
            float y = float.Parse(f[2], CultureInfo.InvariantCulture) + float.Parse(f[4], CultureInfo.InvariantCulture) / 2;
            return x.ToString("0", CultureInfo.InvariantCulture) + " " + y.ToString("0", CultureInfo.InvariantCulture);
        }
    }
}
