/*
 * Places a known object at a new spot with no movement left. For the player's own object it first
 * drops every other remembered object, then logs the jump and sends a single 0x3A byte after the
 * world state has been updated.
 */
using System.Collections.Generic;
using L2.Net.Wire;
using L2.State;
using L2.State.Objects;

namespace L2.State.Movement;

internal static class TeleportToLocation
{
    public static void Handle(PacketReader r, GameSession s)
    {
        int id = r.ReadD();
        int x = r.ReadD(), y = r.ReadD(), z = r.ReadD();
        // An unused dword between the coordinates and the heading.
        r.ReadD();
        int heading = r.ReadD();

        var ow = s.World;
        if (!ow.All.TryGetValue(id, out var o)) return;
        bool me = o == ow.Me;
        if (me)
        {
            // After your own teleport, drop remembered nearby objects whose stale positions could shadow later ranges.
            var stale = new List<int>();
            // The keys are copied first because Remove changes All, and changing a Dictionary
            // while enumerating it throws.
            foreach (int oid in ow.All.Keys) if (oid != id) stale.Add(oid);
            // Each removal raises Disappeared for that id.
            foreach (int oid in stale) ow.Remove(oid);
        }
        o.X = o.DestX = x; o.Y = o.DestY = y; o.Z = o.DestZ = z;
        o.Heading = heading;
        o.Moving = false;
        o.MoveSeq++; o.LastMoveKind = "TeleportToLocation";
        ow.RaiseChanged(o);
        if (me)
        {
            s.Log($"瞬移到 ({x},{y},{z})");
            s.Net.Send(new byte[] { 0x3A });
        }
    }
}
