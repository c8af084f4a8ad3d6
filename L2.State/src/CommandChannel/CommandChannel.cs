using System;
using System.Collections.Generic;
using L2.Net.Game;
using L2.Net.Wire;
using L2.Net;
using L2.State;

namespace L2.State.CommandChannel
{
    /// <summary>
    /// One party's standing inside a Command Channel.
    /// </summary>
    public sealed class ChannelParty
    {
        public int LeaderId;
        public int Members;
        public string Leader = "";
    }

    /// <summary>
    /// One member listed by an inspected channel party.
    /// </summary>
    public sealed class ChannelMember
    {
        public int ObjectId;
        public int ClassId;
        public string Name = "";
    }

    /// <summary>
    /// The channel this player fights under, and the member list of one inspected party.
    /// The two are separate lists because the server answers the two requests on
    /// separate packets.
    /// </summary>
    public sealed class CommandChannelState
    {
        public bool Open;
        public string Leader = "";
        public int Loot;
        public int TotalMembers;
        public readonly List<ChannelParty> Parties = new List<ChannelParty>();

        public readonly List<ChannelMember> ShownMembers = new List<ChannelMember>();
        public int ShownPartyLeader;

        /// <summary>Who invited this player last, kept so the answer has a name to give back.</summary>
        public string InviteFrom;

        public event Action Changed;
        public event Action<string> Invited;

        internal void Raise() { if (Changed != null) { Changed(); } }
        /// <summary>
        /// InviteFrom is set before listeners run, so a handler that answers right away already has
        /// the name.
        /// </summary>
        internal void RaiseInvite(string who) { InviteFrom = who; if (Invited != null) { Invited(who); } }
    }

    internal static class CommandChannelPackets
    {
        public static void Register(GameSession s)
        {
            GameClient n = s.Net;
            CommandChannelState c = s.Channel;

            n.RegisterEx(18, r => { c.Open = true; c.Raise(); });
            // Closing clears both lists but keeps Leader, Loot and TotalMembers from the last info
            // packet.
            n.RegisterEx(19, r => { c.Open = false; c.Parties.Clear(); c.ShownMembers.Clear(); c.Raise(); });

            n.RegisterEx(26, r => c.RaiseInvite(r.ReadS()));

            n.RegisterEx(49, r =>
            {
                c.Leader = r.ReadS();
                c.Loot = r.ReadD();
                c.TotalMembers = r.ReadD();
                int count = r.ReadD();
                c.Parties.Clear();
                // The party list is replaced, not merged. The loop ends at the count or when fewer
                // than 10 bytes remain.
                for (int i = 0; i < count && r.Remaining >= 10; i++)
                {
                    ChannelParty p = new ChannelParty();
                    p.Leader = r.ReadS();
                    p.LeaderId = r.ReadD();
                    p.Members = r.ReadD();
                    c.Parties.Add(p);
                }
                // A full info packet marks the channel open even if the open packet never arrived.
                c.Open = true;
                c.Raise();
            });

            n.RegisterEx(75, r =>
            {
                int count = r.ReadD();
                c.ShownMembers.Clear();
                for (int i = 0; i < count && r.Remaining >= 10; i++)
                {
                    ChannelMember m = new ChannelMember();
                    m.Name = r.ReadS();
                    m.ObjectId = r.ReadD();
                    m.ClassId = r.ReadD();
                    c.ShownMembers.Add(m);
                }
                c.Raise();
            });

            n.RegisterEx(91, r =>
            {
                ChannelParty p = new ChannelParty();
                p.Leader = r.ReadS();
                p.LeaderId = r.ReadD();
                p.Members = r.ReadD();
                int what = r.ReadD();
                // Any entry for this leader is removed first. A value of 1 then adds or refreshes
                // exactly one entry, and any other value only removes it.
                c.Parties.RemoveAll(x => x.LeaderId == p.LeaderId);
                if (what == 1)
                {
                    c.Parties.Add(p);
                }
                c.Raise();
            });
        }
    }

    public static class CommandChannelRequests
    {
        /// <summary>
        /// Extended requests are opcode 0xD0 followed by a 16-bit sub id.
        /// </summary>
        private static PacketWriter Ex(int sub) { return new PacketWriter().C(0xD0).H(sub); }

        /// <summary>Invites the named party leader's party into the channel.</summary>
        public static void Invite(GameSession s, string name) { s.Net.Send(Ex(6).S(name).ToArray()); }
        /// <summary>
        /// Sends 1 to accept and 0 to refuse. InviteFrom is left as it was.
        /// </summary>
        public static void Answer(GameSession s, bool yes) { s.Net.Send(Ex(7).D(yes ? 1 : 0).ToArray()); }
        /// <summary>Removes a party from the channel by its leader's name.</summary>
        public static void Oust(GameSession s, string name) { s.Net.Send(Ex(8).S(name).ToArray()); }
        /// <summary>Asks about another party's membership; the answer lands in <see cref="CommandChannelState.ShownMembers"/>.</summary>
        public static void ShowPartyMembers(GameSession s, int leaderId) { s.Net.Send(Ex(45).D(leaderId).ToArray()); }
    }
}
