/*
 * Sends clan actions to the server. MemberInfo, PowerInfo and RankPower clear HasInfo, HasPower or
 * HasEditMask before sending, so callers can tell when the matching ClanPackets handler has stored
 * a fresh answer. Answer clears the pending invite. The other methods only write their packets.
 */
using L2.Net.Wire;

namespace L2.State.Clan
{
    public static class ClanRequests
    {
        public static void Invite(GameSession s, int objectId) => s.Net.Send(new PacketWriter().C(0x26).D(objectId).D(0).ToArray());

        public static void Answer(GameSession s, bool yes)
        {
            // The pending invite is cleared locally before the reply is sent, whether the answer
            // is yes or no.
            s.Clan.InviteFrom = null;
            s.Net.Send(new PacketWriter().C(0x27).D(yes ? 1 : 0).ToArray());
        }

        public static void Leave(GameSession s) => s.Net.Send(new byte[] { 0x28 });

        public static void RequestMembers(GameSession s) => s.Net.Send(new byte[] { 0x4D });

        // ── ExPledgeV2 子類型 ──
        private static PacketWriter Ex(int sub) => new PacketWriter().C(0xD0).H(sub);

        // 子類型 0x16 / 0x14：用顯示名稱來要
        public static void MemberInfo(GameSession s, string name)
        {
            s.Clan.HasInfo = false;
            s.Net.Send(Ex(0x16).D(0).S(name).ToArray());
        }

        public static void PowerInfo(GameSession s, string name)
        {
            s.Clan.HasPower = false;
            s.Net.Send(Ex(0x14).D(0).S(name).ToArray());
        }

        public static void WarList(GameSession s)
        {
            // Sends two requests that differ only in the last value, 0 and 1, one for each war
            // list.
            s.Net.Send(Ex(0x17).D(0).D(0).ToArray());
            s.Net.Send(Ex(0x17).D(0).D(1).ToArray());
        }

        public static void GradeList(GameSession s) => s.Net.Send(Ex(0x13).ToArray());

        public static void StartWar(GameSession s, string clan) => s.Net.Send(new PacketWriter().C(0x03).S(clan).ToArray());
        public static void StopWar(GameSession s, string clan) => s.Net.Send(new PacketWriter().C(0x05).S(clan).ToArray());

        /// <summary>子功能 1：問權限遮罩。</summary>
        public static void RankPower(GameSession s, int rank)
        {
            // The rank is recorded before sending, because the ManagePower reply stores only the
            // mask.
            s.Clan.EditRank = rank;
            s.Clan.HasEditMask = false;
            s.Net.Send(new PacketWriter().C(0xCC).D(rank).D(1).ToArray());
        }

        /// <summary>子功能 2：改權限遮罩。</summary>
        public static void SetRankPower(GameSession s, int rank, int mask) => s.Net.Send(new PacketWriter().C(0xCC).D(rank).D(2).D(mask).ToArray());

        public static void SetGrade(GameSession s, string name, int grade) => s.Net.Send(Ex(0x15).S(name).D(grade).ToArray());

        /// <summary>
        /// A null title is sent as an empty string.
        /// </summary>
        public static void SetTitle(GameSession s, string name, string title)
            => s.Net.Send(new PacketWriter().C(0x0B).S(name).S(title ?? "").ToArray());

        public static void PartyInvite(GameSession s, string name) => s.Net.Send(new PacketWriter().C(0x42).S(name).D(0).ToArray());

        /// <summary>查看解散／退盟處罰。</summary>
        public static void Penalty(GameSession s) => s.Net.Send(new PacketWriter().C(0xB3).D(0x64).ToArray());

        /// <summary>
        /// Sends a zero after the opcode, with no crest id taken from the caller.
        /// </summary>
        public static void DeleteCrest(GameSession s) => s.Net.Send(new PacketWriter().C(0x09).D(0).ToArray());
        public static void Oust(GameSession s, string name) => s.Net.Send(new PacketWriter().C(0x29).S(name).ToArray());
    }
}
