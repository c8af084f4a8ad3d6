/*
 * Keeps the session's PartyState in step with party packets. All rebuilds the member list; Add,
 * Delete and Update change single members found by object id; DeleteAll empties the list; and Ask
 * raises the invite event. Member stats are read through PartyState.ReadStats so every packet uses
 * the same layout, and every handler ends by raising the party event.
 */
using L2.Net.Game;
using L2.Net.Wire;

namespace L2.State.Party
{
    /// <summary>队伍相关的服务端报文。</summary>
    internal static class PartyPackets
    {
        /// <summary>全量。</summary>
        public static void All(PacketReader r, GameSession s)
        {
            PartyState p = s.Party;
            p.LeaderId = r.ReadD();
            p.Distribution = r.ReadD();
            int n = r.ReadD();
            p.Members.Clear();
            for (int i = 0; i < n; i++)
            {
                var m = new PartyMember { ObjectId = r.ReadD(), Name = r.ReadS() };
                // Shared stats layout; it must be read before the race and pet fields that follow.
                PartyState.ReadStats(r, m);
                r.ReadD();
                m.Race = r.ReadD();
                r.ReadD(); r.ReadD();
                m.PetObjectId = r.ReadD();
                // Pet fields are on the wire only when the pet object id is non-zero.
                if (m.PetObjectId != 0)
                {
                    m.PetNpcId = r.ReadD() - 1000000;
                    r.ReadD();                         // summon type
                    m.PetName = r.ReadS();
                    m.PetHp = r.ReadD(); m.PetMaxHp = r.ReadD();
                    m.PetMp = r.ReadD(); m.PetMaxMp = r.ReadD();
                    m.PetLevel = r.ReadD();
                }
                p.Members.Add(m);
            }
            p.RaiseChanged();
        }

        /// <summary>新成员入队。</summary>
        public static void Add(PacketReader r, GameSession s)
        {
            PartyState p = s.Party;
            p.LeaderId = r.ReadD();
            p.Distribution = r.ReadD();
            int objectId = r.ReadD();
            PartyMember m = p.Find(objectId);
            // A known member is updated in place; otherwise a new one is appended.
            if (m == null) { m = new PartyMember { ObjectId = objectId }; p.Members.Add(m); }
            m.Name = r.ReadS();
            PartyState.ReadStats(r, m);
            // 自己不留在成员列表里。
            if (s.World.Me != null && objectId == s.World.Me.ObjectId) p.Members.Remove(m);
            p.RaiseChanged();
        }

        public static void DeleteAll(PacketReader r, GameSession s)
        { s.Party.Members.Clear(); s.Party.LeaderId = 0; s.Party.RaiseChanged(); }

        /// <summary>单个退队。</summary>
        public static void Delete(PacketReader r, GameSession s)
        {
            int objectId = r.ReadD();
            PartyMember m = s.Party.Find(objectId);
            // An unknown id removes nothing, but the change event is still raised.
            if (m != null) s.Party.Members.Remove(m);
            s.Party.RaiseChanged();
        }

        public static void Update(PacketReader r, GameSession s)
        {
            int objectId = r.ReadD();
            string name = r.ReadS();
            // For an unknown id the stats are read into a new object that is not added to the
            // list, so the reader still moves past them.
            PartyMember m = s.Party.Find(objectId) ?? new PartyMember();
            m.Name = name;
            PartyState.ReadStats(r, m);
            s.Party.RaiseChanged();
        }

        /// <summary>别人邀我入队。</summary>
        public static void Ask(PacketReader r, GameSession s)
        {
            string inviter = r.ReadS();
            r.ReadD();
            // Only the inviter's name is passed on; the int after it is read and dropped.
            s.Party.RaiseInvited(inviter);
        }
    }
}
