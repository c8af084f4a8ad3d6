using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using L2.Net.Game;
using L2.Net.Login;
using L2.Net.Wire;
using L2.State;
using L2.UI.Common;
using L2.UI.Windows;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

// The IMGUI state, L2Gui and UiTex are static: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace L2.UI.Tests
{
    /// <summary>
    /// OnGUI passes under the stand-in engine, as the player loop runs them: each frame takes one
    /// queued input action (Layout, then that event), then Layout and Repaint. Every pass starts
    /// with L2Gui.BeginFrame(1), so design px are screen px.
    /// </summary>
    internal static class Gui
    {
        public static void Frame(Action draw)
        {
            Event input = GuiHost.BeginFrame();
            if (input != null) { Pass(New(EventType.Layout), draw); Pass(input, draw); }
            Pass(New(EventType.Layout), draw);
            Pass(New(EventType.Repaint), draw);
        }

        static Event New(EventType t) { var e = new Event(); e.type = t; return e; }

        static void Pass(Event e, Action draw)
        {
            GuiHost.BeginPass(e);
            GuiHost.BeginCall();
            try { L2Gui.BeginFrame(1f); draw(); }
            finally { GuiHost.EndCall(); GuiHost.EndPass(); }
        }

        /// <summary>Queues a command (click X Y, type TEXT, key NAME, drag …) and runs frames until it is used up.</summary>
        public static void Do(string command, Action draw)
        {
            Assert.True(GuiHost.Command(command), command);
            do Frame(draw); while (!GuiHost.Idle);
        }

        /// <summary>The last Repaint's drawn controls, one per line.</summary>
        public static string Dump() => GuiHost.Dump();
    }

    /// <summary>A GameSession on a GameClient connected to a loopback peer that plays the server.</summary>
    internal sealed class Joined : IDisposable
    {
        readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
        readonly TcpClient _peer;
        readonly NetworkStream _ns;
        public readonly GameClient Net = new GameClient();
        public readonly GameSession S;

        public Joined()
        {
            _listener.Start();
            S = new GameSession(Net);
            int port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            Net.ConnectAsync(new GameTicket(new ServerEntry { Id = 1, Ip = "127.0.0.1", Port = port }, "帐号", 1)).GetAwaiter().GetResult();
            _peer = _listener.AcceptTcpClient();
            _ns = _peer.GetStream();
            _ns.ReadTimeout = 5000;
            Read();                                     // the handshake
        }

        /// <summary>Sends a server message and runs its handler.</summary>
        public void Send(PacketWriter w, Func<bool> handled)
        {
            byte[] body = w.ToArray();
            int len = body.Length + 2;
            _ns.Write(new[] { (byte)len, (byte)(len >> 8) }, 0, 2);
            _ns.Write(body, 0, body.Length);
            var clock = Stopwatch.StartNew();
            while (!handled())
            {
                Assert.True(clock.ElapsedMilliseconds < 5000, "the message was not handled");
                Net.Pump(50);
                Thread.Sleep(2);
            }
        }

        /// <summary>The next message the client sent.</summary>
        public PacketReader Read()
        {
            var head = new byte[2];
            Fill(head);
            var body = new byte[(head[0] | head[1] << 8) - 2];
            Fill(body);
            return new PacketReader(body, 0, body.Length);
        }

        void Fill(byte[] b)
        {
            for (int got = 0; got < b.Length;)
            {
                int n = _ns.Read(b, got, b.Length - got);
                if (n == 0) throw new System.IO.EndOfStreamException();
                got += n;
            }
        }

        public void Dispose()
        {
            Net.Dispose();
            _peer.Dispose();
            _listener.Stop();
        }
    }

    public class WindowTests
    {
        /// <summary>One party member as PartyPackets.All reads it.</summary>
        static void Member(PacketWriter w, int id, string name, int hp, int pet, string petName)
        {
            w.D(id).S(name).D(100).D(200).D(hp).D(1000).D(300).D(400).D(40).D(5)
             .D(0).D(1).D(0).D(0).D(pet);
            if (pet != 0) w.D(1012077).D(1).S(petName).D(50).D(60).D(70).D(80).D(20);
        }

        [Fact]
        public void PartyWnd_DrawsTheTwoMembersOfTheServerList_AndSelectsTheOneClicked()
        {
            using var j = new Joined();
            var w = new PacketWriter().C(0x4E).D(2001).D(0).D(2);
            Member(w, 2001, "队长甲", 900, 0, null);
            Member(w, 2002, "队员乙", 450, 3001, "小狼");
            j.Send(w, () => j.S.Party.Members.Count == 2);

            var wnd = new PartyWnd();
            int picked = 0;
            wnd.OnSelect = id => picked = id;
            Action draw = () => wnd.Draw(j.S.Party, j.S.Pet, j.S.Skills);
            Gui.Frame(draw);
            string dump = Gui.Dump();
            Assert.Contains("\"队长甲\"", dump);
            Assert.Contains("\"队员乙\"", dump);
            Assert.Contains("\"小狼\"", dump);
            Assert.Contains("\"Lv40\"", dump);
            // Rows are 46 high from 3 px below the list's top; the second row's bars are at +46.
            Rect list = wnd.ScreenRect;
            Assert.Equal(new Rect(6, 94, 150, 4 + 46 + 46 + 16), list);
            Gui.Do($"click {list.x + 60} {list.y + 3 + 46 + 20}", draw);
            Assert.Equal(2002, picked);
            Gui.Do($"click {list.x + 60} {list.y + 3 + 92 + 8}", draw);
            Assert.Equal(3001, picked);
        }
        [Fact]
        public void PartyWnd_OwnSummonAndEffects_AlsoShowWithoutAParty()
        {
            using var j = new Joined();
            j.Send(new PacketWriter().C(0x85).H(1).D(1204).H(2).D(1200), () => j.S.Skills.Buffs.Count == 1);
            j.S.Pet.Pet = new L2.State.Pets.PetInfo { ObjectId = 6001, NpcId = 12077, Level = 20, Hp = 50, MaxHp = 100, Mp = 5, MaxMp = 10 };
            bool petClick = false;
            int picked = 0;
            var wnd = new PartyWnd
            {
                OnPetClick = () => petClick = true,
                OnSelect = id => picked = id,
                Penalties = () => new System.Collections.Generic.List<(int, int)> { (4270, 1) },
                SkillName = id => id == 1204 ? "风之疾走" : id == 4270 ? "负重" : "",
            };
            Action draw = () => wnd.Draw(j.S.Party, j.S.Pet, j.S.Skills);
            Gui.Frame(draw);
            // No art: each effect shows its name's first character, the summon its fallback name.
            string dump = Gui.Dump();
            Assert.Contains("\"风\"", dump);
            Assert.Contains("\"负\"", dump);
            Assert.Contains("\"召唤兽\"", dump);
            Assert.Equal(Rect.zero, wnd.ScreenRect);
            Assert.Equal(new Rect(190, 6, 46, 24), wnd.BuffRect);
            Rect pet = wnd.PetRect;
            Assert.Equal(new Rect(6, 94, 150, 44), pet);
            Gui.Do($"click {pet.x + 40} {pet.y + 25}", draw);
            Assert.Equal((-6001, false), (picked, petClick));
            Gui.Do($"click {pet.x + 40} {pet.y + 10}", draw);
            Assert.True(petClick);
        }
    }
}
