using System.Globalization;
using System.IO;
using System.Linq;
using L2.Boot.Tests;
using L2.Data.L2text;
using Xunit;

namespace L2.Boot.Clan.Tests
{
    /// <summary>Group R of jobs.md: the pet window, the pet's bag and riding.</summary>
    [Collection("game")]
    public sealed class PetTests : ActionWindowTest
    {
        public PetTests(Player p) : base(p) { }

        /// <summary>12 and 24 zero bytes as X hex.</summary>
        const string Zeros12 = "000000000000000000000000", Zeros24 = Zeros12 + Zeros12;

        /// <summary>0xB2 PetInfo as the handler reads it: a type-1 pet "Kitty", object 0x20000001, level 15.</summary>
        const string PetInfo = "send all C 0xB2 D 1 D 536870913 D 1012077 D 0 D -71300 D 258250 D -3104 D 0 X " + Zeros12
            + " D 100 D 50 X " + Zeros24 + " F 1 F 1 F 8 F 10 D 0 D 0 D 0 C 0 C 1 C 0 C 0 C 0 D 0 S Kitty D 0 S Tester"
            + " D 0 D 0 D 0 D 50 D 100 D 300 D 400 D 100 D 200 D 0 D 15 Q 0 Q 0 Q 100 D 0 D 1000"
            + " D 11 D 22 D 33 D 44 D 55 D 66 D 77 D 88 D 99 D 111 D 0 H 0 C 0 H 0 C 0 D 1 D 2";

        /// <summary>The pet's info, then 0xB1 (PetStatusShow): the window opens.</summary>
        void ShowPet()
        {
            _p.Server.Command(PetInfo);
            _p.Server.Command("send all C 0xB1 D 1");
            Assert.True(_p.Until(g => g.Contains("\"召唤界面\"") && g.Contains("\"Lv 15  Kitty\"")), "no pet window:\n" + _p.Gui());
        }

        [Fact]  // job 120
        public void PetShow_OpensThePetWindowAndAPetActionGoesOut()
        {
            Actions();
            EnterWorld();
            ShowPet();
            _p.Do("click \"动作\"");
            // The first action of set 4 (跟随, 15, server id 29) in the 动作 tab.
            var f = _p.Gui().Split('\n').Last(l => l.StartsWith("Label ") && l.EndsWith("\"情报\"")).Split(' ');
            float s = 39f / 37f;
            float x = float.Parse(f[1], CultureInfo.InvariantCulture) + 17 * s, y = float.Parse(f[2], CultureInfo.InvariantCulture) + 43 * s;
            _p.Do("click " + x.ToString("0", CultureInfo.InvariantCulture) + " " + y.ToString("0", CultureInfo.InvariantCulture));
            Assert.True(_p.Until(_ => Sent(@"<- 0x56 body \[1D 00 00 00 00 00 00 00 00\]")), Log);
            CloseWindow("召唤界面");
        }

        [Fact]  // job 121
        public void PetBag_UseTakeBackAndGive()
        {
            EnterWorld();
            ShowPet();
            _p.Do("click \"背包\"");
            Assert.True(_p.Until(g => g.Contains("宠物背包是空的")), _p.Gui());
            // 0xB3: one item, object 0x20000002, item 2005, 37 of them.
            _p.Server.Command("send all C 0xB3 H 1 D 536870914 D 2005 D 0 Q 37 X " + Zeros24 + Zeros24);
            Assert.True(_p.Until(g => g.Contains("\"37\"")), _p.Gui());
            _p.Do("click \"37\"");
            _p.Do("click \"使用\"");
            Assert.True(_p.Until(_ => Sent(@"<- 0x94 body \[02 00 00 20\]")), Log);
            _p.Do("click \"拿回\"");
            Assert.True(_p.Until(_ => Sent(@"<- 0x2C body \[02 00 00 20 25 00 00 00 00 00 00 00 00 00 00 00\]")), Log);
            // 给宠物…: my bag without adena and worn items; a click gives the whole stack.
            _p.Do("click \"给宠物…\"");
            Assert.True(_p.Until(g => g.Contains("点一下＝整叠给宠物") && g.Contains("\"250\"")), _p.Gui());
            Assert.DoesNotContain("\"12000\"", _p.Gui());
            _p.Do("click \"250\"");
            Assert.True(_p.Until(_ => Sent(@"<- 0x95 body \[(.. ){4}FA 00 00 00 00 00 00 00\]")), Log);
            _p.Do("click \"收起\"");
            CloseWindow("召唤界面");
        }

        [Fact]  // job 122
        public void MountCommandAndRideState_AskTheServerAndTellWhenIMountAndDismount()
        {
            EnterWorld();
            // /mount typed in chat is user command 61 (0xB3).
            _p.Do("click " + _p.Centre("TextField", ""));
            _p.Do("type /mount");
            _p.Do("key Return");
            Assert.True(_p.Until(_ => Sent(@"<- 0xB3 body \[3D 00 00 00\]")), Log);
            // 0x8C: who (Tester, 0x10000000), on, D, mount npc, then three more.
            _p.Server.Command("send all C 0x8C D 268435456 D 1 D 0 D 1012526 D 0 D 0 D 0");
            Assert.True(_p.Until(g => g.Contains("骑上了 坐骑")), _p.Gui());
            _p.Server.Command("send all C 0x8C D 268435456 D 0 D 0 D 0 D 0 D 0 D 0");
            Assert.True(_p.Until(g => g.Contains("从坐骑上下来了")), _p.Gui());
        }
    }
}
