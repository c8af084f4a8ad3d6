/*
 * Builds client siege requests. Castle requests use single-byte opcodes followed by ints. The
 * other requests go through Ex, which writes the 0xD0 prefix and a 16-bit sub-opcode. Flags are
 * sent as 0/1 ints. Attackers and Defenders are also sent automatically by SiegePackets.Info right
 * after castle info arrives.
 */
using L2.Net.Wire;

namespace L2.State.Siege;

public static class SiegeRequests
{
    private static PacketWriter Ex(int sub) => new PacketWriter().C(0xD0).H(sub);

    public static void Attackers(GameSession s, int castle) => s.Net.Send(new PacketWriter().C(0xAB).D(castle).ToArray());
    public static void Defenders(GameSession s, int castle) => s.Net.Send(new PacketWriter().C(0xAC).D(castle).ToArray());
    public static void Join(GameSession s, int castle, bool attacker, bool join)
        => s.Net.Send(new PacketWriter().C(0xAD).D(castle).D(attacker ? 1 : 0).D(join ? 1 : 0).ToArray());
    public static void Approve(GameSession s, int castle, int clan, bool ok)
        => s.Net.Send(new PacketWriter().C(0xAE).D(castle).D(clan).D(ok ? 1 : 0).ToArray());
    public static void SetTime(GameSession s, int castle, int time)
        => s.Net.Send(new PacketWriter().C(0xAF).D(castle).D(time).ToArray());

    public static void AllCastles(GameSession s) => s.Net.Send(Ex(0x3C).ToArray());
    public static void AllForts(GameSession s) => s.Net.Send(Ex(0x3D).ToArray());
    public static void FortSiege(GameSession s) => s.Net.Send(Ex(0x3F).ToArray());
    public static void FortMap(GameSession s, int fort) => s.Net.Send(Ex(0x48).D(fort).ToArray());
    public static void JoinDominion(GameSession s, int territory, bool clan, bool join)
        => s.Net.Send(Ex(0x57).D(territory).D(clan ? 1 : 0).D(join ? 1 : 0).ToArray());
    public static void DominionInfo(GameSession s) => s.Net.Send(Ex(0x58).ToArray());
}
