/*
 * Corrects a known object's position and heading, leaves its destination and Moving flag as they
 * are, and notifies listeners.
 */
using L2.Net.Wire;
using L2.State;
using L2.State.Objects;

namespace L2.State.Movement;

internal static class ValidateLocation
{
    public static void Handle(PacketReader r, GameSession s)
    {
        int id = r.ReadD();
        if (!s.World.All.TryGetValue(id, out var o)) return;
        o.X = r.ReadD(); o.Y = r.ReadD(); o.Z = r.ReadD();
        o.Heading = r.ReadD();
        o.MoveSeq++; o.LastMoveKind = "ValidateLocation";
        s.World.RaiseChanged(o);
    }
}
