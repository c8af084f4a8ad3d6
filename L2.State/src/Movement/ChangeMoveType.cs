/*
 * Applies a server run or walk switch to a known world object; Running then decides whether Speed
 * returns RunSpeed or WalkSpeed.
 */
using L2.Net.Wire;
using L2.State;
using L2.State.Objects;

namespace L2.State.Movement;

internal static class ChangeMoveType
{
    public static void Handle(PacketReader r, GameSession s)
    {
        int id = r.ReadD(); int runMode = r.ReadD(); r.ReadD();
        // All three fields are read before the lookup, and unknown ids are ignored.
        if (!s.World.All.TryGetValue(id, out var o)) return;
        // Only the value 1 means running; any other value means walking.
        o.Running = runMode == 1;
        s.World.RaiseChanged(o);
    }
}
