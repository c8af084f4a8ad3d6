using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using L2.Net.Game;
using L2.Net.Login;
using L2.Net.Wire;
using L2.State;

namespace L2.Actor.Tests
{
    /// <summary>
    /// A GameSession on a GameClient connected over loopback to a listener that plays the game
    /// server: it takes the handshake, writes messages in the README's wire protocol and reads
    /// what the client sends back.
    /// </summary>
    sealed class Loopback : IDisposable
    {
        readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
        readonly TcpClient _peer;
        readonly NetworkStream _wire;
        public readonly GameClient Net = new GameClient();
        public readonly GameSession S;

        public Loopback()
        {
            S = new GameSession(Net);
            _listener.Start();
            var accept = _listener.AcceptTcpClientAsync();
            int port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            Net.ConnectAsync(new GameTicket(new ServerEntry { Ip = "127.0.0.1", Port = port }, "tester", 7)).Wait();
            _peer = accept.Result;
            _peer.ReceiveTimeout = 5000;
            _wire = _peer.GetStream();
            Framing.Read(_wire);   // the 0x2B handshake
        }

        /// <summary>Writes one message and pumps the client until done() holds.</summary>
        public void Feed(PacketWriter msg, Func<bool> done)
        {
            var f = Framing.Frame(msg.ToArray());
            _wire.Write(f, 0, f.Length);
            var clock = Stopwatch.StartNew();
            while (!done())
            {
                if (clock.ElapsedMilliseconds > 5000) throw new TimeoutException("message not handled");
                Net.Pump(50);
                System.Threading.Thread.Sleep(1);
            }
        }

        /// <summary>The next message the client sent (opcode first).</summary>
        public byte[] Receive() => Framing.Read(_wire);

        public void Dispose()
        {
            Net.Dispose();
            _peer.Dispose();
            _listener.Stop();
        }

        // ---- server messages, in the field order the state layer reads ----

        public static PacketWriter NpcInfo(int id, int npcId, int x, int y, int z, bool dead = false)
        {
            var w = new PacketWriter().C(0x0C).D(id).D(npcId + 1000000).D(1).D(x).D(y).D(z).D(0).D(0).D(333).D(0);
            Speeds(w);
            return w.D(0).D(0).D(0).C(0).C(1).C(0).C(dead ? 1 : 0);
        }

        /// <summary>
        /// A human fighter; display slot 2 is another player's right hand, 5 the chest. A weapon
        /// enchant level of 0 or more sends the longer form that carries it and the hero flag.
        /// </summary>
        public static PacketWriter CharInfo(int id, string name, int x, int y, int z, int rightHand = 0, int chest = 0, int enchant = -1, bool hero = false)
        {
            var w = new PacketWriter().C(0x31).D(x).D(y).D(z).D(0).D(id).S(name).D(0).D(0).D(0);
            for (int i = 0; i < 21; i++) w.D(i == 2 ? rightHand : i == 5 ? chest : 0);
            w.Zero(84 + 8).D(0).D(0).D(333).D(0).D(0);
            Speeds(w);
            w.D(0).D(0).D(0).S("").Zero(16).C(1).C(1).C(0).C(0).C(0).C(0).C(0);
            if (enchant < 0) return w;
            // The longer form: no cubic items, then the weapon's enchant level and the hero flag
            // among the flags.
            return w.H(0).C(0).D(0).C(0).H(0).D(0).D(0).D(0).C(enchant).C(0).D(0).C(0).C(hero ? 1 : 0).C(0).Zero(12).D(0).D(0).D(0).D(0).D(0);
        }

        // runSpd 120, walkSpd 80, 24 skipped bytes, base speed 1, attack multiplier 1, radius 8, height 23
        static void Speeds(PacketWriter w) => w.D(120).D(80).Zero(24).F(1).F(1).F(8).F(23);

        public static PacketWriter MoveToLocation(int id, int dx, int dy, int dz, int x, int y, int z)
            => new PacketWriter().C(0x2F).D(id).D(dx).D(dy).D(dz).D(x).D(y).D(z);

        public static PacketWriter Die(int id)
            => new PacketWriter().C(0x00).D(id).D(0).D(0).D(0).D(0).D(0).D(0).D(0);

        /// <summary>One swing from attacker at (0, 0, 0): a hit on target, a miss on missed.</summary>
        public static PacketWriter Attack(int attacker, int target, int flags, int missed)
            => new PacketWriter().C(0x33).D(attacker).D(target).D(50).C(flags).D(0).D(0).D(0).H(1).D(missed).D(0).C(0x80).D(0).D(0).D(0);

        public static PacketWriter Earthquake(int x, int y, int z, int intensity, int seconds)
            => new PacketWriter().C(0xD3).D(x).D(y).D(z).D(intensity).D(seconds);

        public static PacketWriter SpecialCamera(int target, int dist, int yaw, int pitch, int moveMs, int holdMs)
            => new PacketWriter().C(0xD6).D(target).D(dist).D(yaw).D(pitch).D(moveMs).D(holdMs);

        public static PacketWriter GameTime(int minute) => new PacketWriter().C(0xF2).D(minute).D(6);

        public static PacketWriter Ride(int rider, bool on, int npcId)
            => new PacketWriter().C(0x8C).D(rider).D(on ? 1 : 0).D(1).D(npcId).D(0).D(0).D(0);

        public static PacketWriter FishingStart(int fisher, int x, int y, int z)
            => new PacketWriter().C(0xFE).H(0x1E).D(fisher).D(1).D(x).D(y).D(z).C(0).C(0);

        public static PacketWriter FishingHooked(int fisher)
            => new PacketWriter().C(0xFE).H(0x27).D(fisher).D(30).D(100).C(0).C(0).C(0);

        public static PacketWriter FishingEnd(int fisher)
            => new PacketWriter().C(0xFE).H(0x1F).D(fisher).C(1);

        public static PacketWriter DeleteObject(int id) => new PacketWriter().C(0x08).D(id).D(0);

        public static PacketWriter MagicSkillUse(int caster, int target, int skill, int hitMs, int x, int y, int z, int tx, int ty, int tz, int level = 1)
            => new PacketWriter().C(0x48).D(caster).D(target).D(skill).D(level).D(hitMs).D(0).D(x).D(y).D(z).H(0).H(0).D(tx).D(ty).D(tz);
    }
}
