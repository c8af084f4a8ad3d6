using System;
using System.Linq;
using L2.Boot.Tests;
using Xunit;

namespace L2.Boot.Items.Tests
{
    /// <summary>Group H of the jobs: the inventory and what is done with items, driven as a user does.</summary>
    [Collection("game")]
    public sealed class ItemTests : GameTest
    {
        public ItemTests(Player p) : base(p) { }

        /// <summary>One 68-byte item record, read as InventoryState.Read reads it.</summary>
        static string Item(int obj, int itemId, long count, int type2) =>
            $"D {obj} D {itemId} D 0 Q {count} H {type2} H 0 H 0 D 0 H 0 H 0 D 0 D 0 D 0 H 0 H 0 X {new string('0', 36)}";

        /// <summary>0x21 InventoryUpdate with one entry: change 1 adds, 3 removes.</summary>
        void Update(int change, int obj, int itemId, long count, int type2 = 0) =>
            _p.Server.Command($"send all C 0x21 H 1 H {change} " + Item(obj, itemId, count, type2));

        /// <summary>
        /// Alt+I (twice when the bag is still open from an earlier session), then waits for the
        /// server's full list, which replaces whatever the inventory held.
        /// </summary>
        void OpenBag()
        {
            if (_p.Gui().Contains("道具清单")) _p.Do("key alt+i");
            _p.ServerLog.Clear();
            _p.Do("key alt+i");
            Assert.True(_p.Until(g => g.Contains("道具清单") && Sent(@"-> 0x11 ")), "no inventory:\n" + _p.Gui());
            _p.Do("wait 0.2");
        }

        [Fact]
        public void AltI_AsksForTheListAndShowsStacksTheServerAddsAndRemoves_AListWithTheOpenFlagOpensIt()
        {
            EnterWorld();
            OpenBag();
            Assert.True(Sent(@"<- 0x14 body \[\]"), Log);
            Update(1, 900101, 1864, 4321);
            Assert.True(_p.Until(g => g.Contains("\"4321\"") && g.Contains("(5/")), _p.Gui());
            Update(3, 900101, 1864, 4321);
            Assert.True(_p.Until(g => !g.Contains("\"4321\"") && g.Contains("(4/")), _p.Gui());
            _p.Do("key alt+i");
            Assert.True(_p.Until(g => !g.Contains("道具清单")), _p.Gui());
            // 0x11 with the open flag (H 1) opens the closed bag on the new list.
            _p.Server.Command("send all C 0x11 H 1 H 1 " + Item(900103, 1864, 55, 0));
            Assert.True(_p.Until(g => g.Contains("道具清单") && g.Contains("\"55\"")), "not opened:\n" + _p.Gui());
        }

        [Fact]
        public void SecondClickOnAnItem_UsesItAndSaysSo()
        {
            EnterWorld();
            OpenBag();
            Update(1, 900102, 1864, 77);
            Assert.True(_p.Until(g => g.Contains("\"77\"")), _p.Gui());
            _p.Do("click \"77\"");
            Assert.DoesNotContain(_p.ServerLog, l => l.Contains("<- 0x19"));
            _p.Do("click \"77\"");
            // 0x19 UseItem: the object id and a zero.
            Assert.True(_p.Until(_ => Sent(@"<- 0x19 body \[06 BC 0D 00 00 00 00 00\]")), Log);
            Assert.True(_p.Until(g => g.Contains("使用 物品 1864")), _p.Gui());
        }

        [Fact]
        public void Crystallize_IsOfferedOnlyWithTheSkillAndSendsItsRequest()
        {
            EnterWorld();
            OpenBag();
            Update(1, 900103, 1864, 77);
            Assert.True(_p.Until(g => g.Contains("\"77\"")), _p.Gui());
            _p.Do("click \"12000\"");
            _p.Do("click \"77\"");
            Assert.True(_p.Until(g => g.Contains("\"丢下\"")), _p.Gui());
            Assert.DoesNotContain("结晶化", _p.Gui());
            // 0x5F SkillList with skill 248 (passive 0, level 1, not disabled, not enchanted).
            _p.Server.Command("send all C 0x5F D 1 D 0 D 1 D 248 C 0 C 0");
            Assert.True(_p.Until(g => g.Contains("\"结晶化\"")), _p.Gui());
            _p.Do("click \"结晶化\"");
            Assert.True(_p.Until(g => g.Contains("\"确定\"")), _p.Gui());
            _p.Do("click \"确定\"");
            // 0x2F: object and count, the whole stack by default.
            Assert.True(_p.Until(_ => Sent(@"<- 0x2F body \[07 BC 0D 00 4D 00 00 00 00 00 00 00\]")), Log);
        }

        [Fact]
        public void DraggingAnItemOutOfTheBag_DropsItButNotOverAWindow()
        {
            EnterWorld();
            OpenBag();
            Update(1, 900111, 1864, 77);
            Assert.True(_p.Until(g => g.Contains("\"77\"")), _p.Gui());
            string cell = _p.Centre("Label", string.Join("\n", _p.Gui().Split('\n').Where(l => l.EndsWith("\"77\""))));
            // Released over the chat window: nothing is asked.
            _p.Do($"drag {cell} 200 690");
            _p.Do("wait 0.2");
            Assert.DoesNotContain("丢在地上", _p.Gui());
            // Released over the world: the drop question, then 0x17 with the whole stack.
            _p.Do($"drag {cell} 500 300");
            Assert.True(_p.Until(g => g.Contains("丢在地上")), _p.Gui());
            _p.Do("click \"确定\"");
            Assert.True(_p.Until(_ => Sent(@"<- 0x17 body \[0F BC 0D 00 4D 00 00 00 00 00 00 00 ")), Log);
        }

        [Fact]
        public void GroundItem_PickupTakesTheNearOneOnly()
        {
            EnterWorld();
            // 0x16 DropItem: dropper, object, item, x y z, stackable, count; 500 away first.
            _p.Server.Command("send all C 0x16 D 0 D 900104 D 57 D -70838 D 258271 D -3104 D 1 Q 5");
            TypeChat("/pickup");
            Assert.True(_p.Until(g => g.Contains("附近没有可以捡的东西")), _p.Gui());
            _p.Server.Command("send all C 0x16 D 0 D 900105 D 57 D -71300 D 258271 D -3104 D 1 Q 5");
            TypeChat("/pickup");
            // 0x1F Action on the item: object id, then the own position and a zero flag.
            Assert.True(_p.Until(_ => Sent(@"<- 0x1F body \[09 BC 0D 00 ")), Log);
            Assert.DoesNotContain(_p.ServerLog, l => l.Contains("<- 0x1F body [08 BC 0D 00"));
        }

        [Fact]
        public void ShotShortcut_TogglesAutoUseByTheServersAnswer()
        {
            EnterWorld();
            Update(1, 900106, 1835, 999);
            // 0x45 ShortCutInit: one item shortcut (type 1) in slot 0 for the shot stack. The bar's
            // cells need layout files the test data folder lacks, so the shortcut is used the
            // way a macro line does it, typed into chat.
            _p.Server.Command("send all C 0x45 D 1 D 1 D 0 D 900106 D 0 D 0 D 0 D 0 H 0 H 0");
            _p.Do("wait 0.3");
            TypeChat("/useshortcut 1 1");
            // Ex 0x0D: the item id and 1 (on), not a use.
            Assert.True(_p.Until(_ => Sent(@"<- 0xD0:0x000D body \[2B 07 00 00 01 00 00 00\]")), Log);
            Assert.DoesNotContain(_p.ServerLog, l => l.Contains("<- 0x19"));
            // Ex 0x0C: the server turned it on, so the next use turns it off.
            _p.Server.Command("sendex all 0x0C D 1835 D 1");
            _p.Do("wait 0.3");
            TypeChat("/useshortcut 1 1");
            Assert.True(_p.Until(_ => Sent(@"<- 0xD0:0x000D body \[2B 07 00 00 00 00 00 00\]")), Log);
        }

        [Fact]
        public void EnchantScroll_ChosenItemIsPutEnchantedAndTheResultShown()
        {
            EnterWorld();
            OpenBag();
            Update(1, 900107, 1864, 77);
            Update(1, 900108, 729, 3, 5);
            // 0x7C ChooseInventoryItem: the scroll's item id opens the enchant window.
            _p.Server.Command("send all C 0x7C D 729");
            Assert.True(_p.Until(g => g.Contains("请放入要强化的装备")), _p.Gui());
            _p.Do("click \"77\"");
            _p.Do("click \"77\"");
            // Ex 0x4C PutTarget instead of a use.
            Assert.True(_p.Until(_ => Sent(@"<- 0xD0:0x004C body \[0B BC 0D 00\]")), Log);
            Assert.DoesNotContain(_p.ServerLog, l => l.Contains("<- 0x19"));
            _p.Server.Command("sendex all 0x81 D 900107");
            Assert.True(_p.Until(g => g.Contains("按「强化」开始")), _p.Gui());
            _p.Do("click \"强化\"");
            // The progress bar runs 2.2 s before 0x5F goes out with the target.
            Assert.True(_p.Until(_ => Sent(@"<- 0x5F body \[0B BC 0D 00\]")), Log);
            _p.Server.Command("send all C 0x87 D 0 D 0");
            Assert.True(_p.Until(g => g.Contains("强化成功")), _p.Gui());
        }

        [Fact]
        public void EnchantFailure_ShowsTheCrystalsAndCancelClosesTheWindow()
        {
            EnterWorld();
            _p.Server.Command("send all C 0x7C D 729");
            Assert.True(_p.Until(g => g.Contains("请放入要强化的装备")), _p.Gui());
            // 0x87 result 1 (broken) with crystals: item and count.
            _p.Server.Command("send all C 0x87 D 1 D 1458 Q 12");
            Assert.True(_p.Until(g => g.Contains("强化失败，装备碎成了结晶（结晶 ×12）")), _p.Gui());
            _p.Do("click \"取消\"");
            Assert.True(_p.Until(_ => Sent(@"<- 0xD0:0x004E body \[\]")), Log);
            Assert.True(_p.Until(g => !g.Contains("强化卷轴")), _p.Gui());
        }

        [Fact]
        public void NicknameColourPrompt_SendsThePickedColourTitleAndItem()
        {
            EnterWorld();
            _p.Server.Command("sendex all 0x83 D 900109");
            Assert.True(_p.Until(g => g.Contains("改称号颜色")), _p.Gui());
            // The third colour button, found after the prompt's title (other windows may show a "3").
            var lines = _p.Gui().Split('\n');
            int at = Array.FindIndex(lines, l => l.Contains("改称号颜色"));
            var b = lines.Skip(at).First(l => l.EndsWith(" \"3\"")).Split(' ');
            _p.Do($"click {float.Parse(b[1]) + float.Parse(b[3]) / 2} {float.Parse(b[2]) + float.Parse(b[4]) / 2}");
            string field = _p.Gui().Split('\n').First(l => l.StartsWith("TextField") && !l.Contains(" 697 "));
            var f = field.Split(' ');
            _p.Do($"click {float.Parse(f[1]) + 5} {float.Parse(f[2]) + 5}");
            _p.Do("type Hi");
            _p.Do("click \"确定\"");
            // Ex 0x4F: colour index 2 (the third button), the title, the item.
            Assert.True(_p.Until(_ => Sent(@"<- 0xD0:0x004F body \[02 00 00 00 " + Utf16("Hi") + @" 0D BC 0D 00\]")), Log);
            Assert.True(_p.Until(g => !g.Contains("改称号颜色")), _p.Gui());
        }

        [Fact]
        public void ItemLink_IsWrittenIntoChat()
        {
            EnterWorld();
            // Ex 0x6C: the item record without its trailing 6 bytes; +5, two of them.
            _p.Server.Command("sendex all 0x6C D 900110 D 1864 D 0 Q 2 H 0 H 0 H 0 D 0 H 5 H 0 D 0 D 0 D 0 H 0 H 0 X " + new string('0', 24));
            Assert.True(_p.Until(g => g.Contains("【物品】+5 物品 1864 ×2")), _p.Gui());
        }

        [Fact]
        public void StorageLimits_ShowTheServersNumbers()
        {
            EnterWorld();
            _p.Server.Command("sendex all 0x2F D 120 D 200 D 150 D 5 D 4 D 100 D 50 D 12 D 80");
            // The system menu is the last icon of the menu bar's second row.
            string menu = _p.Gui().Split('\n').Where(l => l.StartsWith("Button ") && l.EndsWith("\"\"")).OrderBy(l => l).Last();
            var f = menu.Split(' ');
            _p.Do($"click {float.Parse(f[1]) + 10} {float.Parse(f[2]) + 10}");
            Assert.True(_p.Until(g => g.Contains("更多功能")), _p.Gui());
            _p.Do("click \"更多功能\"");
            Assert.True(_p.Until(g => g.Contains("仓位上限")), _p.Gui());
            _p.Do("click \"仓位上限\"");
            Assert.True(_p.Until(g => g.Contains("背包 120") && g.Contains("仓库 200") && g.Contains("任务道具 80")), _p.Gui());
            // Both windows outlive the session, so they are closed as a user would (their X).
            Close("仓位上限");
            Close("更多功能");
            Assert.True(_p.Until(g => !g.Contains("\"更多功能\"") && !g.Contains("\"仓位上限\"")), _p.Gui());
        }

        /// <summary>Clicks the close button at the top right of the window with this title.</summary>
        void Close(string title)
        {
            var f = _p.Gui().Split('\n').Last(l => l.StartsWith("Label ") && l.EndsWith("\"" + title + "\"")).Split(' ');
            _p.Do($"click {float.Parse(f[1]) + float.Parse(f[3]) - 19} {float.Parse(f[2]) + 11}");
        }

        void TypeChat(string text)
        {
            string g = _p.Gui();
            string line = g.Split('\n').Last(l => l.StartsWith("TextField"));
            var f = line.Split(' ');
            _p.Do($"click {float.Parse(f[1]) + 5} {float.Parse(f[2]) + 5}");
            _p.Do("type " + text);
            _p.Do("key Return");
        }
    }
}
