/*
 * Moves a known object toward another one and stores how far off it should stop, along with the
 * target it is chasing.
 */
using L2.Net.Wire;
using L2.State;
using L2.State.Objects;

namespace L2.State.Movement;

internal static class MoveToPawn
{
    public static void Handle(PacketReader r, GameSession s)
    {
        // Every field is read before the lookup, so the whole packet is consumed even when the id
        // is unknown.
        int oid = r.ReadD(), target = r.ReadD(), dist = r.ReadD();
        int ox = r.ReadD(), oy = r.ReadD(), oz = r.ReadD();      // pawn origin
        int tx = r.ReadD(), ty = r.ReadD(), tz = r.ReadD();      // target
        if (!s.World.All.TryGetValue(oid, out var o)) return;
        o.X = ox; o.Y = oy; o.Z = oz;
        o.DestX = tx; o.DestY = ty; o.DestZ = tz;
        // The object's selected target becomes the object it is moving to.
        o.TargetId = target; o.StopDistance = dist;
        o.Moving = true;
        o.MoveSeq++; o.LastMoveKind = "MoveToPawn";
        s.World.RaiseChanged(o);
    }
}
