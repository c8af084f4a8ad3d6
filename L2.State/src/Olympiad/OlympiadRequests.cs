/*
 * Builds and sends olympiad client requests. The list and end-observe requests share an extended
 * header, while Watch sends a text command with the stadium turned from 0-based to 1-based, so
 * stadium 0 becomes field=1.
 */
using L2.Net.Game;
using L2.Net.Wire;

namespace L2.State.Olympiad
{
    /// <summary>竞技场相关的客户端请求。</summary>
    public static class OlympiadRequests
    {
        /// <summary>
        /// Writes byte 0xd0 and then the 16-bit sub-id.
        /// </summary>
        private static PacketWriter Ex(int sub)
        { return new PacketWriter().C(0xd0).H(sub); }

        /// <summary>请求比赛列表。</summary>
        public static void MatchList(GameSession s)
        { s.Net.Send(Ex(0x2e).ToArray()); }

        /// <summary>结束观战。</summary>
        public static void EndObserve(GameSession s)
        { s.Net.Send(Ex(0x29).ToArray()); }

        /// <summary>观看指定场地，<paramref name="stadium"/> 从 0 起。</summary>
        public static void Watch(GameSession s, int stadium)
        { s.Net.Send(new PacketWriter().C(0x23).S("_olympiad?command=move_op_field&field=" + (stadium + 1).ToString()).ToArray()); }
    }
}
