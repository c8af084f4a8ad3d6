using L2.Net.Game;
using L2.Net.Wire;

namespace L2.State.Party
{
    /// <summary>
    /// 队伍相关的客户端请求。
    /// </summary>
    public static class PartyRequests
    {
        /// <summary>邀请入队。</summary>
        public static void Invite(GameSession s, string name, int distribution = 0)
        { s.Net.Send(new PacketWriter().C(0x42).S(name).D(distribution).ToArray()); }

        /// <summary>接受或拒绝邀请。</summary>
        public static void Answer(GameSession s, bool yes)
        { s.Party.InviteFrom = null; s.Net.Send(new PacketWriter().C(0x43).D(yes ? 1 : 0).ToArray()); }

        /// <summary>离队。</summary>
        public static void Leave(GameSession s)
        { s.Net.Send(new byte[] { 0x44 }); }

        /// <summary>逐出队员。</summary>
        public static void Kick(GameSession s, string name)
        { s.Net.Send(new PacketWriter().C(0x45).S(name).ToArray()); }
    }
}
