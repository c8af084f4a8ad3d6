using System;
using System.Globalization;
using System.Linq;
using L2.Boot.Tests;
using Xunit;

namespace L2.Boot.Npc.Tests
{
    /// <summary>Groups N and O: friends, mail, quests and the tutorial.</summary>
    [Collection("game")]
    public sealed class FriendMailQuestTests : NpcGameTest
    {
        public FriendMailQuestTests(Player p) : base(p) { }

        /// <summary>
        /// Clicks a button of the bottom-right menu bar (icons without text): 0-3 状态 道具 动作 技能,
        /// 4-7 任务 血盟 地图 系统, 8 布告栏, 9 商城, in drawing order.
        /// </summary>
        void Menu(int i)
        {
            var b = _p.Gui().Split('\n').Where(l => l.StartsWith("Button ") && l.EndsWith(" \"\"")).Select(l => l.Split(' '))
                .Where(f => F(f[1]) > 1000 && F(f[2]) > 600).ToList()[i];
            _p.Do("click " + (F(b[1]) + F(b[3]) / 2).ToString(CultureInfo.InvariantCulture) + " " + (F(b[2]) + F(b[4]) / 2).ToString(CultureInfo.InvariantCulture));
        }

        void TypeInLastField(string text)
        {
            var f = _p.Gui().Split('\n').Last(l => l.StartsWith("TextField ")).Split(' ');
            _p.Do("click " + (float.Parse(f[1], CultureInfo.InvariantCulture) + 5).ToString(CultureInfo.InvariantCulture) + " " + (float.Parse(f[2], CultureInfo.InvariantCulture) + 5).ToString(CultureInfo.InvariantCulture));
            _p.Do("type " + text);
        }

        static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

        void SystemMenu(string item)
        {
            Menu(7);
            Assert.True(_p.Until(g => g.Contains(item)), "no system menu:\n" + _p.Gui());
            _p.Do("click \"" + item + "\"");
        }

        [Fact]
        public void FriendList_ShowsTheListAndAddsByName()
        {
            EnterWorld();
            SystemMenu("好友名单");
            Assert.True(_p.Until(g => g.Contains("好友 0 人")), "no friend list:\n" + _p.Gui());
            _p.Server.Command("send all C 0x75 D 1 D 5 " + S("Dora") + " D 1 D 0x7200001");
            Assert.True(_p.Until(g => g.Contains("好友 1 人（在线 1）") && g.Contains("\"Dora\"")), _p.Gui());
            // 0x77: Dora went offline.
            _p.Server.Command("send all C 0x77 D 0 " + S("Dora"));
            Assert.True(_p.Until(g => g.Contains("好友 1 人（在线 0）")), _p.Gui());
            _p.Do("click \"加入\"");
            Assert.True(_p.Until(g => g.Contains("要加的角色名字")), _p.Gui());
            TypeInLastField("Evan");
            _p.Do("click \"送出\"");
            Assert.True(_p.Until(_ => Sent(@"<- 0x77 body \[" + Utf16("Evan") + @"\]")), Log);
            // A picked friend can be deleted (0x7A) or sent a message (0x6B: text, then name), which
            // is echoed into chat.
            _p.Do("click \"Dora\"");
            Assert.True(_p.Until(g => g.Contains("选中：Dora")), _p.Gui());
            _p.Do("click \"私讯\"");
            Assert.True(_p.Until(g => g.Contains("私讯给 Dora")), _p.Gui());
            TypeInLastField("hi");
            _p.Do("click \"送出\"");
            Assert.True(_p.Until(_ => Sent(@"<- 0x6B body \[" + Utf16("hi") + " " + Utf16("Dora") + @"\]")), Log);
            Assert.True(_p.Until(g => g.Contains("（好友）→Dora：hi")), _p.Gui());
            _p.Do("click \"删除\"");
            Assert.True(_p.Until(_ => Sent(@"<- 0x7A body \[" + Utf16("Dora") + @"\]")), Log);
            CloseWindow("好友名单");
            Assert.True(_p.Until(g => !g.Contains("好友 1 人")), _p.Gui());
        }

        [Fact]
        public void FriendRequest_ShowsTheAskAndAgreeAnswersYes()
        {
            EnterWorld();
            _p.Server.Command("send all C 0x83 " + S("Dora"));
            Assert.True(_p.Until(g => g.Contains("Dora 想加你为好友")), "no friend ask:\n" + _p.Gui());
            _p.Do("click \"同意\"");
            Assert.True(_p.Until(_ => Sent(@"<- 0x78 body \[01 00 00 00\]")), Log);
            Assert.True(_p.Until(g => !g.Contains("想加你为好友")), _p.Gui());
        }

        [Fact]
        public void Mailbox_ReadAReplyAndTheNotices()
        {
            EnterWorld();
            SystemMenu("邮件箱");
            Assert.True(_p.Until(_ => Sent(@"<- 0xD0:0x0067 body \[\]")), Log);
            // Ex 0xAA: start, one header: id 7, subject, sender, COD, expiry, unread, topic, attachment,
            // returned, by system, one more dword.
            _p.Server.Command("sendex all 0xAA D 0 D 1 D 7 " + S("Hello") + " " + S("Ann") + " D 0 D 200000 D 1 D 0 D 0 D 0 D 0 D 0");
            Assert.True(_p.Until(g => g.Contains("\"Hello\"") && g.Contains("收件箱(1)") && g.Contains("剩2天")), "no inbox row:\n" + _p.Gui());
            _p.Do("click \"Hello\"");
            Assert.True(_p.Until(_ => Sent(@"<- 0xD0:0x0069 body \[07 00 00 00\]")), Log);
            // Ex 0xAB: id, COD, post type, sender, subject, text, no items, amount, attachment flag, by system.
            _p.Server.Command("sendex all 0xAB D 7 D 0 D 0 " + S("Ann") + " " + S("Hello") + " " + S("See you") + " D 0 Q 0 D 0 D 0");
            Assert.True(_p.Until(g => g.Contains("寄件人：Ann") && g.Contains("主题：Hello") && g.Contains("See you")), "no letter:\n" + _p.Gui());
            // 回信 opens the write page for the sender with "Re: "; the letter read counts as read
            // (no unread count on the inbox tab); 寄出 sends Ex 0x66.
            _p.Do("click \"回信\"");
            Assert.True(_p.Until(g => g.Contains("\"Re: Hello\"") && g.Contains("\"Ann\"") && g.Contains("\"收件箱\"")), "no reply page:\n" + _p.Gui());
            _p.Do("click \"寄出\"");
            Assert.True(_p.Until(_ => Sent(@"<- 0xD0:0x0066 body \[" + Utf16("Ann") + " 00 00 00 00 " + Utf16("Re: Hello") + " " + Utf16("") + @" 00 00 00 00 00 00 00 00 00 00 00 00\]")), Log);
            // Ex 0xB4 (sent): a chat line, the draft is cleared and the outbox asked for (Ex 0x6C).
            _p.Server.Command("sendex all 0xB4");
            Assert.True(_p.Until(g => g.Contains("信寄出去了") && !g.Contains("\"Re: Hello\"")), _p.Gui());
            Assert.True(_p.Until(_ => Sent(@"<- 0xD0:0x006C body \[\]")), Log);
            // Ex 0xA9 (new mail): a chat line.
            _p.Server.Command("sendex all 0xA9");
            Assert.True(_p.Until(g => g.Contains("有新的信到了")), _p.Gui());
            CloseWindow("邮件箱");
            Assert.True(_p.Until(g => !g.Contains("\"写信\"")), _p.Gui());
        }

        [Fact]
        public void MapWorldInfo_ListsTheActiveQuests()
        {
            EnterWorld();
            _p.Server.Command("send all C 0x86 H 1 D 101 D 3");
            Menu(6);
            Assert.True(_p.Until(g => g.Contains("\"世界信息\"")), "no map:\n" + _p.Gui());
            _p.Do("click \"世界信息\"");
            Assert.True(_p.Until(g => g.Contains("任务 101　（进度 3）")), "no quest row:\n" + _p.Gui());
            _p.Do("click \"关闭\"");
            Menu(6);
            Assert.True(_p.Until(g => !g.Contains("\"世界信息\"")), _p.Gui());
        }

        [Fact]
        public void QuestJournal_ListsQuestsAndAbortNeedsTwoPresses()
        {
            EnterWorld();
            Menu(4);
            Assert.True(_p.Until(_ => Sent(@"<- 0x62 body \[\]")), Log);
            _p.Server.Command("send all C 0x86 H 1 D 101 D 3");
            Assert.True(_p.Until(g => g.Contains("\"任务 101\"")), "no quest row:\n" + _p.Gui());
            _p.Do("click \"任务 101\"");
            _p.Do("click \"详细信息\"");
            Assert.True(_p.Until(g => g.Contains("进度：第 3 步") && g.Contains("\"放弃任务\"")), _p.Gui());
            _p.Do("click \"放弃任务\"");
            Assert.True(_p.Until(g => g.Contains("确定放弃？")), _p.Gui());
            Assert.DoesNotContain(_p.ServerLog, l => l.Contains("<- 0x63"));
            _p.Do("click \"确定放弃？\"");
            Assert.True(_p.Until(_ => Sent(@"<- 0x63 body \[65 00 00 00\]")), Log);
            Menu(4);
            Assert.True(_p.Until(g => !g.Contains("\"任务 101\"")), _p.Gui());
        }

        [Fact]
        public void TutorialPage_OpensInTheNpcDialogAndTheServersCloseClosesIt()
        {
            EnterWorld();
            _p.Server.Command("send all C 0xA6 " + S("<html><body>First steps<br><a action=\"bypass -h tutorial_close\">Got it</a></body></html>"));
            Assert.True(_p.Until(g => g.Contains("First steps") && g.Contains("Got it")), "no tutorial page:\n" + _p.Gui());
            _p.Do("click \"Got it\"");
            Assert.True(_p.Until(_ => Sent(@"<- 0x23 body \[" + Utf16("tutorial_close") + @"\]")), Log);
            Assert.Contains("First steps", _p.Gui());
            // 0xA9: the server closes the tutorial page.
            _p.Server.Command("send all C 0xA9");
            Assert.True(_p.Until(g => !g.Contains("First steps")), "still open:\n" + _p.Gui());
            // 0xA7 puts a "?" mark on the left; pressing it sends 0x87 with the mark and removes it.
            _p.Server.Command("send all C 0xA7 D 5");
            Assert.True(_p.Until(g => g.Contains("\"?\"")), "no tutorial mark:\n" + _p.Gui());
            _p.Do("click \"?\"");
            Assert.True(_p.Until(_ => Sent(@"<- 0x87 body \[05 00 00 00\]")), Log);
            Assert.True(_p.Until(g => !g.Contains("\"?\"")), _p.Gui());
            // The guide book (Ex 0x38) and the quest info (Ex 0x20) only leave a hint in chat.
            _p.Server.Command("sendex all 0x38");
            _p.Server.Command("sendex all 0x20");
            Assert.True(_p.Until(g => g.Contains("冒险者指南：手机版先在布告栏里看。") && g.Contains("任务说明：请打开任务视窗。")), _p.Gui());
        }

        [Fact]
        public void MoreMenu_ContactsAndKillCounts()
        {
            EnterWorld();
            // The hub and the windows it opens share one default place; the hub is drawn first, so
            // its close box takes the press.
            SystemMenu("更多功能");
            Assert.True(_p.Until(g => g.Contains("\"邮件联络人\"")), "no hub:\n" + _p.Gui());
            // Mail contacts: opening asks for the list (Ex 0x86); Ex 0xD3 fills it; 加入 sends Ex 0x84.
            _p.Do("click \"邮件联络人\"");
            Assert.True(_p.Until(_ => Sent(@"<- 0xD0:0x0086 body \[\]")), Log);
            CloseWindow("更多功能");
            Assert.True(_p.Until(g => !g.Contains("\"打怪计数\"")), _p.Gui());
            _p.Server.Command("sendex all 0xD3 D 1 " + S("Fay"));
            Assert.True(_p.Until(g => g.Contains("\"Fay\"")), "no contact:\n" + _p.Gui());
            TypeInLastField("Gus");
            _p.Do("click \"加入\"");
            Assert.True(_p.Until(_ => Sent(@"<- 0xD0:0x0084 body \[" + Utf16("Gus") + @"\]")), Log);
            CloseWindow("邮件联络人");
            Assert.True(_p.Until(g => !g.Contains("\"Fay\"")), _p.Gui());
            // Kill counts (Ex 0xC5: quest, count, then npc+1000000, a byte, the count) are listed per quest.
            _p.Server.Command("sendex all 0xC5 D 101 C 1 D 1020001 C 0 D 7");
            SystemMenu("更多功能");
            Assert.True(_p.Until(g => g.Contains("\"打怪计数\"")), "no hub:\n" + _p.Gui());
            _p.Do("click \"打怪计数\"");
            CloseWindow("更多功能");
            Assert.True(_p.Until(g => g.Contains("\"任务 101\"") && g.Contains("NPC 20001：7")), "no kill counts:\n" + _p.Gui());
            CloseWindow("打怪计数");
            Assert.True(_p.Until(g => !g.Contains("NPC 20001：7")), _p.Gui());
        }
    }
}
