/*
 * Sends skill requests: a use request (opcode 0x39, skill id, force as an int, shift as one byte)
 * and a list request that is a single opcode byte.
 */
using L2.Net.Wire;

namespace L2.State.Skills;

public static class SkillRequests
{
    public static void Use(GameSession s, int skillId, bool force = false, bool shift = false)
    {
        var w = new PacketWriter().C(0x39).D(skillId).D(force ? 1 : 0).C(shift ? 1 : 0);
        s.Net.Send(w.ToArray());
    }

    public static void RequestList(GameSession s) => s.Net.Send(new byte[] { 0x50 });
}
