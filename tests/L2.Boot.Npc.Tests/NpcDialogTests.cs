using System;
using System.Globalization;
using System.Linq;
using L2.Boot.Tests;
using Xunit;

namespace L2.Boot.Npc.Tests
{
    /// <summary>Group J: NPC dialogs, shops, exchange, warehouse, try-on, freight, auction, board and premium items.</summary>
    [Collection("game")]
    public sealed class NpcDialogTests : NpcGameTest
    {
        public NpcDialogTests(Player p) : base(p) { }

        /// <summary>One item as the state layer's item reader takes it: object, item id, location, count, then zeros.</summary>
        static string Item(int oid, int itemId, long count) =>
            $"D {oid} D {itemId} D 0 Q {count} H 0 H 0 H 0 D 0 H 0 H 0 D 0 D 0 D 0 H 0 H 0 H 0 H 0 H 0 H 0 H 0 H 0 X 000000000000";

        [Fact]
        public void NpcHtml_ShowsThePageAndItsLinksGoBackAsBypassAndLink()
        {
            EnterWorld();
            _p.Server.Command("send all C 0x19 D 0 " + S("<html><body>Welcome, traveller.<br><a action=\"bypass -h npc_7_Chat 2\">Ask about work</a><br><a action=\"link quest_1.htm\">Read the notice</a></body></html>"));
            Assert.True(_p.Until(g => g.Contains("Ask about work") && g.Contains("Welcome, traveller.")), "no dialog:\n" + _p.Gui());
            Click("Ask about work");
            Assert.True(_p.Until(_ => Sent(@"<- 0x23 body \[" + Utf16("npc_7_Chat 2") + @"\]")), Log);
            Click("Read the notice");
            Assert.True(_p.Until(_ => Sent(@"<- 0x22 body \[" + Utf16("quest_1.htm") + @"\]")), Log);
        }

        [Fact]
        public void ShopBuy_CountFromThePromptGoesOutAs0x40()
        {
            EnterWorld();
            // Ex 0xB7, buy branch: 0, money, list 77, two lines (item, price).
            _p.Server.Command("sendex all 0xB7 D 0 Q 5000 D 77 H 2 " + Item(0, 1835, 50) + " Q 7 " + Item(0, 1463, 0) + " Q 3");
            Assert.True(_p.Until(g => g.Contains("\"5,000\"")), "no shop:\n" + _p.Gui());
            Click("购买");
            Click("50");
            Assert.True(_p.Until(g => g.Contains("\"最多\"")), "no count prompt:\n" + _p.Gui());
            Click("+1");
            Click("确定");          // the prompt's (drawn last)
            Assert.True(_p.Until(g => g.Contains("\"14\"")), "the price of 2 is not shown:\n" + _p.Gui());
            Click("确定");          // the shop's
            // list 77, one line: item 1835, count 2.
            Assert.True(_p.Until(_ => Sent(@"<- 0x40 body \[4D 00 00 00 01 00 00 00 2B 07 00 00 02 00 00 00 00 00 00 00\]")), Log);
            Click("取消");
        }

        [Fact]
        public void ShopSell_OpensOnTheSellTabAndSendsItemObjectAndCount()
        {
            EnterWorld();
            // Ex 0xB7, sell branch: 1, two sell lines (item, price), no refund lines.
            _p.Server.Command("sendex all 0xB7 D 1 H 2 " + Item(0x7000002, 1835, 250) + " Q 3 " + Item(0x7000004, 1463, 40) + " Q 5 H 0");
            Assert.True(_p.Until(g => g.Contains("出售清单")), "no sell tab:\n" + _p.Gui());
            Click("250");
            Assert.True(_p.Until(g => g.Contains("\"最多\"")), "no count prompt:\n" + _p.Gui());
            Click("确定");
            // Under the second line's prompt the first line's 全部 does nothing.
            Click("40");
            Assert.True(_p.Until(g => g.Contains("\"最多\"")), "no count prompt:\n" + _p.Gui());
            Click("全部");
            Click("最多");
            Click("确定");
            Assert.True(_p.Until(g => g.Contains("\"203\"")), "the price of 1 and 40 is not shown:\n" + _p.Gui());
            Click("确定");
            // list 0 (the sell branch keeps the list id), two lines: item 1835, object, count 1; item 1463, object, count 40.
            Assert.True(_p.Until(_ => Sent(@"<- 0x37 body \[00 00 00 00 02 00 00 00 2B 07 00 00 02 00 00 07 01 00 00 00 00 00 00 00 B7 05 00 00 04 00 00 07 28 00 00 00 00 00 00 00\]")), Log);
            Click("取消");
        }

        [Fact]
        public void ShopRefund_TakesWholeLinesAndSendsTheirIndexes()
        {
            EnterWorld();
            // The buy list comes first (money, list 77); then the sell branch: no sell lines, one
            // refund line (item, index 3, price 90).
            _p.Server.Command("sendex all 0xB7 D 0 Q 5000 D 77 H 0");
            _p.Server.Command("sendex all 0xB7 D 1 H 0 H 1 " + Item(0x7000004, 1463, 6) + " D 3 Q 90");
            Assert.True(_p.Until(g => g.Contains("\"回购\"")), "no shop:\n" + _p.Gui());
            Click("回购");
            Assert.True(_p.Until(g => g.Contains("回购清单")), _p.Gui());
            // One click takes the whole line (no prompt); the price counts once per line.
            Click("6");
            Assert.True(_p.Until(g => g.Contains("\"90\"")), _p.Gui());
            Click("确定");
            // Ex 0x75: list 77, one index: 3.
            Assert.True(_p.Until(_ => Sent(@"<- 0xD0:0x0075 body \[4D 00 00 00 01 00 00 00 03 00 00 00\]")), Log);
            Click("取消");
        }

        [Fact]
        public void MultiSell_ShowsNeedAndHaveAndExchangesTheChosenSets()
        {
            EnterWorld();
            // 0xD0: list 5, page 1, last, a dword, one entry 11 (stackable) giving 10 of item 1463
            // for 300 adena.
            string z = " X 00000000000000000000000000000000 ";
            _p.Server.Command("send all C 0xD0 D 5 D 1 D 1 D 0 D 1 D 11 C 1 H 0 D 0 D 0" + z + "H 1 H 1 "
                + "D 1463 D 0 H 0 Q 10 H 0 D 0 D 0" + z + "D 57 H 4 Q 300 H 0 D 0 D 0" + z);
            Assert.True(_p.Until(g => g.Contains("需要 300　拥有 12,000")), "no exchange:\n" + _p.Gui());
            Click("+10");
            Assert.True(_p.Until(g => g.Contains("需要 3,300　拥有 12,000")), _p.Gui());
            Click("交换");
            // list 5, entry 11, 11 sets, then zeros.
            Assert.True(_p.Until(_ => Sent(@"<- 0xB0 body \[05 00 00 00 0B 00 00 00 0B 00 00 00 00 00 00 00 00 00( 00){24}\]")), Log);
            Click("取消");
        }

        [Fact]
        public void Warehouse_PicksAStackAndWithdrawsItWith0x3C()
        {
            EnterWorld();
            _p.Server.Command("send all C 0x42 H 1 Q 900 H 1 " + Item(0x7000001, 1463, 33) + " D 0");
            Assert.True(_p.Until(g => g.Contains("个人仓库（取回）")), "no warehouse:\n" + _p.Gui());
            // Picking the stack puts one in the list; 全部 takes the whole stack; 确定 sends 0x3C
            // (withdraw) with the object id and the count, and closes the window.
            Click("33");
            Assert.True(_p.Until(g => g.Contains("\"+10\"")), _p.Gui());
            Click("全部");
            Click("确定");
            Assert.True(_p.Until(_ => Sent(@"<- 0x3C body \[01 00 00 00 01 00 00 07 21 00 00 00 00 00 00 00\]")), Log);
            Assert.DoesNotContain("个人仓库（取回）", _p.Gui());
        }

        [Fact]
        public void TryOn_PicksAnItemAsksToWearItAndWearsItUntilClosed()
        {
            EnterWorld();
            // 0xF5: four bytes, money, list 31, one line: item 1146, type2, body part, fee 40.
            _p.Server.Command("send all C 0xF5 X 00000000 Q 500 D 31 H 1 D 1146 H 1 H 1024 Q 40");
            Assert.True(_p.Until(g => g.Contains("点一下＝选／不选")), "no try-on window:\n" + _p.Gui());
            // The first cell sits right under the hint line.
            var f = _p.Gui().Split('\n').Last(l => l.Contains("点一下＝选／不选")).Split(' ');
            float x = float.Parse(f[1], CultureInfo.InvariantCulture), y = float.Parse(f[2], CultureInfo.InvariantCulture);
            _p.Do("click " + (x + 18).ToString(CultureInfo.InvariantCulture) + " " + (y + 38).ToString(CultureInfo.InvariantCulture));
            Assert.True(_p.Until(g => g.Contains("试穿费 40　金币 500")), _p.Gui());
            Click("试穿");
            // 0, list 31, one id: 1146.
            Assert.True(_p.Until(_ => Sent(@"<- 0xC7 body \[00 00 00 00 1F 00 00 00 01 00 00 00 7A 04 00 00\]")), Log);
            // 0xF6: the tried items by slot, 1101 in the chest (10): my character wears it until the window closes.
            _p.Server.Command("send all C 0xF6 D 11 " + string.Concat(Enumerable.Repeat("D 0 ", 10)) + "D 1101");
            Assert.True(_p.Until(_ => MyParts().Contains("装备:coat_u") && !MyParts().Contains("装备:shirt_u")), MyParts());
            Click("关闭");
            Assert.True(_p.Until(g => !g.Contains("点一下＝选／不选")), _p.Gui());
            Assert.True(_p.Until(_ => MyParts().Contains("装备:shirt_u") && !MyParts().Contains("装备:coat_u")), MyParts());
        }

        /// <summary>The parts my character is drawn with.</summary>
        static string MyParts() =>
            string.Join(" ", UnityEngine.Object.FindFirstObjectByType<L2.Actor.Presence.ActorDirector>().Views.Values.First(v => v.IsMe).Lod.Orig.Parts.Keys);

        [Fact]
        public void Freight_PickACharacterThenSendAStack()
        {
            EnterWorld();
            _p.Server.Command("send all C 0xC8 D 1 D 0x7300001 " + S("Helper"));
            Assert.True(_p.Until(g => g.Contains("寄给哪个角色") && g.Contains("\"Helper\"")), "no freight window:\n" + _p.Gui());
            Click("Helper");
            Assert.True(_p.Until(_ => Sent(@"<- 0xA7 body \[01 00 30 07\]")), Log);
            // 0xD2: the recipient, adena, one sendable stack.
            _p.Server.Command("send all C 0xD2 D 0x7300001 Q 12000 D 1 " + Item(0x7000003, 1835, 44) + " D 0");
            Assert.True(_p.Until(g => g.Contains("\"44\"")), _p.Gui());
            Click("44");
            Click("寄出");
            Assert.True(_p.Until(_ => Sent(@"<- 0xA8 body \[01 00 30 07 01 00 00 00 03 00 00 07 2C 00 00 00 00 00 00 00\]")), Log);
        }

        [Fact]
        public void Auction_BidAndRefreshNameTheShownInstance()
        {
            EnterWorld();
            // Ex 0x68: open, instance 9, bid 1000, 600 s left, the item (no next auction).
            _p.Server.Command("sendex all 0x68 C 1 D 9 Q 1000 D 600 " + Item(0, 1463, 1));
            Assert.True(_p.Until(g => g.Contains("目前最高价：1,000 金币")), "no auction window:\n" + _p.Gui());
            var field = _p.Gui().Split('\n').Last(l => l.StartsWith("TextField "));
            var f = field.Split(' ');
            _p.Do("click " + (float.Parse(f[1], CultureInfo.InvariantCulture) + 5).ToString(CultureInfo.InvariantCulture) + " " + (float.Parse(f[2], CultureInfo.InvariantCulture) + 5).ToString(CultureInfo.InvariantCulture));
            _p.Do("type 1500");
            Click("出价");
            Assert.True(_p.Until(_ => Sent(@"<- 0xD0:0x0039 body \[09 00 00 00 DC 05 00 00 00 00 00 00\]")), Log);
            Click("刷新");
            Assert.True(_p.Until(_ => Sent(@"<- 0xD0:0x003A body \[09 00 00 00\]")), Log);
            Click("关闭");
        }

        [Fact]
        public void Board_AltBOpensItAndTabsAndLinksGoOutAsBypass()
        {
            EnterWorld();
            _p.Do("key alt+b");
            Assert.True(_p.Until(_ => Sent(@"<- 0x5E body \[01 00 00 00\]")), Log);
            // 0x7B: shown, eight links, the page.
            _p.Server.Command("send all C 0x7B C 1 " + string.Concat(Enumerable.Repeat(S("") + " ", 8)) + S("<html><body>Board home <a action=\"bypass _bbstop;2\">Top posts</a></body></html>"));
            Assert.True(_p.Until(g => g.Contains("Top posts") && g.Contains("\"状态大师\"")), "no board:\n" + _p.Gui());
            Click("Top posts");
            Assert.True(_p.Until(_ => Sent(@"<- 0x23 body \[" + Utf16("_bbstop;2") + @"\]")), Log);
            Click("商店");
            Assert.True(_p.Until(_ => Sent(@"<- 0x23 body \[" + Utf16("_bbsgetfav") + @"\]")), Log);
            // A hide message closes it.
            _p.Server.Command("send all C 0x7B C 0 " + string.Concat(Enumerable.Repeat(S("") + " ", 9)));
            Assert.True(_p.Until(g => !g.Contains("\"状态大师\"")), _p.Gui());
        }

        [Fact]
        public void BoardPages_InPartsShowOnlyWhenComplete_AlsoAfterLoggingInAgain()
        {
            EnterWorld();
            string links = string.Concat(Enumerable.Repeat(S("") + " ", 8));
            _p.Server.Command("send all C 0x7B C 1 " + links + S("<html><body>First page</body></html>"));
            Assert.True(_p.Until(g => g.Contains("First page")), "no board:\n" + _p.Gui());
            CloseWindow("布告栏");
            Assert.True(_p.Until(g => !g.Contains("First page")), _p.Gui());
            // A new session counts its pages from the start again.
            _p.Server.Command("send all C 0x20");
            Assert.True(_p.Until(g => g.Contains("你已离线")), _p.Gui());
            Click("确定");
            Assert.True(_p.Until(g => g.Contains("\"登录\"") && g.Contains("TextField")), _p.Gui());
            EnterWorld();
            // "101\b" starts a page, "102\b" adds to it, "103\b" adds and shows it.
            _p.Server.Command("send all C 0x7B C 1 " + links + S("101\b<html><body>Part one "));
            _p.Server.Command("send all C 0x7B C 1 " + links + S("102\bpart two "));
            _p.Do("wait 0.3");
            Assert.DoesNotContain("Part one", _p.Gui());
            _p.Server.Command("send all C 0x7B C 1 " + links + S("103\bpart three</body></html>"));
            Assert.True(_p.Until(g => g.Contains("Part one part two part three")), "no whole page:\n" + _p.Gui());
            CloseWindow("布告栏");
        }

        [Fact]
        public void PremiumItems_GiftButtonNoticeAndWithdrawal()
        {
            EnterWorld();
            _p.Server.Command("sendex all 0x85");
            Assert.True(_p.Until(g => g.Contains("\"礼\"")), "no gift button:\n" + _p.Gui());
            Click("礼");
            Assert.True(_p.Until(g => g.Contains("请到次元商人那里领取")), "no notice:\n" + _p.Gui());
            Click("确定");
            Assert.True(_p.Until(g => !g.Contains("请到次元商人那里领取")), _p.Gui());
            // Ex 0x86: one row: number 4, character 99, item 1463 ×20, enchant, sender.
            _p.Server.Command("sendex all 0x86 D 1 D 4 D 99 D 1463 Q 20 D 0 " + S("Shop"));
            Assert.True(_p.Until(g => g.Contains("物品 1463  ×20") && g.Contains("送礼人：Shop")), "no premium list:\n" + _p.Gui());
            Click("物品 1463  ×20");
            Click("领取");
            // Ex 0x52: the row's number and character, the whole stack.
            Assert.True(_p.Until(_ => Sent(@"<- 0xD0:0x0052 body \[04 00 00 00 63 00 00 00 14 00 00 00 00 00 00 00\]")), Log);
            Click("取消");
            Assert.True(_p.Until(g => !g.Contains("送礼人：Shop")), _p.Gui());
        }
    }
}
