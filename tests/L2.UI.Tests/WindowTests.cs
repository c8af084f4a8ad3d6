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
            return new PacketReader(body);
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

        static PartyMatchWnd Wired(Joined j)
        {
            // The callbacks as GameScreen.3.cs joins them to the requests.
            var s = j.S;
            return new PartyMatchWnd
            {
                Open = true,
                MyName = () => "我",
                OnJoin = id => L2.State.PartyMatch.PartyMatchRequests.Join(s, id),
                OnSave = (id, max, lo, hi, title) => L2.State.PartyMatch.PartyMatchRequests.SaveRoom(s, id, max, lo, hi, 0, title),
                OnOust = id => L2.State.PartyMatch.PartyMatchRequests.Oust(s, id),
            };
        }

        [Fact]
        public void PartyMatchWnd_JoinsTheRoomPickedFromTheServerList()
        {
            using var j = new Joined();
            var w = new PacketWriter().C(0x9C).D(2).D(2);
            w.D(31).S("一起打猎").D(1).D(20).D(40).D(9).S("房主甲").D(1).D(501).S("房主甲");
            w.D(32).S("练级").D(2).D(50).D(60).D(5).S("房主乙").D(0);
            j.Send(w, () => j.S.PartyMatch.Rooms.Count == 2);
            var wnd = Wired(j);
            Action draw = () => wnd.Draw(j.S.PartyMatch);
            Gui.Frame(draw);
            Assert.Contains("\"1/9\"", Gui.Dump());
            Gui.Do("click \"练级\"", draw);
            Gui.Do("click \"加入\"", draw);
            var r = j.Read();
            Assert.Equal((0x81, 32, 0), (r.ReadC(), r.ReadD(), r.ReadD()));
        }

        [Fact]
        public void PartyMatchWnd_NewRoomForm_SendsTheTypedSettings()
        {
            using var j = new Joined();
            j.Send(new PacketWriter().C(0x9C).D(0).D(0), () => j.S.PartyMatch.Serial == 1);
            var wnd = Wired(j);
            Action draw = () => wnd.Draw(j.S.PartyMatch);
            Gui.Frame(draw);
            Gui.Do("click \"建立房间\"", draw);
            // The title box has the keyboard; the level box takes only digits.
            Gui.Do("type 吧", draw);
            Gui.Do("click \"1\"", draw);
            Gui.Do("type a2", draw);
            Gui.Do("click \"确定\"", draw);
            var r = j.Read();
            Assert.Equal((0x80, 0, 9, 12, 85, 0, "我 的队伍吧"), (r.ReadC(), r.ReadD(), r.ReadD(), r.ReadD(), r.ReadD(), r.ReadD(), r.ReadS()));
        }

        [Fact]
        public void PartyMatchWnd_LeaderOustsTheMemberClicked()
        {
            using var j = new Joined();
            j.Send(new PacketWriter().C(0x9D).D(31).D(9).D(20).D(40).D(0).D(1).S("一起打猎"), () => j.S.PartyMatch.MyRoom != null);
            var w = new PacketWriter().C(0xFE).H(0x08).D(0).D(2);
            w.D(501).S("我").D(5).D(30).D(0).D(1).D(0);
            w.D(502).S("路人").D(7).D(33).D(0).D(0).D(0);
            j.Send(w, () => j.S.PartyMatch.Members.Count == 2);
            var wnd = Wired(j);
            Action draw = () => wnd.Draw(j.S.PartyMatch);
            Gui.Frame(draw);
            Gui.Do("click \"路人\"", draw);
            Gui.Do("click \"踢出\"", draw);
            var r = j.Read();
            Assert.Equal((0xD0, (short)0x09, 502), (r.ReadC(), r.ReadH(), r.ReadD()));
        }

        /// <summary>An item as InventoryState.Read reads it.</summary>
        static void Item(PacketWriter w, int obj, int itemId, long count)
        {
            w.D(obj).D(itemId).D(0).Q(count).H(0).H(0).H(0).D(0).H(0).H(0).D(0).D(0).D(0).H(0).H(0).Zero(12).Zero(6);
        }

        [Fact]
        public void NpcShopWnd_Sell_PutsTheItemIdBeforeTheObjectIdOnTheWire()
        {
            using var j = new Joined();
            j.Send(new PacketWriter().C(0xFE).H(0xB7).D(0).Q(5000).D(77).H(0), () => j.S.Shop.ListId == 77);
            var w = new PacketWriter().C(0xFE).H(0xB7).D(1).H(1);
            Item(w, 90001, 1864, 1); w.Q(12);
            w.H(0);
            j.Send(w, () => j.S.Shop.Sell.Count == 1);
            var s = j.S;
            var wnd = new NpcShopWnd { Open = true, Tab = 1 };
            wnd.OnSell = list => L2.State.Trade.ShopRequests.Sell(s, s.Shop.ListId, list);   // GameScreen.3.cs:117
            Action draw = () => wnd.Draw(s.Shop);
            Gui.Frame(draw);
            // The window sits at x = 1280/2 - 263 - 20, y = 70; the top grid's first slot at +11, +64.
            Gui.Do("click 386 152", draw);
            Gui.Do("click \"确定\"", draw);
            var r = j.Read();
            Assert.Equal((0x37, 77, 1), (r.ReadC(), r.ReadD(), r.ReadD()));
            Assert.Equal((1864, 90001, 1L), (r.ReadD(), r.ReadD(), r.ReadQ()));
        }
        [Fact]
        public void FreightWnd_ListsTheServersTargets_PickSendsTheObjectId_AndNamesTheRecipient()
        {
            using var j = new Joined();
            j.Send(new PacketWriter().C(0xC8).D(2).D(7001).S("甲角色").D(7002).S("乙角色"), () => j.S.Freight.Targets.Count == 2);
            var wnd = new FreightWnd();
            int picked = 0;
            wnd.OnPick = id => picked = id;
            Action draw = () => wnd.Draw(j.S.Freight);
            Gui.Frame(draw);
            Gui.Do("click \"乙角色\"", draw);
            Assert.Equal(7002, picked);
            j.Send(new PacketWriter().C(0xD2).D(7002).Q(100).D(0), () => j.S.Freight.To == 7002);
            Gui.Frame(draw);
            Assert.Contains("寄给：乙角色", Gui.Dump());
        }
    }
}
