using System.Globalization;
using System.Linq;
using L2.Boot.Tests;
using Xunit;

namespace L2.Boot.Clan.Tests
{
    /// <summary>
    /// Group Q of jobs.md: the shortcut bar. Its cells and buttons come from the layout file that
    /// ships with the client (L2.UI/uiconfig.ini; the tests' client data has none).
    /// </summary>
    [Collection("game")]
    public sealed class ShortcutTests : ActionWindowTest
    {
        public ShortcutTests(Player p) : base(p) { }

        /// <summary>0x45: action 0 (坐下) in slot 1, skill 3 level 1 in slot 2.</summary>
        const string Bar = "send all C 0x45 D 2 D 3 D 1 D 0 D 0 D 2 D 2 D 3 D 1 C 0 D 0";

        [Fact]  // job 115
        public void PinMacro_AsksForACellAndRegistersTheMacroThere()
        {
            EnterWorld();
            _p.Server.Command("send all C 0xE8 D 1 C 0 C 1 C 1 D 5 S Hi S \"\" S HA C 1 C 1 C 1 C 3 D 0 C 0 S \"hello all\"");
            _p.Do("key alt+r");
            Assert.True(_p.Until(g => g.Contains("\"Hi\"")), _p.Gui());
            _p.Do("click \"Hi\"");
            _p.Do("click \"放快捷栏\"");
            Assert.True(_p.Until(g => g.Contains("点一格放上「Hi」")), _p.Gui());
            _p.Do("click " + Cell(1));
            // 0x3D: type 4 (macro), slot 0, id 5, level 0, 0.
            Assert.True(_p.Until(_ => Sent(@"<- 0x3D body \[04 00 00 00 00 00 00 00 05 00 00 00 00 00 00 00 00 00 00 00\]")), Log);
            Assert.True(_p.Until(g => !g.Contains("点一格放上")), _p.Gui());
            // Once the server's 0x44 puts it there, the cell runs the macro: its line is said.
            _p.Server.Command("send all C 0x44 D 4 D 0 D 5 D 0");
            _p.Do("wait 0.3");
            _p.Do("key alt+r");
            CloseWindow("按键宏");
            // The cell is captioned with the macro's acronym.
            Assert.True(_p.Until(g => g.Contains("\"HA\"")), _p.Gui());
            _p.Do("click " + Cell(1));
            Assert.True(_p.Until(_ => Sent(@"<- 0x49 body \[" + Utf16("hello all") + @" 00 00 00 00\]")), Log);
        }

        [Fact]  // job 116
        public void BarCells_UseTheirActionAndSkill()
        {
            EnterWorld();
            _p.Server.Command(Bar);
            _p.Do("wait 0.3");
            _p.Do("click " + Cell(2));
            Assert.True(_p.Until(_ => Sent(@"<- 0x56 body \[00 00 00 00 00 00 00 00 00\]")), Log);
            _p.Do("click " + Cell(3));
            Assert.True(_p.Until(_ => Sent(@"<- 0x39 body \[03 00 00 00 00 00 00 00 00\]")), Log);
        }

        [Fact]  // job 117
        public void Arrange_BagItemOnACellMoveACellAndDragItOff()
        {
            Actions();
            EnterWorld();
            _p.Server.Command(Bar);
            _p.Do("wait 0.3");
            // A cell dragged onto an empty one moves there: registered at slot 4, slot 1 deleted.
            _p.Do("drag " + Cell(2) + " " + Cell(5));
            Assert.True(_p.Until(_ => Sent(@"<- 0x3D body \[03 00 00 00 04 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00\]")), Log);
            Assert.True(_p.Until(_ => Sent(@"<- 0x3F body \[01 00 00 00\]")), Log);
            // The server's 0x44 puts it in slot 4; dragged off the bar into the world, it is deleted.
            _p.Server.Command("send all C 0x44 D 3 D 4 D 0 D 0");
            _p.Do("wait 0.3");
            _p.Do("drag " + Cell(5) + " 640 300");
            Assert.True(_p.Until(_ => Sent(@"<- 0x3F body \[04 00 00 00\]")), Log);
            // An item picked in the bag, then a cell: registered there by its object id.
            _p.Do("key alt+i");
            Assert.True(_p.Until(g => g.Contains("道具清单") && g.Contains("\"250\"")), _p.Gui());
            _p.Do("click \"250\"");
            Assert.True(_p.Until(g => g.Contains("点一格放上")), _p.Gui());
            _p.Do("click " + Cell(6));
            Assert.True(_p.Until(_ => Sent(@"<- 0x3D body \[01 00 00 00 05 00 00 00 (.. ){4}00 00 00 00 00 00 00 00\]")), Log);
            _p.Do("key alt+i");
            // An action picked in the action window goes on a cell by its server id: 召唤动作 (13) is 28.
            if (!_p.Gui().Contains("\"基本动作\"")) _p.Do("click 1207 649");
            Assert.True(_p.Until(g => g.Contains("\"基本动作\"")), "no action window:\n" + _p.Gui());
            _p.Do("click " + Cell("基本动作", 2));
            _p.Do("click " + Cell(7));
            Assert.True(_p.Until(_ => Sent(@"<- 0x3D body \[03 00 00 00 06 00 00 00 1C 00 00 00 00 00 00 00 00 00 00 00\]")), Log);
            CloseWindow("动作");
        }

        [Fact]  // job 118
        public void LockedBar_RefusesPlacingAndDraggingOff()
        {
            EnterWorld();
            _p.Server.Command(Bar);
            _p.Do("wait 0.3");
            // The bar dragged up by its handle and let go there, away from any button: the next
            // click on the lock still counts.
            _p.Do("drag " + Handle(0) + " " + Handle(-60));
            _p.Do("click " + Lock());
            Assert.True(_p.Until(g => g.Contains("快捷栏：锁住")), _p.Gui());
            _p.Do("drag " + Cell(2) + " 640 300");
            _p.Do("key alt+i");
            Assert.True(_p.Until(g => g.Contains("道具清单") && g.Contains("\"250\"")), _p.Gui());
            _p.Do("click \"250\"");
            Assert.True(_p.Until(g => g.Contains("快捷栏锁住了，先按右边的锁打开")), _p.Gui());
            _p.Do("click " + Cell(6));
            _p.Do("wait 0.3");
            Assert.DoesNotContain(_p.ServerLog, l => l.Contains("<- 0x3F") || l.Contains("<- 0x3D"));
            _p.Do("key alt+i");
            _p.Do("click " + Lock());
            Assert.True(_p.Until(g => g.Contains("快捷栏：解锁")), _p.Gui());
            _p.Do("drag " + Handle(0) + " " + Handle(60));
        }

        [Fact]  // job 39
        public void ForceCellOn_APlainClickOnABodySelectsItAndThenAttacks()
        {
            EnterWorld();
            _p.Do("click \"强制\"");
            Assert.True(_p.Until(g => g.Contains("强制攻击：开")), _p.Gui());
            // A plain click on the guide NPC (0x10000009): 0x1F selects it, then 0x01 attacks it.
            var w = UnityEngine.Camera.main.WorldToScreenPoint(L2.World.Coords.WorldCoords.ToUnity(-71100, 258200, -3104) + UnityEngine.Vector3.up * 20f);
            _p.Do("click " + At(w.x, UnityEngine.Screen.height - w.y));
            Assert.True(_p.Until(_ => Sent(@"<- 0x01 body \[09 00 00 10")), Log);
            var log = _p.ServerLog.ToList();
            Assert.InRange(log.FindIndex(l => l.Contains("<- 0x1F body [09 00 00 10")), 0, log.FindIndex(l => l.Contains("<- 0x01 ")));
        }

        /// <summary>The F label of cell n (1-12) in the bar's first row: the cell's top left, scaled.</summary>
        (float x, float y, float s) F(int n)
        {
            var f = _p.Gui().Split('\n').Last(l => l.StartsWith("Label ") && l.EndsWith("\"F" + n + "\"")).Split(' ');
            return (float.Parse(f[1], CultureInfo.InvariantCulture), float.Parse(f[2], CultureInfo.InvariantCulture),
                float.Parse(f[3], CultureInfo.InvariantCulture) / 16f);
        }

        static string At(float x, float y) => x.ToString("0", CultureInfo.InvariantCulture) + " " + y.ToString("0", CultureInfo.InvariantCulture);

        string Cell(int n) { var (x, y, s) = F(n); return At(x + 14 * s, y + 15 * s); }

        /// <summary>The lock button's centre: 497, 32 in the row, F1's label at 101, 8.</summary>
        string Lock() { var (x, y, s) = F(1); return At(x + (497 - 101) * s, y + (32 - 8) * s); }

        /// <summary>The bar's drag handle (6 in from its left edge, F1's label at 101, 8), dy px lower.</summary>
        string Handle(float dy) { var (x, y, s) = F(1); return At(x - (101 - 6) * s, y + 15 * s + dy); }
    }
}
