/*
 * Sends clan lookup and war requests: crest images by id, alliance and pledge information, and
 * declaring, stopping or surrendering a war by clan name. Each method builds and sends one packet
 * and changes no local state.
 */
using L2.Net.Wire;

namespace L2.State.Clan
{
    public static class ClanExtraRequests
    {
        public static void PledgeCrest(GameSession s, int crestId) => s.Net.Send(new PacketWriter().C(0x67).D(crestId).ToArray());
        public static void AllyCrest(GameSession s, int crestId) => s.Net.Send(new PacketWriter().C(0x92).D(crestId).ToArray());
        /// <summary>
        /// The large-crest request uses the extended header with sub-code 0x10 instead of a
        /// one-byte opcode.
        /// </summary>
        public static void LargeCrest(GameSession s, int crestId) => s.Net.Send(new PacketWriter().C(0xD0).H(0x10).D(crestId).ToArray());

        /// <summary>請求結盟總覽資料。</summary>
        public static void AllyInfo(GameSession s) => s.Net.Send(new byte[] { 0x2E });

        public static void PledgeInfo(GameSession s, int clanId) => s.Net.Send(new PacketWriter().C(0x65).D(clanId).ToArray());

        public static void StartWar(GameSession s, string clan) => s.Net.Send(new PacketWriter().C(0x03).S(clan).ToArray());
        public static void StopWar(GameSession s, string clan) => s.Net.Send(new PacketWriter().C(0x05).S(clan).ToArray());
        public static void SurrenderWar(GameSession s, string clan) => s.Net.Send(new PacketWriter().C(0x07).S(clan).ToArray());
    }
}
