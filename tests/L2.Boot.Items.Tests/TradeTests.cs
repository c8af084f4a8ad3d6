using System;
using System.Linq;
using L2.Boot.Tests;
using Xunit;

namespace L2.Boot.Items.Tests
{
    /// <summary>Group K of the jobs: trading with a player, another player's stall and one's own.</summary>
    [Collection("game")]
    public sealed class TradeTests : GameTest
    {
        public TradeTests(Player p) : base(p) { }

        /// <summary>One 68-byte item record, read as InventoryState.Read reads it.</summary>
        static string Item(int obj, int itemId, long count) =>
            $"D {obj} D {itemId} D 0 Q {count} H 0 H 0 H 0 D 0 H 0 H 0 D 0 D 0 D 0 H 0 H 0 X {new string('0', 36)}";

        static string Le(int v) => string.Join(" ", BitConverter.GetBytes(v).Select(b => b.ToString("X2")));
        static string Le(long v) => string.Join(" ", BitConverter.GetBytes(v).Select(b => b.ToString("X2")));

        void TypeChat(string text)
        {
            var f = _p.Gui().Split('\n').Last(l => l.StartsWith("TextField")).Split(' ');
            _p.Do($"click {float.Parse(f[1]) + 5} {float.Parse(f[2]) + 5}");
            _p.Do("type " + text);
            _p.Do("key Return");
        }

        [Fact]
        public void TradeCommand_AsksTheTargetedPlayerOnly()
        {
            EnterWorld();
            TypeChat("/trade");
            Assert.True(_p.Until(g => g.Contains("先选一个玩家再交易")), _p.Gui());
            // 0x31 CharInfo: another player, Bob (7000001), next to us, as CharInfo.Handle reads it.
            _p.Server.Command("send all C 0x31 D -71300 D 258271 D -3104 D 0 D 7000001 S Bob D 0 D 0 D 0 X " + new string('0', 352)
                + " D 0 D 0 D 333 D 0 D 0 D 115 D 80 X " + new string('0', 48) + " F 1 F 1 F 9 F 23 D 0 D 0 D 0 S \"\" X " + new string('0', 32)
                + " C 1 C 1 C 0 C 0 C 0 C 0 C 0 H 0 C 0 D 0 C 0 H 0 D 0 D 0 D 0 C 0 C 0 D 0 C 0 C 0 C 0 X " + new string('0', 24)
                + " D 0xFFFFFF D 0 D 0 D 0 D 0xFFFF77");
            // 0xB9 MyTargetSelected: Bob becomes the target.
            _p.Server.Command("send all C 0xB9 D 7000001 H 0 D 0");
            _p.Do("wait 0.3");
            TypeChat("/trade");
            // 0x1A TradeRequest with Bob's object id.
            Assert.True(_p.Until(_ => Sent(@"<- 0x1A body \[" + Le(7000001) + @"\]")), Log);
        }

        [Fact]
        public void TradeAsk_AgreeAnswersYesAndClosesTheBox()
        {
            EnterWorld();
            _p.Server.Command("send all C 0x70 D 7000002");
            Assert.True(_p.Until(g => g.Contains("请求交易") && g.Contains("\"同意\"")), _p.Gui());
            _p.Do("click \"同意\"");
            Assert.True(_p.Until(_ => Sent(@"<- 0x55 body \[01 00 00 00\]")), Log);
            Assert.True(_p.Until(g => !g.Contains("请求交易")), _p.Gui());
        }

        [Fact]
        public void TradeWindow_AddsAnItemConfirmsAndClosesWhenDone()
        {
            EnterWorld();
            // 0x14 TradeStart: the partner and what we may offer.
            _p.Server.Command("send all C 0x14 D 7000003 H 1 " + Item(900201, 1864, 30));
            Assert.True(_p.Until(g => g.Contains("\"30\"") && g.Contains("点背包的物品放进交易")), _p.Gui());
            _p.Do("click \"30\"");
            Assert.True(_p.Until(g => g.Contains("\"放入\"")), _p.Gui());
            _p.Do("click \"放入\"");
            // 0x1B AddTradeItem: partner, object, the whole stack by default.
            Assert.True(_p.Until(_ => Sent(@"<- 0x1B body \[" + Le(7000003) + " " + Le(900201) + " " + Le(30L) + @"\]")), Log);
            _p.Do("click \"确定\"");
            Assert.True(_p.Until(_ => Sent(@"<- 0x1C body \[01 00 00 00\]")), Log);
            // 0x82: the partner confirmed; 0x1C: the trade is over and the window goes.
            _p.Server.Command("send all C 0x82");
            Assert.True(_p.Until(g => g.Contains("对方（已确定）")), _p.Gui());
            _p.Server.Command("send all C 0x1C D 0");
            Assert.True(_p.Until(g => !g.Contains("对方（已确定）") && !g.Contains("\"放入\"")), _p.Gui());
        }

        [Fact]
        public void OthersStall_BuysThePickedCount()
        {
            EnterWorld();
            // 0xA1 PrivateStoreListSell: owner, not a package, our money, one line with price and reference price.
            _p.Server.Command("send all C 0xA1 D 7000004 D 0 Q 12000 D 1 " + Item(900202, 1864, 5) + " Q 100 Q 90");
            Assert.True(_p.Until(g => g.Contains("购买清单") && g.Contains("\"5\"")), _p.Gui());
            _p.Do("click \"5\"");
            Assert.True(_p.Until(g => g.Contains("\"最多\"")), _p.Gui());
            // The prompt starts at 1; 最多 takes the whole 5 and -1 leaves 4.
            _p.Do("click \"最多\"");
            _p.Do("click \"-1\"");
            _p.Do("click \"确定\"");
            _p.Do("click \"购买\"");
            // 0x83: owner, one line: object, count, price.
            Assert.True(_p.Until(_ => Sent(@"<- 0x83 body \[" + Le(7000004) + " 01 00 00 00 " + Le(900202) + " " + Le(4L) + " " + Le(100L) + @"\]")), Log);
        }

        [Fact]
        public void PackageStall_OneClickTakesEveryLineWhole()
        {
            EnterWorld();
            // A package stall (flag 1) with two lines.
            _p.Server.Command("send all C 0xA1 D 7000006 D 1 Q 12000 D 2 " + Item(900208, 1864, 5) + " Q 100 Q 90 " + Item(900209, 1865, 3) + " Q 50 Q 40");
            Assert.True(_p.Until(g => g.Contains("整批出售") && g.Contains("\"5\"")), _p.Gui());
            _p.Do("click \"5\"");
            _p.Do("click \"购买\"");
            Assert.True(_p.Until(_ => Sent(@"<- 0x83 body \[" + Le(7000006) + " 02 00 00 00 " + Le(900208) + " " + Le(5L) + " " + Le(100L)
                + " " + Le(900209) + " " + Le(3L) + " " + Le(50L) + @"\]")), Log);
        }

        [Fact]
        public void OwnStall_StartsWithTheSignAndTheListedLine()
        {
            EnterWorld();
            // 0xA0 PrivateStoreManageListSell: own id, not a package, adena, one held stack with
            // its reference price, nothing listed yet.
            _p.Server.Command("send all C 0xA0 D 0 D 0 Q 12000 D 1 " + Item(900203, 1864, 5) + " Q 100 D 0");
            Assert.True(_p.Until(g => g.Contains("出售清单") && g.Contains("\"5\"")), _p.Gui());
            _p.Do("click \"5\"");
            Assert.True(_p.Until(g => g.Contains("参考价 100")), _p.Gui());
            _p.Do("click \"确定\"");
            var f = _p.Gui().Split('\n').First(l => l.StartsWith("TextField") && !l.Contains(" 697 ")).Split(' ');
            _p.Do($"click {float.Parse(f[1]) + 5} {float.Parse(f[2]) + 5}");
            _p.Do("type Cheap");
            _p.Do("click \"开始\"");
            // 0x97 the sign, then 0x31: package flag, one line: object, count, price.
            Assert.True(_p.Until(_ => Sent(@"<- 0x97 body \[" + Utf16("Cheap") + @"\]")), Log);
            Assert.True(_p.Until(_ => Sent(@"<- 0x31 body \[00 00 00 00 01 00 00 00 " + Le(900203) + " " + Le(5L) + " " + Le(100L) + @"\]")), Log);
        }

        [Fact]
        public void BuyingStall_SellsNoMoreThanWeHoldFromOurOwnStack()
        {
            EnterWorld();
            // We hold 4; the stall wants 10.
            _p.Server.Command("send all C 0x21 H 1 H 1 " + Item(900205, 1864, 4));
            // 0xBE PrivateStoreListBuy: owner, our money, one line: the item, our stack's object,
            // price, reference price, wanted count.
            _p.Server.Command($"send all C 0xBE D 7000005 Q 12000 D 1 {Item(900206, 1864, 10)} D 900205 Q 100 Q 90 Q 10");
            Assert.True(_p.Until(g => g.Contains("收购物品") && g.Contains("\"10\"")), _p.Gui());
            _p.Do("click \"10\"");
            Assert.True(_p.Until(g => g.Contains("\"最多\"")), _p.Gui());
            _p.Do("click \"最多\"");
            _p.Do("click \"确定\"");
            _p.Do("click \"出售\"");
            // 0x9F: owner, one line: our object, the item, two zero shorts, count 4, price.
            Assert.True(_p.Until(_ => Sent(@"<- 0x9F body \[" + Le(7000005) + " 01 00 00 00 " + Le(900205) + " " + Le(1864) + " 00 00 00 00 " + Le(4L) + " " + Le(100L) + @"\]")), Log);
        }

        [Fact]
        public void OwnStall_ClosedBeforeItRuns_QuitsIt()
        {
            EnterWorld();
            _p.Server.Command("send all C 0xA0 D 0 D 0 Q 12000 D 1 " + Item(900207, 1864, 5) + " Q 100 D 0");
            Assert.True(_p.Until(g => g.Contains("\"关闭\"") && g.Contains("出售清单")), _p.Gui());
            _p.Do("click \"关闭\"");
            // 0x96: quit the sell stall; nothing is started.
            Assert.True(_p.Until(_ => Sent(@"<- 0x96 body \[\]")), Log);
            Assert.DoesNotContain(_p.ServerLog, l => l.Contains("<- 0x97"));
        }
    }
}