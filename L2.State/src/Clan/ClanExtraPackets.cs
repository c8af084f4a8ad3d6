/*
 * Registers handlers for clan packets other than the member list: war announcements, crest images,
 * clan name pairs, alliance details, clan identity, clan skills and sub-pledges. Each lambda
 * captures the session's ClanExtraState, writes into it, and then fires an event. RaiseWar
 * receives a finished sentence, RaiseCrest receives the crest id, and Raise covers everything
 * else.
 */
using L2.Net.Game;
using L2.Net.Wire;

namespace L2.State.Clan
{
    internal static class ClanExtraPackets
    {
        public static void Register(GameSession s)
        {
            var n = s.Net;
            var st = s.ClanExtra;
            // Each war packet reads two clan names. The three opcodes place them in the sentence
            // in different orders.
            n.Register(0x63, r => { string c = r.ReadS(), c2 = r.ReadS(); st.RaiseWar($"{c} 向 {c2} 宣战"); });
            n.Register(0x65, r => { string c = r.ReadS(), c2 = r.ReadS(); st.RaiseWar($"{c2} 与 {c} 停战"); });
            n.Register(0x67, r => { string c = r.ReadS(), c2 = r.ReadS(); st.RaiseWar($"{c2} 向 {c} 投降"); });
            // Crest bytes are stored by id in separate maps for pledge, alliance and large crests.
            // A newer packet for the same id overwrites the stored bytes.
            n.Register(0x6A, r => { int id = r.ReadD(); st.PledgeCrests[id] = ReadData(r); st.RaiseCrest(id); });
            n.Register(0xAF, r => { int id = r.ReadD(); st.AllyCrests[id] = ReadData(r); st.RaiseCrest(id); });
            // The large-crest packet has an extra leading int before the crest id, which is
            // skipped.
            n.RegisterEx(0x1B, r => { r.ReadD(); int id = r.ReadD(); st.LargeCrests[id] = ReadData(r); st.RaiseCrest(id); });
            // The two strings after the id are stored as a pair keyed by that id, replacing any
            // earlier pair.
            n.Register(0x89, r => { int id = r.ReadD(); string a = r.ReadS(), l = r.ReadS(); st.ClanNames[id] = (a, l); st.Raise(); });
            n.Register(0xB5, r =>
            {
                st.AllyName = r.ReadS(); st.AllyTotal = r.ReadD(); st.AllyOnline = r.ReadD();
                st.AllyLeaderClan = r.ReadS(); st.AllyLeader = r.ReadS();
                int count = r.ReadD(); st.AllyClans.Clear();
                // The loop also stops when fewer than six bytes remain, so a count larger than the
                // data ends the list early.
                for (int i = 0; i < count && r.Remaining >= 6; i++)
                {
                    var a = new AllyClan { Name = r.ReadS() };
                    r.ReadD();
                    a.Level = r.ReadD(); a.Leader = r.ReadS(); a.Total = r.ReadD(); a.Online = r.ReadD();
                    st.AllyClans.Add(a);
                }
                st.Raise();
            });
            n.Register(0xCD, r =>
            {
                st.LeaderId = r.ReadD(); st.ClanId = r.ReadD(); st.CrestId = r.ReadD();
                st.AllyId = r.ReadD(); st.AllyCrestId = r.ReadD();
                st.Raise();
            });
            n.RegisterEx(0x3A, r =>
            {
                int cnt = r.ReadD(), va = r.ReadD();
                // The list is rebuilt with plain skills first, which leave SubType unset, followed
                // by the entries that carry a sub type. Each loop checks that a full entry's bytes
                // remain before reading it.
                st.Skills.Clear();
                for (int i = 0; i < cnt && r.Remaining >= 8; i++)
                    st.Skills.Add(new ClanSkill { SkillId = r.ReadD(), Level = r.ReadD() });
                for (int i = 0; i < va && r.Remaining >= 12; i++)
                { int sub = r.ReadD(), id = r.ReadD(), lv = r.ReadD(); st.Skills.Add(new ClanSkill { SubType = sub, SkillId = id, Level = lv }); }
                st.Raise();
            });
            // Single-skill updates go through Put. 0x3B always uses sub type -1, while 0x76 reads
            // the sub type from the packet.
            n.RegisterEx(0x3B, r => { Put(st, -1, r.ReadD(), r.ReadD()); st.Raise(); });
            n.RegisterEx(0x76, r => { Put(st, r.ReadD(), r.ReadD(), r.ReadD()); st.Raise(); });
            n.RegisterEx(0x40, r =>
            {
                r.ReadD();
                var sp = new SubPledgeInfo { Id = r.ReadD(), Name = r.ReadS(), Leader = r.ReadS() };
                // Removing by id first means a repeated sub-pledge packet replaces the entry
                // instead of duplicating it.
                st.SubPledges.RemoveAll(x => x.Id == sp.Id);
                st.SubPledges.Add(sp);
                st.Raise();
            });
        }

        /// <summary>
        /// Replaces any skill with the same sub type and skill id, so an update changes the level
        /// without adding a second entry. The updated entry moves to the end of the list.
        /// </summary>
        private static void Put(ClanExtraState st, int sub, int id, int lv)
        {
            st.Skills.RemoveAll(x => x.SubType == sub && x.SkillId == id);
            st.Skills.Add(new ClanSkill { SubType = sub, SkillId = id, Level = lv });
        }

        private static byte[] ReadData(PacketReader r)
        {
            int n = r.ReadD();
            // A length of zero or less, or one longer than the remaining bytes, yields an empty
            // array. In that case the bytes are left unread.
            return n <= 0 || n > r.Remaining ? new byte[0] : r.ReadB(n);
        }
    }
}
