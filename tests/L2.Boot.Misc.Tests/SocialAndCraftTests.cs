using System;
using System.Linq;
using L2.Boot.Tests;
using Xunit;

namespace L2.Boot.Misc.Tests
{
    /// <summary>
    /// Jobs of group S that a user works through asks, actions and crafting windows: duel and
    /// couple asks, actions on a targeted player (recommend, duel), the recipe book, henna dyes,
    /// and which of two overlapping windows takes a click.
    /// </summary>
    [Collection("game")]
    public sealed class SocialAndCraftTests : GameTest
    {
        public SocialAndCraftTests(Player p) : base(p) { }

        void Chat(string line)
        {
            _p.Do("click " + _p.Centre("TextField", ""));
            _p.Do("type " + line);
            _p.Do("key Return");
        }

        [Fact]
        public void DuelAsk_AcceptedWithOk_AnswersEx1C_AndSurrenderActionSendsEx45()
        {
            EnterWorld();
            _p.Server.Command("sendex all 0x4C S Rival D 0");
            Assert.True(_p.Until(g => g.Contains("Rival 向你申请决斗，接受吗？")), _p.Gui());
            _p.Do("click \"确定\"");
            // Ex 0x1C: party 0, a fixed 0, yes 1.
            Assert.True(_p.Until(_ => Sent(@"<- 0xD0:0x001C body \[00 00 00 00 00 00 00 00 01 00 00 00\]")), Log);
            Assert.DoesNotContain("向你申请决斗", _p.Gui());

            // The duel phases show on screen.
            _p.Server.Command("sendex all 0x4D D 0");
            Assert.True(_p.Until(g => g.Contains("决斗准备")), _p.Gui());

            Chat("/action 59");
            Assert.True(_p.Until(_ => Sent(@"<- 0xD0:0x0045 body \[\]")), Log);
        }

        const int Foe = 0x30000002;

        /// <summary>
        /// 0x31 CharInfo for another player "Foe" next to Tester, field by field as CharInfo.Handle
        /// reads it: position, id, name, race, sex, base class, 21 paperdoll ids and 92 bytes,
        /// flags, speeds and sizes, hair and face, title, the state bytes and the tail.
        /// </summary>
        static string CharInfoFoe() =>
            $"send all C 0x31 D -71300 D 258271 D -3104 D 0 D {Foe} S Foe D 0 D 0 D 0" + Zeros(21 * 4 + 92)
            + " D 0 D 0 D 333 D 0 D 0 D 115 D 80" + Zeros(24) + " F 1 F 1 F 9 F 23 D 0 D 0 D 0 S -" + Zeros(16)
            + " C 1 C 1 C 0 C 0 C 0 C 0 C 0 H 0 C 0 D 0 C 0 H 0 D 0 D 0 D 0 C 0 C 0 D 0 C 0 C 0 C 0" + Zeros(12)
            + " D 16777215 D 0 D 0 D 0 D 16777079";

        static string Zeros(int n) => " X " + string.Concat(Enumerable.Repeat("00", n));

        /// <summary>
        /// Messages are handled in order: once a chat line sent after them shows, the ones before
        /// it are in.
        /// </summary>
        void Settled()
        {
            _p.Server.Command("send all C 0x4A D 0 D 0 S GM D 0 S settled");
            Assert.True(_p.Until(g => g.Contains("settled")), _p.Gui());
        }

        [Fact]
        public void ActionsOnATargetedPlayer_RecommendAndPartyDuel_NeedThePlayerTargeted()
        {
            EnterWorld();
            _p.Server.Command(CharInfoFoe());
            Chat("/action 40");
            Assert.True(_p.Until(g => g.Contains("先选一个玩家再推荐")), _p.Gui());
            Assert.DoesNotContain(_p.ServerLog, l => l.Contains("<- 0xD0:0x007E"));

            // 0xB9: Foe is now my target.
            _p.Server.Command($"send all C 0xB9 D {Foe} H 0 D 0");
            Settled();
            Chat("/action 40");
            Assert.True(_p.Until(_ => Sent(@"<- 0xD0:0x007E body \[02 00 00 30\]")), Log);
            // Action 60: a party duel asked of the target by name.
            Chat("/action 60");
            Assert.True(_p.Until(_ => Sent(@"<- 0xD0:0x001B body \[" + Utf16("Foe") + @" 01 00 00 00\]")), Log);
        }

        [Fact]
        public void CoupleAsk_RefusedWithCancel_AnswersEx7AWithNo()
        {
            EnterWorld();
            _p.Server.Command("sendex all 0xBB D 17 D 305419896");
            Assert.True(_p.Until(g => g.Contains("有人 想跟你一起「击掌」，要吗？")), _p.Gui());
            _p.Do("click \"取消\"");
            // Ex 0x7A: social 17, no, the asker's id.
            Assert.True(_p.Until(_ => Sent(@"<- 0xD0:0x007A body \[11 00 00 00 00 00 00 00 78 56 34 12\]")), Log);
        }

        [Fact]
        public void HennaLists_PickAndConfirm_SendInfoThenDrawOrRemove()
        {
            EnterWorld();
            // 0xEE: adena, slots, unused, then one dye: symbol 11, dye 4445 ×10, fee 3000, allowed.
            _p.Server.Command("send all C 0xEE Q 5000 D 3 D 0 D 11 D 4445 Q 10 Q 3000 D 1");
            Assert.True(_p.Until(g => g.Contains("纹样清单") && g.Contains("纹样 11")), _p.Gui());
            _p.Do("click \"纹样 11\"");
            Assert.True(_p.Until(_ => Sent(@"<- 0xC4 body \[0B 00 00 00\]")), Log);

            // 0xE4 the detail: then 确定 draws it (0x6F) and the window closes.
            _p.Server.Command("send all C 0xE4 D 11 D 4445 Q 10 Q 3000 D 1 Q 5000"
                + string.Concat(Enumerable.Repeat(" D 20 C 1", 6)));
            Assert.True(_p.Until(g => g.Contains("染料 4445 ×10")), _p.Gui());
            _p.Do("click \"确定\"");
            Assert.True(_p.Until(_ => Sent(@"<- 0x6F body \[0B 00 00 00\]")), Log);
            Assert.True(_p.Until(g => !g.Contains("纹样清单")), _p.Gui());

            // 0xE6 the removal list (32-bit counts): the same pick and confirm use 0x71 and 0x72.
            _p.Server.Command("send all C 0xE6 Q 5000 D 0 D 1 D 11 D 4445 D 5 D 0 D 1500 D 0 D 1");
            Assert.True(_p.Until(g => g.Contains("去除纹样") && g.Contains("染料 5 个　费用 1,500")), _p.Gui());
            _p.Do("click \"纹样 11\"");
            Assert.True(_p.Until(_ => Sent(@"<- 0x71 body \[0B 00 00 00\]")), Log);
            _p.Server.Command("send all C 0xE7 D 11 D 4445 Q 5 Q 1500 D 1 Q 5000"
                + string.Concat(Enumerable.Repeat(" D 20 C -1", 6)));
            Assert.True(_p.Until(g => g.Contains("去除费用 1,500 金币")), _p.Gui());
            _p.Do("click \"确定\"");
            Assert.True(_p.Until(_ => Sent(@"<- 0x72 body \[0B 00 00 00\]")), Log);
            Assert.True(_p.Until(g => !g.Contains("去除纹样")), _p.Gui());
        }

        [Fact]
        public void RecipeBook_OpenRecipeMakeAndDelete()
        {
            EnterWorld();
            // 0xDC: common book (1), max MP 100, one recipe 7.
            _p.Server.Command("send all C 0xDC D 1 D 100 D 1 D 7 D 1");
            Assert.True(_p.Until(g => g.Contains("一般配方书") && g.Contains("1 张")), _p.Gui());
            string cell = CellOf(_p.Gui());
            _p.Do("click " + cell);
            _p.Do("click " + cell);
            Assert.True(_p.Until(_ => Sent(@"<- 0xB7 body \[07 00 00 00\]")), Log);
            Assert.True(_p.Until(g => g.Contains("配方 7（资料表里没有）")), _p.Gui());

            _p.Do("click \"制作\"");
            Assert.True(_p.Until(_ => Sent(@"<- 0xB8 body \[07 00 00 00\]")), Log);
            Assert.True(_p.Until(g => g.Contains("制作中")), _p.Gui());
            // 0xDD: recipe 7, common, MP 50/100, success.
            _p.Server.Command("send all C 0xDD D 7 D 1 D 50 D 100 D 1");
            Assert.True(_p.Until(g => g.Contains("制作成功！")), _p.Gui());

            // 上一步 back to the book; the trash deletes the picked recipe on a second press.
            _p.Do("click \"上一步\"");
            Assert.True(_p.Until(g => g.Contains("1 张")), _p.Gui());
            _p.Do("click " + CellOf(_p.Gui()));
            _p.Do("click \"删除\"");
            Assert.True(_p.Until(g => g.Contains("再按＝删除")), _p.Gui());
            Assert.DoesNotContain(_p.ServerLog, l => l.Contains("<- 0xB6"));
            _p.Do("click \"删除\"");
            Assert.True(_p.Until(_ => Sent(@"<- 0xB6 body \[07 00 00 00\]")), Log);
        }

        [Fact]
        public void OverlappingWindows_TheFrontOneTakesTheClick_AndAClickBringsTheOtherForward()
        {
            EnterWorld();
            // The recipe book (recipes 7-12) and then the henna list open over it.
            _p.Server.Command("send all C 0xDC D 1 D 100 D 6 D 7 D 1 D 8 D 1 D 9 D 1 D 10 D 1 D 11 D 1 D 12 D 1");
            Assert.True(_p.Until(g => g.Contains("6 张")), _p.Gui());
            _p.Server.Command("send all C 0xEE Q 5000 D 3 D 0 D 11 D 4445 Q 10 Q 3000 D 1");
            Assert.True(_p.Until(g => g.Contains("纹样 11")), _p.Gui());
            var f = _p.Gui().Split('\n').Last(l => l.EndsWith(" \"纹样 11  \"")).Split(' ');
            string row = $"{int.Parse(f[1]) + 60} {int.Parse(f[2]) + 7}";
            _p.Do("click " + row);
            Assert.True(_p.Until(_ => Sent(@"<- 0xC4 body \[0B 00 00 00\]")), Log);

            // A click on the part of the book the henna list leaves free (the bottom of its
            // trash box, no recipe picked) brings it forward; the same spot of the henna row now
            // lands on the book's recipe cell.
            var t = _p.Gui().Split('\n').Last(l => l.EndsWith(" \"删除\"")).Split(' ');
            _p.Do($"click {int.Parse(t[1]) + 21} {int.Parse(t[2]) + int.Parse(t[4]) - 3}");
            _p.Do("click " + row);
            Assert.True(_p.Until(g => g.Contains("（再点一下打开）")), _p.Gui());
            Assert.Single(_p.ServerLog, l => l.Contains("<- 0xC4"));
        }

        /// <summary>The first recipe cell: below the "配方" label at the book's top left.</summary>
        string CellOf(string gui)
        {
            var f = gui.Split('\n').First(l => l.EndsWith("\"配方\"")).Split(' ');
            float x = float.Parse(f[1], System.Globalization.CultureInfo.InvariantCulture);
            float y = float.Parse(f[2], System.Globalization.CultureInfo.InvariantCulture);
            return ((int)x + 10) + " " + ((int)y + 40);
        }
    }
}
