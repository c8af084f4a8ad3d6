using System;
using System.Linq;
using L2.Boot.Tests;
using Xunit;

namespace L2.Boot.Misc.Tests
{
    /// <summary>
    /// Jobs of group S driven by the server's windows: olympiad watching, castle and fortress
    /// sieges, the manor and its settings, a visited manufacture shop.
    /// </summary>
    [Collection("game")]
    public sealed class OlympiadSiegeManorTests : GameTest
    {
        public OlympiadSiegeManorTests(Player p) : base(p) { }

        static string Hex(int v) => string.Join(" ", BitConverter.GetBytes(v).Select(b => b.ToString("X2")));

        static string Zeros(int n) => " X " + string.Concat(Enumerable.Repeat("00", n));

        [Fact]
        public void OlympiadWatch_HudMatchListWatchAndLeave()
        {
            EnterWorld();
            // Ex 0x7C mode 3 (watching), Ex 0x7A a fighter: side 1, id, name, class, HP, CP.
            _p.Server.Command("sendex all 0x7C C 3");
            _p.Server.Command("sendex all 0x7A C 1 D 99 S Champ D 0 D 800 D 1000 D 300 D 400");
            Assert.True(_p.Until(g => g.Contains("观战中") && g.Contains("Champ") && g.Contains("800/1000")), _p.Gui());

            _p.Do("click \"比赛清单\"");
            Assert.True(_p.Until(_ => Sent(@"<- 0xD0:0x002E body \[\]")), Log);
            // Ex 0xD4 sub 0: one match, stadium 2 (shown 3), class-free, running, two players.
            _p.Server.Command("sendex all 0xD4 D 0 D 1 D 0 D 2 D 1 D 2 S Alpha S Beta");
            Assert.True(_p.Until(g => g.Contains("奥林匹亚比赛清单") && g.Contains("进行中") && g.Contains("\"Alpha\"")), _p.Gui());
            _p.Do("click \"Alpha\"");
            Assert.True(_p.Until(_ => Sent(@"<- 0x23 body \[" + Utf16("_olympiad?command=move_op_field&field=3") + @"\]")), Log);

            _p.Do("click \"退出观战\"");
            Assert.True(_p.Until(_ => Sent(@"<- 0xD0:0x0029 body \[\]")), Log);
            // Mode 0 (back from watching) takes the HUD and the fighters away.
            _p.Server.Command("sendex all 0x7C C 0");
            Assert.True(_p.Until(g => !g.Contains("观战中") && !g.Contains("Champ")), _p.Gui());
        }

        [Fact]
        public void OlympiadResultAndHeroList_OpenTheirWindows()
        {
            EnterWorld();
            // Ex 0xD4 sub 1: not a tie, the winner, then team 1 with one row and team 2 with none.
            _p.Server.Command("sendex all 0xD4 D 1 D 0 S Alpha D 1 D 1 S Alpha S Wolves D 5 D 88 D 4321 D 20 D 10 D 2 D 0");
            Assert.True(_p.Until(g => g.Contains("比赛结果") && g.Contains("4321") && g.Contains("+10")), _p.Gui());
            _p.Do("click \"确定\"");
            Assert.True(_p.Until(g => !g.Contains("比赛结果")), _p.Gui());

            _p.Server.Command("sendex all 0x79 D 1 S Hero1 D 88 S Wolves D 0 S Pack D 0 D 3");
            Assert.True(_p.Until(g => g.Contains("英雄名单") && g.Contains("Hero1")), _p.Gui());
        }

        [Fact]
        public void CastleSiegeInfo_FetchesBothListsAndSendsTimeAndRegistration()
        {
            EnterWorld();
            int t1 = 1900000000, t2 = 1900086400;
            // 0xC9: castle 3, I lead the owner clan 77, its leader, no ally, now, no time yet, two choices.
            _p.Server.Command($"send all C 0xC9 D 3 D 1 D 77 S Lions S Boss D 0 S - D 1800000000 D 0 D 2 D {t1} D {t2}");
            Assert.True(_p.Until(g => g.Contains("城主血盟：Lions") && g.Contains("城主还没选")), _p.Gui());
            Assert.True(_p.Until(_ => Sent(@"<- 0xAB body \[03 00 00 00\]") && Sent(@"<- 0xAC body \[03 00 00 00\]")), Log);

            string second = DateTimeOffset.FromUnixTimeSeconds(t2).ToLocalTime().ToString("MM-dd HH:mm");
            _p.Do("click \"" + second + "\"");
            Assert.True(_p.Until(_ => Sent(@"<- 0xAF body \[03 00 00 00 " + Hex(t2) + @"\]")), Log);
            _p.Do("click \"报名守方\"");
            Assert.True(_p.Until(_ => Sent(@"<- 0xAD body \[03 00 00 00 00 00 00 00 01 00 00 00\]")), Log);

            // 0xCB: the defenders, one clan 55 waiting for approval (kind 2); the lord approves it.
            _p.Server.Command("send all C 0xCB D 3 D 0 D 1 D 0 D 1 D 0 D 55 S Wolves S Alpha D 0 D 0 D 2 D 0 S - S - D 0");
            Assert.True(_p.Until(g => g.Contains("\"守方 1\"")), _p.Gui());
            _p.Do("click \"守方 1\"");
            Assert.True(_p.Until(g => g.Contains("\"Wolves\"") && g.Contains("等批准")), _p.Gui());
            _p.Do("click \"批准\"");
            Assert.True(_p.Until(_ => Sent(@"<- 0xAE body \[03 00 00 00 37 00 00 00 01 00 00 00\]")), Log);
        }

        [Fact]
        public void CastleSiegeDefenders_StepDownShowsAndApprovesTheLastClan()
        {
            EnterWorld();
            _p.Server.Command("send all C 0xC9 D 3 D 1 D 77 S Lions S Boss D 0 S - D 1800000000 D 0 D 0");
            Assert.True(_p.Until(_ => Sent(@"<- 0xAC body \[03 00 00 00\]")), Log);
            // 0xCB: twenty defenders (clans 101 to 120), all waiting for approval.
            string clans = string.Concat(Enumerable.Range(1, 20).Select(i => $" D {100 + i} S Clan{i} S Lead{i} D 0 D 0 D 2 D 0 S - S - D 0"));
            _p.Server.Command("send all C 0xCB D 3 D 0 D 1 D 0 D 20 D 0" + clans);
            Assert.True(_p.Until(g => g.Contains("\"守方 20\"")), _p.Gui());
            _p.Do("click \"守方 20\"");
            Assert.True(_p.Until(g => g.Contains("\"Clan1\"") && !g.Contains("\"Clan20\"")), _p.Gui());
            for (int i = 0; i < 20; i++) _p.Do("click \"下\"");
            Assert.True(_p.Until(g => g.Contains("\"Clan20\"")), _p.Gui());
            // The newest 批准 is the last row's: clan 120.
            _p.Do("click \"批准\"");
            Assert.True(_p.Until(_ => Sent(@"<- 0xAE body \[03 00 00 00 78 00 00 00 01 00 00 00\]")), Log);
        }

        [Fact]
        public void CastleAndFortLists_ClickingAFortAsksForItsMap()
        {
            EnterWorld();
            // Ex 0x14: castle 3 owned by Lions at 15% tax, no siege time.
            _p.Server.Command("sendex all 0x14 D 1 D 3 S Lions D 15 D 0");
            Assert.True(_p.Until(g => g.Contains("奇岩城") && g.Contains("15%")), _p.Gui());
            _p.Server.Command("sendex all 0x15 D 1 D 103 S Hawks D 1 D 7200");
            Assert.True(_p.Until(g => g.Contains("要塞资讯") && g.Contains("蜂窝要塞") && g.Contains("攻城中")), _p.Gui());
            _p.Do("click \"蜂窝要塞\"");
            Assert.True(_p.Until(_ => Sent(@"<- 0xD0:0x0048 body \[67 00 00 00\]")), Log);
        }

        [Fact]
        public void DominionRegistration_ButtonsFollowMyState_AndWarStartShowsTheBanner()
        {
            EnterWorld();
            // Ex 0x90: territory 81, owner, leader, ally, 5 clans and 3 mercenaries signed, war time,
            // now, my clan not signed, I am signed as a mercenary, then no territories.
            _p.Server.Command("sendex all 0x90 D 81 S Lions S Boss S Pack D 5 D 3 D 1900000000 D 1800000000 D 0 D 1 D 0 D 0");
            Assert.True(_p.Until(g => g.Contains("领地战报名") && g.Contains("报名血盟：5") && g.Contains("\"取消佣兵报名\"")), _p.Gui());
            _p.Do("click \"血盟报名\"");
            Assert.True(_p.Until(_ => Sent(@"<- 0xD0:0x0057 body \[51 00 00 00 01 00 00 00 01 00 00 00\]")), Log);
            _p.Do("click \"取消佣兵报名\"");
            Assert.True(_p.Until(_ => Sent(@"<- 0xD0:0x0057 body \[51 00 00 00 00 00 00 00 00 00 00 00\]")), Log);

            // Ex 0xA3 for my own object: the war banner names the territory.
            _p.Server.Command("sendex all 0xA3 D 268435456 D 0 D 81 D 0 D 0");
            Assert.True(_p.Until(g => g.Contains("领地战进行中（古鲁丁城领地）")), _p.Gui());
        }

        [Fact]
        public void ManufactureShopManage_ActionOpensIt_StartSendsSignThenList()
        {
            EnterWorld();
            _p.Do("click " + _p.Centre("TextField", ""));
            _p.Do("type /action 37");
            _p.Do("key Return");
            // Action 37 goes to the server, which answers with the manage list.
            Assert.True(_p.Until(_ => Sent(@"<- 0x56 body \[25 00 00 00 00 00 00 00 00\]")), Log);
            // 0xDE: me, adena 5000, common, the book holds recipes 7 and 8, recipe 7 listed at 1500.
            _p.Server.Command("send all C 0xDE D 268435456 D 5000 D 1 D 2 D 7 D 1 D 8 D 1 D 1 D 7 D 1 Q 1500");
            Assert.True(_p.Until(g => g.Contains("一般制作工坊设定") && g.Contains("金币 5,000")), _p.Gui());
            var f = _p.Gui().Split('\n').Last(l => l.EndsWith(" \"招牌\"")).Split(' ');
            _p.Do($"click {int.Parse(f[1]) + 100} {int.Parse(f[2]) + 7}");
            _p.Do("type Fine goods");
            _p.Do("click \"开始\"");
            // 0xBA the sign, then 0xBB: one recipe, 7 at 1500.
            Assert.True(_p.Until(_ => Sent(@"<- 0xBA body \[" + Utf16("Fine goods") + @"\]")), Log);
            Assert.True(_p.Until(_ => Sent(@"<- 0xBB body \[01 00 00 00 07 00 00 00 DC 05 00 00 00 00 00 00\]")), Log);
            Assert.True(_p.Until(g => !g.Contains("一般制作工坊设定")), _p.Gui());
        }

        [Fact]
        public void ManorSeedShopAndCropSale_SendBuyAndProcure()
        {
            EnterWorld();
            // 0xE9: adena, manor 3, one seed record (object, item 5016, bag, 40) and its price 12.
            _p.Server.Command("send all C 0xE9 Q 9000 D 3 H 1 D 1001 D 5016 D 0 Q 40" + Zeros(48) + " Q 12");
            Assert.True(_p.Until(g => g.Contains("奇岩城 买种子") && g.Contains("物品 5016")), _p.Gui());
            _p.Do("click \"物品 5016\"");
            string g0 = _p.Gui();
            var field = g0.Split('\n').First(l => l.StartsWith("TextField") && l.EndsWith("\"1\""));
            var f = field.Split(' ');
            _p.Do($"click {float.Parse(f[1]) + 5} {float.Parse(f[2]) + 5}");
            _p.Do("key Backspace");
            _p.Do("type 5");
            _p.Do("click \"买\"");
            // 0xC5: manor 3, one lot: seed 5016 × 5.
            Assert.True(_p.Until(_ => Sent(@"<- 0xC5 body \[03 00 00 00 01 00 00 00 98 13 00 00 05 00 00 00 00 00 00 00\]")), Log);

            // Ex 0x2C: manor 3, one crop (object 2002, crop 5073) bought by manor 3, 30 left, I hold 45.
            _p.Server.Command("sendex all 0x2C D 3 D 1 D 2002 D 5073 D 10 C 1 D 0 C 2 D 0 D 3 Q 30 Q 80 C 1 Q 45");
            Assert.True(_p.Until(g => g.Contains("卖作物") && g.Contains("物品 5073")), _p.Gui());
            _p.Do("click \"物品 5073\"");
            // 0xD0 sub 2: one row, object, crop, manor, min(45, 30).
            Assert.True(_p.Until(_ => Sent(@"<- 0xD0:0x0002 body \[01 00 00 00 D2 07 00 00 D1 13 00 00 03 00 00 00 1E 00 00 00 00 00 00 00\]")), Log);
        }

        [Fact]
        public void ManorSeedShop_NextPageShowsAndBuysTheLastSeed()
        {
            EnterWorld();
            // 0xE9: adena, manor 3, twenty seed records (items 5016 to 5035), each at price 12.
            string seeds = string.Concat(Enumerable.Range(0, 20).Select(i => $" D {1001 + i} D {5016 + i} D 0 Q 40" + Zeros(48) + " Q 12"));
            _p.Server.Command("send all C 0xE9 Q 9000 D 3 H 20" + seeds);
            Assert.True(_p.Until(g => g.Contains("\"物品 5016\"") && !g.Contains("\"物品 5035\"")), _p.Gui());
            _p.Do("click \"下页\"");
            Assert.True(_p.Until(g => g.Contains("\"物品 5035\"")), _p.Gui());
            _p.Do("click \"物品 5035\"");
            _p.Do("click \"买\"");
            // 0xC5: manor 3, one lot: seed 5035 and the quantity in the box.
            Assert.True(_p.Until(_ => Sent(@"<- 0xC5 body \[03 00 00 00 01 00 00 00 AB 13 00 00 ")), Log);
        }

        [Fact]
        public void ManorCropSetting_CopyThisPeriodAndSend()
        {
            EnterWorld();
            // Ex 0x2B: manor 3, one crop 5073: limit 1000, prices 10-500, now 100 at 50 reward 2, next 0.
            _p.Server.Command("sendex all 0x2B D 3 D 1 D 5073 D 10 C 1 D 0 C 2 D 0 D 1000 D 0 D 10 D 500 Q 100 Q 50 C 2 Q 0 Q 0 C 1");
            Assert.True(_p.Until(g => g.Contains("奇岩城 作物设定") && g.Contains("100／50")), _p.Gui());
            _p.Do("click \"照本期\"");
            _p.Do("click \"送出\"");
            // 0xD0 sub 4: manor 3, one row: crop, amount 100, price 50, reward 2.
            Assert.True(_p.Until(_ => Sent(@"<- 0xD0:0x0004 body \[03 00 00 00 01 00 00 00 D1 13 00 00 64 00 00 00 00 00 00 00 32 00 00 00 00 00 00 00 02\]")), Log);
            Assert.True(_p.Until(g => !g.Contains("作物设定")), _p.Gui());
        }

        [Fact]
        public void ManufactureShopVisit_LookThenMakeSendsTheShownFee()
        {
            EnterWorld();
            // 0xDF: maker 0x30000001, MP 80/100, my adena 5000, one offer: recipe 7 for 1500.
            _p.Server.Command("send all C 0xDF D 805306369 D 80 D 100 Q 5000 D 1 D 7 D 1 Q 1500");
            Assert.True(_p.Until(g => g.Contains("私人工坊") && g.Contains("配方 7")), _p.Gui());
            _p.Do("click \"配方 7\"");
            Assert.True(_p.Until(_ => Sent(@"<- 0xBE body \[01 00 00 30 07 00 00 00\]")), Log);
            // 0xE0: the recipe's info, made successfully.
            _p.Server.Command("send all C 0xE0 D 805306369 D 7 D 70 D 100 D 1");
            Assert.True(_p.Until(g => g.Contains("制作成功") && g.Contains("请他做")), _p.Gui());
            _p.Do("click \"请他做\"");
            Assert.True(_p.Until(_ => Sent(@"<- 0xBF body \[01 00 00 30 07 00 00 00 DC 05 00 00 00 00 00 00\]")), Log);
            _p.Do("click \"关闭\"");
            Assert.True(_p.Until(g => !g.Contains("私人工坊")), _p.Gui());
        }
    }
}
