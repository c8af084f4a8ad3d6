using System;
using System.IO;
using System.Linq;
using L2.Boot.Tests;
using Xunit;

namespace L2.Boot.Misc.Tests
{
    /// <summary>
    /// Jobs of group S worked in windows the server opens or the menu bar opens: refining,
    /// attribute stones, the item mall, the craft skill, fishing, the menu bar and system menu
    /// (petition, homepage, more features), the map's world info, the server's popups.
    /// </summary>
    [Collection("game")]
    public sealed class RefineMallFishingTests : GameTest
    {
        public RefineMallFishingTests(Player p) : base(p) { }

        /// <summary>The stand-in server gives Tester the first object id of its data.</summary>
        const int Me = 0x10000000;

        /// <summary>
        /// The menu bar's icon buttons at the bottom right, in drawing order: 状态 道具 动作 技能 /
        /// 任务 血盟 地图 系统, then 布告栏 and 商城.
        /// </summary>
        void Menu(int index)
        {
            var b = _p.Gui().Split('\n').Where(l => l.StartsWith("Button ") && l.EndsWith(" \"\""))
                .Select(l => l.Split(' ')).Where(f => int.Parse(f[1]) > 1000 && int.Parse(f[2]) > 600).ElementAt(index);
            _p.Do($"click {int.Parse(b[1]) + 19} {int.Parse(b[2]) + 19}");
        }

        [Fact]
        public void Refine_PutWeaponGemComesByItselfThenRefine()
        {
            EnterWorld();
            _p.Server.Command("sendex all 0x51");
            Assert.True(_p.Until(g => g.Contains("请放入要精炼的武器")), _p.Gui());
            // The bag's weapons: the +3 one is the equipped 2369 (object Me + 2).
            _p.Do("click \"+3\"");
            Assert.True(_p.Until(_ => Sent(@"<- 0xD0:0x0026 body \[02 00 00 10\]")), Log);
            _p.Server.Command($"sendex all 0x53 D {Me + 2} D 2369 D 0");
            Assert.True(_p.Until(g => g.Contains("请放入生命石")), _p.Gui());
            // The server takes a life stone and names the gem: adena (57) × 100, which the bag holds.
            _p.Server.Command($"sendex all 0x54 D 777 D 8723 D 57 Q 100 D 0");
            // The gem goes in on its own: target, refiner, the bag's adena (Me + 1), the count.
            Assert.True(_p.Until(_ => Sent(@"<- 0xD0:0x0028 body \[02 00 00 10 09 03 00 00 01 00 00 10 64 00 00 00 00 00 00 00\]")), Log);
            _p.Server.Command($"sendex all 0x55 D {Me + 1} D 57 Q 100 D 12000 D 0 D 0");
            Assert.True(_p.Until(g => g.Contains("按「精炼」开始")), _p.Gui());
            _p.Do("click \"精炼\"");
            // After the 2-second bar the refine goes out.
            Assert.True(_p.Until(_ => Sent(@"<- 0xD0:0x0041 body \[02 00 00 10 09 03 00 00 01 00 00 10 64 00 00 00 00 00 00 00\]")), Log);
            _p.Server.Command("sendex all 0x56 D 65541 D 0 D 1");
            Assert.True(_p.Until(g => g.Contains("精炼成功！（效果 5／0）")), _p.Gui());
            _p.Do("click \"关闭\"");
        }

        [Fact]
        public void RefineWithoutEnoughGems_SaysSoAndSendsNoGem()
        {
            EnterWorld();
            _p.Server.Command("sendex all 0x51");
            Assert.True(_p.Until(g => g.Contains("请放入要精炼的武器")), _p.Gui());
            _p.Server.Command($"sendex all 0x53 D {Me + 2} D 2369 D 0");
            // 20000 adena asked, 12000 held.
            _p.Server.Command($"sendex all 0x54 D 777 D 8723 D 57 Q 20000 D 0");
            Assert.True(_p.Until(g => g.Contains("需要的宝石不够（要 20000 个）")), _p.Gui());
            Assert.DoesNotContain(_p.ServerLog, l => l.Contains("<- 0xD0:0x0028"));
            _p.Do("click \"关闭\"");
        }

        [Fact]
        public void AttributeStone_PickItemAndConfirm_SendsEnchant_CancelSendsMinusOne()
        {
            EnterWorld();
            // Ex 0x62: stone 9546, fire (element 0), max level 7.
            _p.Server.Command("sendex all 0x62 D 9546 D 1 D 0 D 0 D 0 D 0 D 0 D 7");
            Assert.True(_p.Until(g => g.Contains("属性强化") && g.Contains("物品 9546（火属性，最高 7 阶）")), _p.Gui());
            _p.Do("click \"+3\"");
            _p.Do("click \"确定\"");
            Assert.True(_p.Until(_ => Sent(@"<- 0xD0:0x0035 body \[02 00 00 10\]")), Log);

            _p.Server.Command("sendex all 0x62 D 9546 D 1 D 0 D 0 D 0 D 0 D 0 D 7");
            Assert.True(_p.Until(g => g.Contains("属性强化")), _p.Gui());
            _p.Do("click \"取消\"");
            Assert.True(_p.Until(_ => Sent(@"<- 0xD0:0x0035 body \[FF FF FF FF\]")), Log);
            Assert.True(_p.Until(g => !g.Contains("属性强化")), _p.Gui());
        }

        [Fact]
        public void AttributeRemoval_PickItemAndElement_SendsRemoveAndShowsTheResult()
        {
            EnterWorld();
            // 0x11: the bag is now the armour 1146 (Me + 3) alone, with water defence 20.
            _p.Server.Command($"send all C 0x11 H 0 H 1 D {Me + 3} D 1146 D 0 Q 1 H 1 H 0 H 0 D 1024 H 0 H 0 D 0 D -1 D 0 H -2 H 0"
                + " H 0 H 20 H 0 H 0 H 0 H 0 X 000000000000");
            // Ex 0x74: that item can lose its attribute, for 5000.
            _p.Server.Command($"sendex all 0x74 D 1 D {Me + 3} Q 5000");
            Assert.True(_p.Until(g => g.Contains("选择要去除属性的装备")), _p.Gui());
            var f = _p.Gui().Split('\n').Last(l => l.EndsWith(" \"选择要去除属性的装备\"")).Split(' ');
            _p.Do($"click {int.Parse(f[1]) + 17} {int.Parse(f[2]) + 37}");
            Assert.True(_p.Until(g => g.Contains("○ 水 20")), _p.Gui());
            _p.Do("click \"○ 水 20\"");
            Assert.True(_p.Until(g => g.Contains("● 水 20")), _p.Gui());
            _p.Do("click \"确定\"");
            // Ex 0x23: the object and element 1 (water).
            Assert.True(_p.Until(_ => Sent(@"<- 0xD0:0x0023 body \[03 00 00 10 01 00 00 00\]")), Log);
            _p.Server.Command($"sendex all 0x75 D 1 D {Me + 3} D 1");
            Assert.True(_p.Until(g => g.Contains("已去除水属性")), _p.Gui());
            _p.Do("click \"取消\"");
            Assert.True(_p.Until(g => !g.Contains("属性去除")), _p.Gui());
        }

        [Fact]
        public void MallIcon_OpensTheMall_InfoAskedOnce_BuyTakesTwoClicks()
        {
            EnterWorld();
            Menu(9);
            Assert.True(_p.Until(_ => Sent(@"<- 0xD0:0x0089 body \[\]") && Sent(@"<- 0xD0:0x008A body \[\]")), Log);
            _p.Server.Command("sendex all 0xD5 D 0 Q 500");
            // Ex 0xD6: one product 1001, category 1, price 120.
            _p.Server.Command("sendex all 0xD6 D 1 D 1001 H 1 D 120 D 0 D 0 D 0 C 0 C 0 C 0 C 0 C 0 D 0 D 0");
            Assert.True(_p.Until(g => g.Contains("道具商城") && g.Contains("120 龙鳞炫章") && g.Contains("拥有龙鳞炫章 500")), _p.Gui());
            Assert.True(_p.Until(_ => Sent(@"<- 0xD0:0x008B body \[E9 03 00 00\]")), Log);
            // Ex 0xD7: item 5588 × 2, weight 10, tradable.
            _p.Server.Command("sendex all 0xD7 D 1001 D 120 D 1 D 5588 D 2 D 10 D 1");
            _p.Do("click \"120 龙鳞炫章\"");
            Assert.True(_p.Until(g => g.Contains("重量 10　可以交易")), _p.Gui());
            Assert.Single(_p.ServerLog, l => l.Contains("<- 0xD0:0x008B"));

            _p.Do("click \"购买\"");
            Assert.DoesNotContain(_p.ServerLog, l => l.Contains("<- 0xD0:0x008C"));
            _p.Do("click \"确定购买？\"");
            Assert.True(_p.Until(_ => Sent(@"<- 0xD0:0x008C body \[E9 03 00 00 01 00 00 00\]")), Log);
            _p.Server.Command("sendex all 0xD8 D -1");
            Assert.True(_p.Until(g => g.Contains("点数不够")), _p.Gui());
            // The balance is asked again after the outcome.
            Assert.True(_p.Until(_ => _p.ServerLog.Count(l => l.Contains("<- 0xD0:0x0089")) == 2), Log);
            CloseWindow("道具商城");
        }

        [Fact]
        public void Fishing_HudButtonsUsePumpAndReelSkills_ThenShowsTheCatch()
        {
            EnterWorld();
            _p.Server.Command($"sendex all 0x1E D {Me} D 1 D -71338 D 258400 D -3110 C 0 C 0");
            // Ex 0x27: fighting, 30 s, fish HP 500, resting (mode 0).
            _p.Server.Command($"sendex all 0x27 D {Me} D 30 D 500 C 0 C 0 C 0");
            Assert.True(_p.Until(g => g.Contains("鱼在休息 → 提竿") && g.Contains("500/500")), _p.Gui());
            _p.Do("click \"提竿\"");
            Assert.True(_p.Until(_ => Sent(@"<- 0x39 body \[21 05 00 00 00 00 00 00 00\]")), Log);
            // Ex 0x28: 28 s, HP 450, struggling (mode 1), the last use was right.
            _p.Server.Command($"sendex all 0x28 D {Me} D 28 D 450 C 1 C 1 C 0 D 0 C 0");
            Assert.True(_p.Until(g => g.Contains("鱼在挣扎！→ 收线") && g.Contains("用对了！")), _p.Gui());
            _p.Do("click \"收线\"");
            Assert.True(_p.Until(_ => Sent(@"<- 0x39 body \[22 05 00 00 00 00 00 00 00\]")), Log);
            _p.Server.Command($"sendex all 0x1F D {Me} C 1");
            Assert.True(_p.Until(g => g.Contains("钓到了！") && !g.Contains("\"收线\"")), _p.Gui());
        }

        [Fact]
        public void MenuBar_ToggleWindowsAskingForTheirListOnlyOnOpen_SystemMenuShowsItsStates()
        {
            EnterWorld();
            Menu(3);
            Assert.True(_p.Until(g => g.Split('\n').Any(l => l.EndsWith(" 19 \"技能\""))), _p.Gui());
            Assert.True(_p.Until(_ => Sent(@"<- 0x50 body \[\]")), Log);
            Menu(3);
            Assert.True(_p.Until(g => !g.Split('\n').Any(l => l.EndsWith(" 19 \"技能\""))), _p.Gui());
            Assert.Single(_p.ServerLog, l => l.Contains("<- 0x50 "));

            // The system menu's entries carry the quality tier and the debug text state.
            Menu(7);
            Assert.True(_p.Until(g => g.Contains("画质　高") && g.Contains("调试字　关")), _p.Gui());
            _p.Do("click \"调试字　关\"");
            Assert.True(_p.Until(g => g.Contains("调试字　开")), _p.Gui());
            _p.Do("click \"调试字　开\"");
            Assert.True(_p.Until(g => g.Contains("调试字　关")), _p.Gui());
            CloseWindow("系统选单");
        }

        [Fact]
        public void CommonCraftSkill_FromTheSkillWindow_OpensTheRecipeBookInsteadOfCasting()
        {
            EnterWorld();
            Menu(3);
            Assert.True(_p.Until(g => g.Contains("物理技能") && Sent(@"-> 0x5F ")), _p.Gui());
            // 0x5F: the skills are now the common craft skill 1320 alone (active, Lv1).
            _p.Server.Command("send all C 0x5F D 1 D 0 D 1 D 1320 C 0 C 0");
            _p.Do("wait 0.3");
            // The first cell under the group's fold mark; a second tap within 3 s uses it.
            var f = _p.Gui().Split('\n').Last(l => l.EndsWith(" \"−\"")).Split(' ');
            string cell = $"{int.Parse(f[1]) + 23} {int.Parse(f[2]) + 44}";
            _p.Do("click " + cell);
            Assert.True(_p.Until(g => g.Contains("技能 1320  Lv 1")), _p.Gui());
            _p.Do("click " + cell);
            // 0xB5 with 1: the common book, and no skill use.
            Assert.True(_p.Until(_ => Sent(@"<- 0xB5 body \[01 00 00 00\]")), Log);
            Assert.DoesNotContain(_p.ServerLog, l => l.Contains("<- 0x39 "));
            Menu(3);
            Assert.True(_p.Until(g => !g.Contains("物理技能")), _p.Gui());
        }

        [Fact]
        public void SystemMenuPetition_SendsTypeAndTrimmedText()
        {
            EnterWorld();
            Menu(7);
            Assert.True(_p.Until(g => g.Contains("系统选单")), _p.Gui());
            _p.Do("click \"诉求\"");
            Assert.True(_p.Until(g => g.Contains("内容（0/255）")), _p.Gui());
            _p.Do("click \"错误回报\"");
            _p.Do("click " + _p.Centre("TextArea", ""));
            _p.Do("type  stuck here ");
            _p.Do("click \"送出\"");
            // 0x89: the text, type 3.
            Assert.True(_p.Until(_ => Sent(@"<- 0x89 body \[" + Utf16("stuck here") + @" 03 00 00 00\]")), Log);
            Assert.True(_p.Until(g => !g.Contains("内容（")), _p.Gui());
        }

        [Fact]
        public void SystemMenuHomepage_OpensTheSiteUrl()
        {
            EnterWorld();
            Menu(7);
            Assert.True(_p.Until(g => g.Contains("系统选单")), _p.Gui());
            var was = Console.Out;
            var log = new StringWriter();
            Console.SetOut(log);
            try { _p.Do("click \"网站\""); }
            finally { Console.SetOut(was); }
            Assert.Contains("OpenURL: http://", log.ToString());
            CloseWindow("系统选单");
        }

        [Fact]
        public void MapWorldInfo_ListsCursedWeaponsAndDominions()
        {
            EnterWorld();
            Menu(6);
            Assert.True(_p.Until(_ => Sent(@"<- 0xD0:0x002B body \[\]") && Sent(@"<- 0xD0:0x0058 body \[\]")), Log);
            // Ex 0x47: weapon 8190 held at 100, 200; Ex 0x92: dominion 81 owned by Lions with 2 wards.
            _p.Server.Command("sendex all 0x47 D 1 D 8190 D 1 D 100 D 200 D 0");
            _p.Server.Command("sendex all 0x92 D 1 D 81 S gludio_dominion S Lions D 2 D 0 D 0 D 0");
            _p.Do("click \"世界信息\"");
            _p.Do("click \"被诅咒的武器\"");
            Assert.True(_p.Until(g => g.Contains("被诅咒的武器 8190　有人持有　100, 200")), _p.Gui());
            _p.Do("click \"领地守护物\"");
            Assert.True(_p.Until(g => g.Contains("古鲁丁领地　Lions　守护物 2 个")), _p.Gui());
            CloseWindow("地图");
        }

        [Fact]
        public void MoreFeaturesHub_OpensTheBossRecordFedByTheServer()
        {
            EnterWorld();
            _p.Server.Command("sendex all 0x34 D 3 D 900 D 1 D 25001 D 500 D 0");
            Menu(7);
            Assert.True(_p.Until(g => g.Contains("系统选单")), _p.Gui());
            _p.Do("click \"更多功能\"");
            Assert.True(_p.Until(g => g.Contains("\"首领纪录\"")), _p.Gui());
            _p.Do("click \"首领纪录\"");
            Assert.True(_p.Until(g => g.Contains("名次 3　总分 900")), _p.Gui());
            CloseWindow("首领纪录");
            CloseWindow("更多功能");
        }

        [Fact]
        public void ServerPopups_CalculatorCouponAndGmSkillView()
        {
            EnterWorld();
            _p.Server.Command("send all C 0xE2 D 2");
            Assert.True(_p.Until(g => g.Contains("计算器")), _p.Gui());
            foreach (var k in new[] { "7", "+", "5", "*", "2", "=" }) _p.Do("click \"" + k + "\"");
            Assert.True(_p.Until(g => g.Contains("\"24\"")), _p.Gui());
            CloseWindow("计算器");

            _p.Server.Command("sendex all 0x44");
            Assert.True(_p.Until(g => g.Contains("PC 网咖兑换券（手机版尚未开放）")), _p.Gui());
            _p.Do("click \"关闭\"");

            // 0x97: Tester's skills: one active skill 1001 Lv3.
            _p.Server.Command("send all C 0x97 S Tester D 1 D 0 D 3 D 1001 C 0 C 0");
            Assert.True(_p.Until(g => g.Contains("GM 技能") && g.Contains("技能 1001 Lv3")), _p.Gui());
            CloseWindow("GM 技能");
        }
    }
}
