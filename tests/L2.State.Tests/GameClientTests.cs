/*
 * A loopback game server stands in for the remote end, so these tests can check GameClient's
 * handshake, message dispatch, logging and disconnect behaviour over a real TCP socket. The
 * LoopbackServer must exist before the client connects, because its constructor starts listening.
 * Accept must then run after ConnectAsync, to take the pending connection and read the handshake.
 * PumpUntil drives the client's Pump until a condition holds. Each message on the wire is a
 * two-byte little-endian length that counts itself, followed by the body.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using L2.Net.Game;
using L2.Net.Login;
using L2.Net.Wire;
using Xunit;

namespace L2.State.Tests
{
    /// <summary>
    /// A game server on loopback speaking the README protocol, for one client: it reads the 0x2B
    /// handshake and then writes and reads whole messages. Framing is written out here, not taken
    /// from L2.Net, so the client's framing is checked against it.
    /// </summary>
    internal sealed class LoopbackServer : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system pick a free port, and Port reads the chosen one back after Start.
        /// </summary>
        readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
        /// <summary>
        /// _peer and _ns are set only by Accept, so Write, Read and Close work only after Accept
        /// has run.
        /// </summary>
        TcpClient _peer;
        NetworkStream _ns;

        public LoopbackServer() { _listener.Start(); }

        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        /// <summary>
        /// The ticket points the client at this listener. The default key 0x1234 is the value the
        /// handshake test reads back.
        /// </summary>
        public GameTicket Ticket(string account = "测试帐号", int key = 0x1234) =>
            new GameTicket(new ServerEntry { Id = 1, Ip = "127.0.0.1", Port = Port, Online = true }, account, key);

        /// <summary>Takes the pending connection and returns its first message (the handshake).</summary>
        public byte[] Accept()
        {
            _peer = _listener.AcceptTcpClient();
            _ns = _peer.GetStream();
            // The timeout bounds each Read, so a test whose client never sends fails with an
            // exception instead of hanging.
            _ns.ReadTimeout = 5000;
            return Read();
        }

        public void Write(byte[] body)
        {
            // The length counts its own two bytes: the body {0x33} goes out as 03 00 33.
            int len = body.Length + 2;
            _ns.Write(new[] { (byte)len, (byte)(len >> 8) }, 0, 2);
            _ns.Write(body, 0, body.Length);
        }

        public void Write(PacketWriter w) => Write(w.ToArray());

        /// <summary>One body, or null when the client has closed.</summary>
        public byte[] Read()
        {
            var head = new byte[2];
            // A close during the header counts as the client closing and gives null. A close
            // inside the body throws.
            if (!Fill(head)) return null;
            // This reverses Write: a header of 03 00 gives a one-byte body.
            var body = new byte[(head[0] | head[1] << 8) - 2];
            if (!Fill(body)) throw new EndOfStreamException();
            return body;
        }

        bool Fill(byte[] b)
        {
            for (int got = 0; got < b.Length;)
            {
                // One Read can return fewer bytes than asked, so the loop keeps going until the
                // buffer is full. A return of 0 means the peer has closed.
                int n = _ns.Read(b, got, b.Length - got);
                if (n == 0) return false;
                got += n;
            }
            return true;
        }

        public void Close() => _peer.Close();

        public void Dispose()
        {
            // _peer is null when Accept never ran.
            _peer?.Dispose();
            _listener.Stop();
        }

        /// <summary>Pumps until the condition holds; fails after 5 seconds.</summary>
        public static void PumpUntil(GameClient c, Func<bool> done)
        {
            // The 5-second limit covers the whole wait and is checked before each pump.
            var clock = Stopwatch.StartNew();
            while (!done())
            {
                Assert.True(clock.ElapsedMilliseconds < 5000, "timed out waiting for messages");
                c.Pump(50);
                Thread.Sleep(2);
            }
        }
    }

    public class GameClientTests
    {
        /// <summary>
        /// ConnectAsync finishes against the listener's backlog, so Accept finds the connection
        /// waiting and reads the handshake the client has sent.
        /// </summary>
        static GameClient Connected(LoopbackServer srv, out byte[] handshake)
        {
            var c = new GameClient();
            c.ConnectAsync(srv.Ticket()).GetAwaiter().GetResult();
            handshake = srv.Accept();
            return c;
        }

        [Fact]
        public void ConnectAsync_SendsTheHandshakeFromTheTicket()
        {
            using var srv = new LoopbackServer();
            using var c = Connected(srv, out byte[] hs);
            // Handshake body: code 0x2B, the ticket's account, its key as an int, and nothing
            // after.
            var r = new PacketReader(hs, 0, hs.Length);
            Assert.Equal((byte)0x2B, r.ReadC());
            Assert.Equal("测试帐号", r.ReadS());
            Assert.Equal(0x1234, r.ReadD());
            Assert.Equal(0, r.Remaining);
        }

        [Fact]
        public void Pump_LogsUnboundCodesAndFailingHandlers_AndGoesOn()
        {
            using var srv = new LoopbackServer();
            var log = new List<string>();
            // The log list is locked both when adding and when checking.
            using var c = new GameClient { Log = m => { lock (log) log.Add(m); } };
            int after = 0;
            // Only 0x21 and 0x22 are bound, so plain 0x33 and Ex 0x33 both go to the log as
            // unbound.
            c.Register(0x21, r => r.ReadD());          // body too short: the read throws
            c.Register(0x22, r => after++);
            c.ConnectAsync(srv.Ticket()).GetAwaiter().GetResult();
            srv.Accept();

            srv.Write(new byte[] { 0x33 });
            // 0xFE marks an Ex message whose code follows as two bytes, low byte first.
            srv.Write(new byte[] { 0xFE, 0x33, 0x00 });
            srv.Write(new byte[] { 0x21, 0x01 });
            srv.Write(new byte[] { 0x22 });
            // Handling 0x22 serves as a barrier: the test relies on messages being handled in
            // order, so the three before it have been logged by then.
            LoopbackServer.PumpUntil(c, () => after == 1);

            lock (log)
            {
                // The plain code's line must not contain "Ex", so it is not confused with the Ex
                // line.
                Assert.Contains(log, m => m.Contains("0x33") && !m.Contains("Ex"));
                Assert.Contains(log, m => m.Contains("Ex 0x33"));
                Assert.Contains(log, m => m.Contains("0x21"));
            }
        }

        [Fact]
        public void ServerClosing_RaisesDisconnectedOnPump_ThenSendThrows()
        {
            using var srv = new LoopbackServer();
            using var c = Connected(srv, out _);
            var why = new List<string>();
            int handled = 0;
            c.Register(0x01, r => handled++);
            c.Disconnected += w => why.Add(w);

            srv.Write(new byte[] { 0x01 });
            // The message is already in the stream before Close, so the client reads it before it
            // sees the end.
            srv.Close();
            LoopbackServer.PumpUntil(c, () => why.Count > 0);

            Assert.Equal(1, handled);                  // messages before the drop are still handled
            Assert.Single(why);
            // After the drop Send throws, and a later Dispose does not raise Disconnected a second
            // time.
            Assert.ThrowsAny<Exception>(() => c.Send(new byte[] { 0x57 }));
            c.Dispose();
            Assert.Single(why);
        }

        [Fact]
        public void Dispose_DropsTheConnectionAtOnce_RaisesDisconnectedOnce()
        {
            using var srv = new LoopbackServer();
            var c = Connected(srv, out _);
            int raised = 0;
            c.Disconnected += _ => raised++;

            c.Dispose();
            Assert.Equal(1, raised);                   // synchronously, from Dispose
            Assert.Null(srv.Read());                   // the server sees the connection end
            // A second Dispose and a Pump after it raise nothing more.
            c.Dispose();
            c.Pump(10);
            Assert.Equal(1, raised);
            Assert.ThrowsAny<Exception>(() => c.Send(new byte[] { 0x57 }));
        }
    }
}
