using System;
using System.IO;
using System.Linq;
using L2.Boot.Tests;
using Xunit;

namespace L2.Boot.Items.Tests
{
    /// <summary>Group I of the jobs: reading and writing chat, and the commands typed into it.</summary>
    [Collection("game")]
    public sealed class ChatTests : GameTest
    {
        public ChatTests(Player p) : base(p) { }

        /// <summary>Clicks the chat line (the last text field drawn), types and presses Return.</summary>
        void Say(string text)
        {
            var f = _p.Gui().Split('\n').Last(l => l.StartsWith("TextField")).Split(' ');
            _p.Do($"click {float.Parse(f[1]) + 5} {float.Parse(f[2]) + 5}");
            _p.Do("type " + text);
            _p.Do("key Return");
        }

        [Fact]
        public void IncomingPlayerNpcAndFriendLines_AreShownInChat()
        {
            EnterWorld();
            // 0x4A CreatureSay (shout), 0x30 NpcSay with a literal text (-1), 0x78 friend message.
            _p.Server.Command("send all C 0x4A D 7000001 D 1 S Crier D 0 S \"sale at the gate\"");
            _p.Server.Command("send all C 0x30 D 7000002 D 0 D 1000000 D -1 S \"welcome traveller\"");
            _p.Server.Command("send all C 0x78 D 0 S Tester S Pal S \"see you\"");
            Assert.True(_p.Until(g => g.Contains("Crier：sale at the gate") && g.Contains("welcome traveller")
                && g.Contains("（好友）Pal：see you")), _p.Gui());
        }

        [Fact]
        public void SystemMessage_IsWrittenFromTheTableWithItsParameters()
        {
            // The player's data folder holds the client data; the table is read on first use.
            string dir = Path.Combine(UnityEngine.Application.persistentDataPath, "ClientData", "system");
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "sysmsg.tsv"), "9999\t$s1 给了你 $s2 个金币，剩 $s3 次\n");
            EnterWorld();
            // 0x62 SystemMessage: id, three parameters: a player name, a 64-bit number, an int.
            _p.Server.Command("send all C 0x62 D 9999 D 3 D 12 S Bob D 6 Q 5000000000 D 1 D 7");
            Assert.True(_p.Until(g => g.Contains("Bob 给了你 5000000000 个金币，剩 7 次")), _p.Gui());
        }

        [Fact]
        public void Prefixes_PickTheChannelAndAQuotedNameWhispers()
        {
            EnterWorld();
            Say("!anyone here");
            Assert.True(_p.Until(_ => Sent(@"<- 0x49 body \[" + Utf16("anyone here") + @" 01 00 00 00\]")), Log);
            Say("\"Bob see you");
            // A tell: channel 2 and the name after it.
            Assert.True(_p.Until(_ => Sent(@"<- 0x49 body \[" + Utf16("see you") + @" 02 00 00 00 " + Utf16("Bob") + @"\]")), Log);
            // The party tab puts its prefix in the line, so plain text goes to the party (3).
            _p.Do("click \"#队伍\"");
            Say("go");
            Assert.True(_p.Until(_ => Sent(@"<- 0x49 body \[" + Utf16("go") + @" 03 00 00 00\]")), Log);
            _p.Do("click \"全部\"");
        }

        [Fact]
        public void TradeTab_ShowsTradeLinesButNotOrdinaryTalk_NpcOptionHidesNpcLines()
        {
            EnterWorld();
            _p.Do("click \"+交易\"");
            _p.Server.Command("send all C 0x4A D 7000001 D 0 S Joe D 0 S \"just talking\"");
            _p.Server.Command("send all C 0x4A D 7000001 D 8 S Joe D 0 S \"selling swords\"");
            Assert.True(_p.Until(g => g.Contains("Joe：selling swords")), _p.Gui());
            Assert.DoesNotContain("just talking", _p.Gui());
            _p.Do("click \"全部\"");
            Assert.True(_p.Until(g => g.Contains("Joe：just talking")), _p.Gui());
            // 设 → 聊天选项 → 不显示NPC台词: the guide NPC's line is dropped, a player's is shown.
            NpcOption();
            _p.Server.Command($"send all C 0x4A D {0x10000009} D 0 S Guide D 0 S \"npc talk\"");
            _p.Server.Command("send all C 0x4A D 7000001 D 0 S Joe D 0 S \"player talk\"");
            Assert.True(_p.Until(g => g.Contains("Joe：player talk")), _p.Gui());
            Assert.DoesNotContain("npc talk", _p.Gui());
            NpcOption();
        }

        void NpcOption()
        {
            _p.Do("click \"设\"");
            _p.Do("click \"聊天选项\"");
            _p.Do("click \"不显示NPC台词\"");
            _p.Do("click \"确定\"");
        }

        [Fact]
        public void SlashCommands_GoOutAsUserCommandsOrActionsOrAreRefused()
        {
            EnterWorld();
            Say("/loc");
            // 0xB3 with the table's code (0 for /loc).
            Assert.True(_p.Until(_ => Sent(@"<- 0xB3 body \[00 00 00 00\]")), Log);
            Say("/sit");
            // Not in the table: the macro words turn /sit into action 0 (0x56).
            Assert.True(_p.Until(_ => Sent(@"<- 0x56 body \[00 00 00 00 00 00 00 00 00\]")), Log);
            Say("/dance");
            Assert.True(_p.Until(g => g.Contains("手机版还不认得指令「/dance」")), _p.Gui());
        }

        [Fact]
        public void DotAndGmCommands_CastASkillSendAdminTextOrTalk()
        {
            EnterWorld();
            Say(".cast 1204");
            // 0x39 MagicSkillUse: the skill, force 0, shift 0.
            Assert.True(_p.Until(_ => Sent(@"<- 0x39 body \[B4 04 00 00 00 00 00 00 00\]")), Log);
            Say("//heal me");
            // 0x74 without the leading //.
            Assert.True(_p.Until(_ => Sent(@"<- 0x74 body \[" + Utf16("heal me") + @"\]")), Log);
            Say(".hello");
            Assert.True(_p.Until(_ => Sent(@"<- 0x49 body \[" + Utf16(".hello") + @" 00 00 00 00\]")), Log);
        }
    }
}
