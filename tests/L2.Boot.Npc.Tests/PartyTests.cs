using System;
using System.Globalization;
using System.Linq;
using L2.Boot.Tests;
using Xunit;

namespace L2.Boot.Npc.Tests
{
    /// <summary>Group L: party invites and answers, leaving, the party window, loot votes, matching and the command channel.</summary>
    [Collection("game")]
    public sealed class PartyTests : NpcGameTest
    {
        public PartyTests(Player p) : base(p) { }

        void Chat(string line)
        {
            _p.Do("click " + _p.Centre("TextField", ""));
            _p.Do("type " + line);
            _p.Do("key Return");
        }

        [Fact]
        public void InviteAndLeaveCommands_SendTheirPartyRequests()
        {
            EnterWorld();
            // /invite with a name invites by name (0x42: name, loot mode 0); /leave leaves (0x44).
            Chat("/invite Bob");
            Assert.True(_p.Until(_ => Sent(@"<- 0x42 body \[" + Utf16("Bob") + @" 00 00 00 00\]")), Log);
            // The answer (0x3A) is told in chat.
            _p.Server.Command("send all C 0x3A D 1");
            Assert.True(_p.Until(g => g.Contains("对方同意入队。")), _p.Gui());
            Chat("/leave");
            Assert.True(_p.Until(_ => Sent(@"<- 0x44 body \[\]")), Log);
            // Kicking and handing over the lead need a player target; without one the user is told so.
            Chat("/action 9");
            Assert.True(_p.Until(g => g.Contains("先选要驱逐的队员")), _p.Gui());
            Chat("/action 50");
            Assert.True(_p.Until(g => g.Contains("先选要当队长的队员")), _p.Gui());
            Assert.DoesNotContain(_p.ServerLog, l => l.Contains("<- 0x45") || l.Contains("<- 0xD0:0x000C"));
        }

        [Fact]
        public void PartyInvite_ShowsTheAskAndAgreeAnswersYes()
        {
            EnterWorld();
            _p.Server.Command("send all C 0x39 " + S("Bob") + " D 0");
            Assert.True(_p.Until(g => g.Contains("Bob 邀请你加入队伍")), "no invite box:\n" + _p.Gui());
            _p.Do("click \"同意\"");
            Assert.True(_p.Until(_ => Sent(@"<- 0x43 body \[01 00 00 00\]")), Log);
            Assert.True(_p.Until(g => !g.Contains("邀请你加入队伍")), _p.Gui());
        }

        [Fact]
        public void PartyList_ShowsTheMembersInThePartyWindow()
        {
            EnterWorld();
            // 0x4E: leader, loot mode, count, then per member: id, name, cp/hp/mp and their maxima,
            // level, class, a dword, race, two dwords and the pet id (0: no pet block).
            _p.Server.Command("send all C 0x4E D 0x7100001 D 0 D 1 D 0x7100001 " + S("Bob")
                + " D 50 D 100 D 300 D 400 D 80 D 100 D 20 D 0 D 0 D 0 D 0 D 0 D 0");
            Assert.True(_p.Until(g => g.Contains("\"Bob\"")), "no party member:\n" + _p.Gui());
            // 0x51 takes one member out.
            _p.Server.Command("send all C 0x51 D 0x7100001");
            Assert.True(_p.Until(g => !g.Contains("\"Bob\"")), _p.Gui());
        }

        [Fact]
        public void LootVote_ShowsTheProposalAndAgreeAnswers()
        {
            EnterWorld();
            _p.Server.Command("sendex all 0xBF " + S("Bob") + " D 1");
            Assert.True(_p.Until(g => g.Contains("Bob 要把分配方式改成「随机分配」")), "no loot vote:\n" + _p.Gui());
            _p.Do("click \"同意\"");
            Assert.True(_p.Until(_ => Sent(@"<- 0xD0:0x0079 body \[01 00 00 00\]")), Log);
            Assert.True(_p.Until(g => !g.Contains("要把分配方式改成")), _p.Gui());
        }

        [Fact]
        public void PartyMatching_ListsRoomsJoinsAndAnswersARoomInvite()
        {
            EnterWorld();
            Chat("/action 11");
            // 0x7F: 1, region 0, all levels.
            Assert.True(_p.Until(_ => Sent(@"<- 0x7F body \[01 00 00 00 00 00 00 00 01 00 00 00\]")), Log);
            // 0x9C: total, one room 42 "Farm" (location, levels 10-30, up to 6) owned by Bob, with Bob in it.
            _p.Server.Command("send all C 0x9C D 1 D 1 D 42 " + S("Farm") + " D 1 D 10 D 30 D 6 " + S("Bob") + " D 1 D 0x7100001 " + S("Bob"));
            Assert.True(_p.Until(g => g.Contains("\"Farm\"") && g.Contains("Bob  Lv10-30") && g.Contains("\"1/6\"")), "no room list:\n" + _p.Gui());
            Click("Farm");
            Click("加入");
            Assert.True(_p.Until(_ => Sent(@"<- 0x81 body \[2A 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00\]")), Log);
            Click("自动加入");
            Assert.True(_p.Until(_ => Sent(@"<- 0x81 body \[00 00 00 00 FF FF FF FF 01 00 00 00 01 00 00 00\]")), Log);
            // A room invite (Ex 0x35) asks in the confirm box; 确定 answers with Ex 0x30.
            _p.Server.Command("sendex all 0x35 " + S("Bob"));
            Assert.True(_p.Until(g => g.Contains("Bob 邀请你进入他的队伍房间")), "no room invite:\n" + _p.Gui());
            Click("确定");
            Assert.True(_p.Until(_ => Sent(@"<- 0xD0:0x0030 body \[01 00 00 00\]")), Log);
            CloseWindow("寻找队友");
            // Closing outside a room leaves the waiting list.
            Assert.True(_p.Until(g => !g.Contains("\"Farm\"")), _p.Gui());
        }

        [Fact]
        public void CommandChannelInvite_AgreeAnswersYes()
        {
            EnterWorld();
            _p.Server.Command("sendex all 26 " + S("Carl"));
            Assert.True(_p.Until(g => g.Contains("Carl 邀请你的队伍加入指挥频道")), "no channel invite:\n" + _p.Gui());
            _p.Do("click \"同意\"");
            Assert.True(_p.Until(_ => Sent(@"<- 0xD0:0x0007 body \[01 00 00 00\]")), Log);
        }

        [Fact]
        public void CommandChannelWindow_OpensWithTheChannelAndInvitesByName()
        {
            EnterWorld();
            _p.Server.Command("sendex all 18");
            Assert.True(_p.Until(g => g.Contains("频道长：")), "no channel window:\n" + _p.Gui());
            var f = _p.Gui().Split('\n').Last(l => l.StartsWith("TextField ")).Split(' ');
            _p.Do("click " + (float.Parse(f[1], CultureInfo.InvariantCulture) + 5).ToString(CultureInfo.InvariantCulture) + " " + (float.Parse(f[2], CultureInfo.InvariantCulture) + 5).ToString(CultureInfo.InvariantCulture));
            _p.Do("type Dave");
            Click("邀请");
            Assert.True(_p.Until(_ => Sent(@"<- 0xD0:0x0006 body \[" + Utf16("Dave") + @"\]")), Log);
            // Ex 19: the channel is gone and so is its window.
            _p.Server.Command("sendex all 19");
            Assert.True(_p.Until(g => !g.Contains("频道长：")), _p.Gui());
        }

        [Fact]
        public void CommandChannelWindow_DownScrollsTheLongPartyList()
        {
            EnterWorld();
            // Ex 49: leader Carl, loot 0, 72 members, twelve parties P1 to P12 of 6 (leaders 0x7100001 on).
            string parties = string.Concat(Enumerable.Range(1, 12).Select(i => " " + S("P" + i) + " D " + (0x7100000 + i) + " D 6"));
            _p.Server.Command("sendex all 49 " + S("Carl") + " D 0 D 72 D 12" + parties);
            Assert.True(_p.Until(g => g.Contains("\"P1 的队伍（6 人）\"") && !g.Contains("\"P12 的队伍（6 人）\"")), _p.Gui());
            for (int i = 0; i < 12; i++) Click("▼");
            Assert.True(_p.Until(g => g.Contains("\"P12 的队伍（6 人）\"")), _p.Gui());
            Click("P12 的队伍（6 人）");
            // Ex 45 asks for P12's members by its leader.
            Assert.True(_p.Until(_ => Sent(@"<- 0xD0:0x002D body \[0C 00 10 07\]")), Log);
            _p.Server.Command("sendex all 19");
            Assert.True(_p.Until(g => !g.Contains("频道长：")), _p.Gui());
        }
    }
}
