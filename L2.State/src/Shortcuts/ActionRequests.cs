/*
 * Builds and sends an action-use request: opcode 0x56, the action id, the ctrl flag as a 4-byte
 * 0/1 and the shift flag as one byte.
 */
using L2.Net.Wire;

namespace L2.State.Shortcuts;

public static class ActionRequests
{
    public static void Use(GameSession s, int actionId, bool ctrl = false, bool shift = false)
    {
        var w = new PacketWriter().C(0x56).D(actionId).D(ctrl ? 1 : 0).C(shift ? 1 : 0);
        s.Net.Send(w.ToArray());
    }
}
