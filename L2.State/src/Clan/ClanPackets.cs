/*
 * Applies server clan packets to ClanState, firing Changed after each one except when Info returns
 * early. All loads the member list for one pledge unit. Update, Add and Delete adjust single
 * members, matched by name. Info refreshes clan fields only for the clan already known. Other
 * handlers store the replies whose Has flags ClanRequests clears before asking. Joined stores the
 * new clan id and asks for members.
 */
using L2.Net.Wire;

namespace L2.State.Clan
{
    internal static class ClanPackets
    {
        // 成員清單；只有主血盟時才更新血盟本身的資料
        public static void All(PacketReader r, GameSession s)
        {
            ClanState st = s.Clan;
            // Every header field is read even when it is unused, because the member entries follow
            // these fields in the packet.
            int sub = r.ReadD();
            int clanId = r.ReadD();
            int pledgeType = r.ReadD();
            string name = r.ReadS();
            string leader = r.ReadS();
            int crest = r.ReadD(), level = r.ReadD();
            int castle = r.ReadD(), hideout = r.ReadD(), fort = r.ReadD();
            int reqLvl = r.ReadD();
            int rep = r.ReadD();
            r.ReadD(); r.ReadD();
            int allyId = r.ReadD();
            string ally = r.ReadS();
            r.ReadD();
            int war = r.ReadD();
            r.ReadD();
            int count = r.ReadD();

            // Only the main unit (sub and pledge type both zero) overwrites the clan fields and
            // drops type-0 members. Sub-unit lists leave the clan fields alone and replace members
            // one by one.
            if (sub == 0 && pledgeType == 0)
            {
                st.ClanId = clanId;
                st.Name = name; st.Leader = leader;
                st.CrestId = crest; st.Level = level;
                st.CastleId = castle; st.HideoutId = hideout; st.FortId = fort;
                st.Rank = reqLvl; st.Reputation = rep;
                st.AllyId = allyId; st.AllyName = ally; st.AtWar = war != 0;
                st.Members.RemoveAll(m => m.PledgeType == 0);
            }

            for (int i = 0; i < count; i++)
            {
                var m = new ClanMember
                {
                    Name = r.ReadS(), Level = r.ReadD(), ClassId = r.ReadD(),
                    Sex = r.ReadD(), Race = r.ReadD(), OnlineId = r.ReadD(),
                    PledgeType = pledgeType,
                };
                // Skips one trailing int per member so the next entry starts at the right
                // position.
                r.ReadD();
                // Members are matched by name, so a name already listed under another unit is
                // moved to this pledge type rather than duplicated.
                ClanMember old = st.Find(m.Name);
                if (old != null) st.Members.Remove(old);
                st.Members.Add(m);
            }
            st.RaiseChanged();
        }

        // 增量更新
        public static void Update(PacketReader r, GameSession s)
        {
            string name = r.ReadS();
            ClanMember m = s.Clan.Find(name);
            // A name not yet in the list is added as a new member before its fields are filled.
            if (m == null)
            {
                m = new ClanMember { Name = name };
                s.Clan.Members.Add(m);
            }
            m.Level = r.ReadD(); m.ClassId = r.ReadD(); m.Sex = r.ReadD(); m.Race = r.ReadD();
            m.OnlineId = r.ReadD();
            int type = r.ReadD();
            // The pledge type is taken only while the member is online. An offline update keeps
            // the previous type.
            if (m.OnlineId != 0) m.PledgeType = type;
            s.Clan.RaiseChanged();
        }

        public static void Add(PacketReader r, GameSession s)
        {
            string name = r.ReadS();
            ClanMember m = s.Clan.Find(name);
            // Unlike Update, Add always overwrites the pledge type. Sex and race are discarded, so
            // a newly created member keeps 0 for both.
            if (m == null) { m = new ClanMember { Name = name }; s.Clan.Members.Add(m); }
            m.Level = r.ReadD(); m.ClassId = r.ReadD();
            r.ReadD(); r.ReadD(); // 性別、種族
            m.OnlineId = r.ReadD();
            m.PledgeType = r.ReadD();
            s.Clan.RaiseChanged();
        }

        public static void Delete(PacketReader r, GameSession s)
        {
            string name = r.ReadS();
            ClanMember m = s.Clan.Find(name);
            // Changed fires even when the name is unknown and nothing was removed.
            if (m != null) s.Clan.Members.Remove(m);
            s.Clan.RaiseChanged();
        }

        /// <summary>
        /// Clears local membership without reading anything from the packet.
        /// </summary>
        public static void DeleteAll(PacketReader r, GameSession s) { s.Clan.Clear(); s.Clan.RaiseChanged(); }

        public static void Info(PacketReader r, GameSession s)
        {
            ClanState st = s.Clan;
            int clanId = r.ReadD();
            // Once a clan id is known, packets for any other clan are ignored. With id 0, the
            // first packet sets the id. Example: known 5 and packet 7 returns unchanged; known 0
            // and packet 7 stores 7.
            if (st.ClanId != 0 && clanId != st.ClanId) return;
            st.ClanId = clanId;
            st.CrestId = r.ReadD();
            st.Level = r.ReadD();
            st.CastleId = r.ReadD();
            st.HideoutId = r.ReadD();
            st.FortId = r.ReadD();
            st.Rank = r.ReadD();
            st.Reputation = r.ReadD();
            r.ReadD(); r.ReadD();
            st.AllyId = r.ReadD();
            st.AllyName = r.ReadS();
            r.ReadD();
            st.AtWar = r.ReadD() != 0;
            st.RaiseChanged();
        }

        public static void Ask(PacketReader r, GameSession s)
        {
            r.ReadD();
            string from = r.ReadS();
            // 後面若還帶一串血盟名稱，有就用它取代，但解析失敗不能影響本來讀到的結果。
            try
            {
                while (r.Remaining >= 2)
                {
                    string name = r.ReadS();
                    // If several non-empty names follow, the last one wins.
                    if (name.Length > 0) from = name;
                }
            }
            catch { }
            // InviteFrom stays set until ClanRequests.Answer clears it.
            s.Clan.InviteFrom = from;
            s.Clan.RaiseChanged();
        }

        public static void MemberInfo(PacketReader r, GameSession s)
        {
            ClanState st = s.Clan;
            st.InfoPledgeType = r.ReadD();
            st.InfoName = r.ReadS();
            st.InfoTitle = r.ReadS();
            st.InfoGrade = r.ReadD();
            st.InfoUnit = r.ReadS();
            st.InfoSponsor = r.ReadS();
            // HasInfo marks the reply as arrived. ClanRequests.MemberInfo resets it before each
            // request.
            st.HasInfo = true;
            st.RaiseChanged();
        }

        public static void PowerInfo(PacketReader r, GameSession s)
        {
            ClanState st = s.Clan;
            st.PowerGrade = r.ReadD();
            st.PowerName = r.ReadS();
            st.PowerMask = r.ReadD();
            st.HasPower = true;
            st.RaiseChanged();
        }

        /// <summary>子類型 0 = 交戰方，1 = 被攻打。</summary>
        public static void WarList(PacketReader r, GameSession s)
        {
            int sub = r.ReadD();
            r.ReadD();
            int total = r.ReadD();
            // Any sub type other than 1 is stored in slot 0.
            var list = s.Clan.Wars[sub == 1 ? 1 : 0];
            list.Clear();
            // Each entry holds a name followed by two ints, which are skipped.
            for (int i = 0; i < total; i++) { list.Add(r.ReadS()); r.ReadD(); r.ReadD(); }
            s.Clan.RaiseChanged();
        }

        public static void GradeList(PacketReader r, GameSession s)
        {
            var list = s.Clan.Grades;
            list.Clear();
            int n = r.ReadD();
            // C# evaluates tuple elements left to right, so type is read before count, matching
            // the field order of Grades.
            for (int i = 0; i < n; i++) list.Add((r.ReadD(), r.ReadD()));
            s.Clan.RaiseChanged();
        }

        public static void ManagePower(PacketReader r, GameSession s)
        {
            r.ReadD(); // 職等
            r.ReadD(); // 子類型
            // Only the mask is kept. The rank it belongs to is the one RankPower stored in
            // EditRank.
            s.Clan.EditMask = r.ReadD();
            s.Clan.HasEditMask = true;
            s.Clan.RaiseChanged();
        }

        public static void Joined(PacketReader r, GameSession s)
        {
            s.Clan.ClanId = r.ReadD();
            // Joining sends a member list request immediately, before Changed fires.
            ClanRequests.RequestMembers(s);
            s.Clan.RaiseChanged();
        }
    }
}
