/*
 * These tests check GameSession's handlers end to end. Joined builds a client and a session on it,
 * connects, and accepts the connection. Each test then writes server messages and pumps until the
 * session's state shows them. The class joins the Names.Dir collection because one test points the
 * names tables at a temp folder.
 */
using System;
using System.IO;
using L2.Net.Game;
using L2.Net.Wire;
using L2.State.Lobby;
using Xunit;

namespace L2.State.Tests
{
    /// <summary>
    /// State handlers reached as the program joins them: a GameClient, a GameSession on it, then
    /// ConnectAsync; the messages come over a real loopback connection.
    /// </summary>
    [Collection("Names.Dir")]
    public class SessionTests
    {
        sealed class Joined : IDisposable
        {
            public readonly LoopbackServer Srv = new LoopbackServer();
            public readonly GameClient Net = new GameClient();
            public readonly GameSession S;

            public Joined()
            {
                S = new GameSession(Net);
                Net.ConnectAsync(Srv.Ticket()).GetAwaiter().GetResult();
                Srv.Accept();
            }

            public void Dispose()
            {
                Net.Dispose();
                Srv.Dispose();
            }
        }

        /// <summary>One CharSelectionInfo entry laid out as CharSelectionInfo.Handle reads it.</summary>
        static void Entry(PacketWriter w, string name, int objId, int level, bool last)
        {
            // Field order: name, object id, account, three zero ints, then sex, race, base class
            // and an unused int. Exp is written as a 64-bit Q.
            w.S(name).D(objId).S("account").D(0).D(0).D(0)
             .D(1).D(2).D(3).D(0)                       // sex, race, base class, unused
             .D(100).D(-200).D(300)                     // x y z
             .F(50.5).F(20)                             // hp mp
             .D(0).Q(123456789012L).F(0).D(level)
             .Zero(40);
            // 26 paperdoll ints, with slot 5 set to 777 so the test can find it at Paperdoll[5].
            for (int k = 0; k < 26; k++) w.D(k == 5 ? 777 : 0);
            w.D(1).D(2).D(3)                            // hair style, hair colour, face
             .F(99).F(88).D(0).D(44).D(last ? 1 : 0).C(9).Zero(44);
        }

        [Fact]
        public void CharSelectionInfo_FillsTheLobby()
        {
            using var j = new Joined();
            int changed = 0;
            j.S.Lobby.ListChanged += () => changed++;
            // Code 0x09, two characters, a maximum of 7, then one byte.
            var w = new PacketWriter().C(0x09).D(2).D(7).C(0);
            Entry(w, "甲", 1001, 40, false);
            Entry(w, "乙", 1002, 52, true);
            j.Srv.Write(w);

            // ListChanged fires once for the whole message, so by changed == 1 both entries are
            // there.
            LoopbackServer.PumpUntil(j.Net, () => changed == 1);
            var l = j.S.Lobby;
            Assert.Equal(7, l.MaxCharacters);
            Assert.Equal(2, l.Characters.Count);
            CharSlot b = l.Characters[1];
            // Slot follows the entry's position in the message, so the second entry is slot 1.
            Assert.Equal(("乙", 1002, 1, 52, 44, true), (b.Name, b.ObjectId, b.Slot, b.Level, b.ClassId, b.LastUsed));
            Assert.Equal((100, -200, 300, 50.5, 123456789012L, 777, 9), (b.X, b.Y, b.Z, b.Hp, b.Exp, b.Paperdoll[5], b.WeaponEnchant));
        }

        [Fact]
        public void ExMessage_ChangesState_PlainCodeOfTheSameNumberDoesNot()
        {
            using var j = new Joined();
            // Plain 0x69 is unbound (only logged); Ex 0x69 is the name-change request.
            j.Srv.Write(new PacketWriter().C(0x69).D(1).D(1).S("错"));
            // 0xFE, then the two-byte code 0x69.
            j.Srv.Write(new PacketWriter().C(0xFE).H(0x69).D(2).D(3).S("新名字"));
            // The plain message was written earlier, so waiting on the Ex one also covers it.
            LoopbackServer.PumpUntil(j.Net, () => j.S.LobbyExtra.NameToChange != null);
            var x = j.S.LobbyExtra;
            Assert.Equal((2, 3, "新名字"), (x.NameChangeType, x.NameChangeSub, x.NameToChange));
        }

        [Fact]
        public void CharSelected_HandlerSendsEnterWorld()
        {
            using var j = new Joined();
            CharSlot picked = null;
            j.S.Lobby.CharacterSelected += c => picked = c;
            // 0x0B: name, object id, a string, then ints. The last three are x, y and z (10, 20,
            // 30).
            j.Srv.Write(new PacketWriter().C(0x0B).S("甲").D(1001).S("").D(0).D(0).D(0)
                .D(1).D(2).D(3).D(0).D(10).D(20).D(30));
            LoopbackServer.PumpUntil(j.Net, () => picked != null);

            Assert.Equal(("甲", 10, 20, 30), (picked.Name, picked.X, picked.Y, picked.Z));
            Assert.Same(picked, j.S.Lobby.Selected);
            // Read waits, up to the 5-second read timeout, for the message the handler sent.
            byte[] enter = j.Srv.Read();               // written from inside the handler
            // EnterWorld is code 0x11 followed by 104 zero bytes, 105 bytes in all.
            Assert.Equal(105, enter.Length);
            Assert.Equal(0x11, enter[0]);
            Assert.All(enter[1..], b => Assert.Equal(0, b));
        }

        [Fact]
        public void CreatureSay_SystemMessage_TakesItsTextFromTheNamesTable()
        {
            string dir = Path.Combine(Path.GetTempPath(), "l2b-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                // Names.Dir is set before Joined, so the table is in place when the message
                // arrives.
                File.WriteAllText(Path.Combine(dir, "sysmsg.tsv"), "# id\ttext\n1234\t$s1 拿到了 $s2。\n");
                L2.Data.L2text.Names.Dir = dir;
                using var j = new Joined();
                // Type 11: an int where the name would be, then the system message id and its arguments.
                j.Srv.Write(new PacketWriter().C(0x4A).D(5).D(11).D(0).D(1234).S("甲").S("宝剑"));
                LoopbackServer.PumpUntil(j.Net, () => j.S.Chat.Lines.Count == 1);
                var line = j.S.Chat.Lines[0];
                Assert.Equal((5, 11, ""), (line.ObjectId, line.Type, line.Name));
                Assert.Equal("甲 拿到了 宝剑。", line.Text);
            }
            finally
            {
                // Resetting in finally keeps the temp folder out of the other tests in the
                // collection, even when an assertion fails.
                L2.Data.L2text.Names.Dir = null;
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void ServerClose_RaisesServerClosed_ThenTheDropRaisesDisconnected()
        {
            using var j = new Joined();
            var seen = new System.Collections.Generic.List<string>();
            j.S.ServerClosed += () => seen.Add("closed");
            j.Net.Disconnected += why => seen.Add("disconnected");
            // 0x20 is the server's close message. Dropping the connection after it must raise
            // ServerClosed first and Disconnected second.
            j.Srv.Write(new byte[] { 0x20 });
            j.Srv.Close();
            LoopbackServer.PumpUntil(j.Net, () => seen.Count == 2);
            Assert.Equal(new[] { "closed", "disconnected" }, seen);
        }
    }
}
