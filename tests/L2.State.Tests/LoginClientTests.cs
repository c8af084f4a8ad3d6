/*
 * These tests drive LoginClient against a LoopbackServer acting as the login server. They check
 * the bytes it sends, how it reads the server list and the selection answer, and which exception
 * each failure raises. Each test starts the async call first, then accepts and answers on the
 * server side, and only then awaits.
 */
using System;
using System.Threading.Tasks;
using L2.Net.Game;
using L2.Net.Login;
using L2.Net.Wire;
using Xunit;

namespace L2.State.Tests
{
    public class LoginClientTests
    {
        /// <summary>
        /// The program's login path (as in BootTestScreen): account and password, the list, a server
        /// pick on the same connection, then the ticket carried into the game server's handshake.
        /// </summary>
        [Fact]
        public async Task Login_ListSelect_TicketReachesTheGameHandshake()
        {
            using var game = new LoopbackServer();
            using var login = new LoopbackServer();
            using var lc = new LoginClient();

            // The task is not awaited yet, because it can only finish once the server side has
            // accepted and answered.
            var auth = lc.AuthenticateAsync("127.0.0.1", login.Port, "测试帐号", "pw");
            byte[] b = login.Accept();
            var req = new PacketReader(b, 0, b.Length);
            // Login request: code 0x00, then the account and the password.
            Assert.Equal((0x00, "测试帐号", "pw"), (req.ReadC(), req.ReadS(), req.ReadS()));
            // Server list: code 0x03, then D(2), which is read back as LastServer, then C(2)
            // entries. Each entry is an id, IP, port, online byte, current players and max
            // players, so entry 1 is offline and entry 2 is online with 570/1000.
            login.Write(new PacketWriter().C(0x03).D(2).C(2)
                .D(1).S("10.0.0.1").D(7777).C(0).D(0).D(0)
                .D(2).S("127.0.0.1").D(game.Port).C(1).D(570).D(1000));
            var list = await auth;

            Assert.Equal(2, lc.LastServer);
            Assert.Equal(2, list.Count);
            Assert.Equal((1, false), (list[0].Id, list[0].Online));
            Assert.Equal((2, "127.0.0.1", game.Port, true, 570, 1000),
                (list[1].Id, list[1].Ip, list[1].Port, list[1].Online, list[1].CurrentPlayers, list[1].MaxPlayers));

            var pick = lc.SelectServerAsync(lc.LastServer);
            // No second Accept: the selection comes over the same login connection.
            b = login.Read();                           // same connection, kept open
            var sel = new PacketReader(b, 0, b.Length);
            // Select request: code 0x02 and the server id.
            Assert.Equal((0x02, 2), (sel.ReadC(), sel.ReadD()));
            // The 0x05 answer carries the key -99, which the ticket hands on to the game
            // handshake.
            login.Write(new PacketWriter().C(0x05).D(-99));
            var ticket = await pick;
            // The ticket refers to the list entry object itself, not to a copy.
            Assert.Same(list[1], ticket.Server);

            using var gc = new GameClient();
            await gc.ConnectAsync(ticket);
            b = game.Accept();
            var hs = new PacketReader(b, 0, b.Length);
            Assert.Equal((0x2B, "测试帐号", -99), (hs.ReadC(), hs.ReadS(), hs.ReadD()));
        }

        [Fact]
        public async Task Refusal_ThrowsLoginExceptionWithTheReason_OnLoginAndOnSelect()
        {
            using var login = new LoopbackServer();
            using (var lc = new LoginClient())
            {
                var auth = lc.AuthenticateAsync("127.0.0.1", login.Port, "a", "wrong");
                login.Accept();
                // A 0x01 answer carries the reason, which becomes LoginException.Message.
                login.Write(new PacketWriter().C(0x01).S("密码错误"));
                var e = await Assert.ThrowsAsync<LoginException>(() => auth);
                Assert.Equal("密码错误", e.Message);
            }

            using var login2 = new LoopbackServer();
            using var lc2 = new LoginClient();
            var auth2 = lc2.AuthenticateAsync("127.0.0.1", login2.Port, "a", "b");
            login2.Accept();
            // A one-entry list holding server id 3, which the select below asks for.
            login2.Write(new PacketWriter().C(0x03).D(0).C(1).D(3).S("127.0.0.1").D(1).C(1).D(0).D(10));
            await auth2;
            var pick = lc2.SelectServerAsync(3);
            login2.Read();
            login2.Write(new PacketWriter().C(0x01).S("服务器已满"));
            Assert.Equal("服务器已满", (await Assert.ThrowsAsync<LoginException>(() => pick)).Message);
        }

        [Fact]
        public async Task OtherFailures_AreOrdinaryExceptions()
        {
            int port;
            // Disposing stops the listener, so the connection to its port is refused.
            using (var gone = new LoopbackServer()) port = gone.Port;   // nothing listens there now
            using var lc = new LoginClient();
            var e = await Assert.ThrowsAnyAsync<Exception>(() => lc.AuthenticateAsync("127.0.0.1", port, "a", "b"));
            // Only a refusal message from the server gives LoginException. A refused connection
            // gives some other exception.
            Assert.IsNotType<LoginException>(e);

            using var login = new LoopbackServer();
            using var lc2 = new LoginClient();
            var auth = lc2.AuthenticateAsync("127.0.0.1", login.Port, "a", "b");
            login.Accept();
            // A connection that closes before answering also ends in an ordinary exception.
            login.Close();                                              // dropped without an answer
            e = await Assert.ThrowsAnyAsync<Exception>(() => auth);
            Assert.IsNotType<LoginException>(e);
        }
    }
}
