/*
 * Halts a known object at the position the server reports, and notifies listeners.
 */
using L2.Net.Wire;
using L2.State;
using L2.State.Objects;

namespace L2.State.Movement;

internal static class StopMove
{
    public static void Handle(PacketReader r, GameSession s)
    {
        int id = r.ReadD();
        if (!s.World.All.TryGetValue(id, out var o)) return;
        // Position and destination are both set to the stop point, so no path remains.
        o.X = o.DestX = r.ReadD(); o.Y = o.DestY = r.ReadD(); o.Z = o.DestZ = r.ReadD();
        o.Heading = r.ReadD();
        o.Moving = false;
        o.MoveSeq++; o.LastMoveKind = "StopMove";
        s.World.RaiseChanged(o);
    }
}
