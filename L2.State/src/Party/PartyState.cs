/*
 * Holds the player's party roster, leader, loot rule and pending invite, and announces changes
 * through two events. Packet handlers elsewhere fill Members. ReadStats is their shared decoder
 * for the eight stat fields of one member.
 */
using System;
using System.Collections.Generic;
using L2.Net.Wire;

namespace L2.State.Party
{
    public sealed class PartyMember
    {
        public int ObjectId;
        public string Name = "";
        public int Cp, MaxCp;
        public int Hp, MaxHp;
        public int Mp, MaxMp;
        public int Level;
        public int ClassId;
        public int Race;
        public int PetObjectId;
        public int PetNpcId;
        public string PetName = "";
        public int PetHp, PetMaxHp, PetMp, PetMaxMp, PetLevel;
    }

    public sealed class PartyState
    {
        public readonly List<PartyMember> Members = new List<PartyMember>();
        public int LeaderId;
        public int Distribution;
        public string InviteFrom;

        public bool InParty
        {
            // An empty roster is treated as not in a party; there is no separate flag.
            get { return Members.Count > 0; }
        }

        public event Action Changed;
        public event Action<string> Invited;

        internal void RaiseChanged() { var c = Changed; if (c != null) c(); }
        /// <summary>
        /// Stores the inviter's name first, so InviteFrom is already set when listeners run.
        /// </summary>
        internal void RaiseInvited(string who) { InviteFrom = who; var i = Invited; if (i != null) i(who); }

        public PartyMember Find(int id)
        {
            // Linear scan that returns the first match, or null when the id is absent or the
            // roster is empty.
            foreach (PartyMember m in Members) if (m.ObjectId == id) return m;
            return null;
        }

        /// <summary>
        /// The reader must already sit at the CP field. It consumes exactly eight ints in the fixed
        /// order below and leaves the reader just past ClassId.
        /// </summary>
        internal static void ReadStats(PacketReader r, PartyMember m)
        {
            m.Cp = r.ReadD();
            m.MaxCp = r.ReadD();
            m.Hp = r.ReadD();
            m.MaxHp = r.ReadD();
            m.Mp = r.ReadD();
            m.MaxMp = r.ReadD();
            m.Level = r.ReadD();
            m.ClassId = r.ReadD();
        }
    }
}
