/*
 * Starts a known object moving toward a destination, resets its position to the origin the server
 * reports, and notifies listeners.
 */
using L2.Net.Wire;
using L2.State;
using L2.State.Objects;

namespace L2.State.Movement;


internal static class MoveToLocation
{
    public static void Handle(PacketReader r, GameSession s)
    {
        int id = r.ReadD();
        if (!s.World.All.TryGetValue(id, out var o)) return;
        // On the wire the destination comes before the current position.
        o.DestX = r.ReadD(); o.DestY = r.ReadD(); o.DestZ = r.ReadD();
        o.X = r.ReadD(); o.Y = r.ReadD(); o.Z = r.ReadD();
        o.Moving = true;
        // Cleared so a stand-off distance from an earlier MoveToPawn does not carry over.
        o.StopDistance = 0;
        o.MoveSeq++; o.LastMoveKind = "MoveToLocation";
        s.World.RaiseChanged(o);
    }
}
